namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware
{
	/// <summary>
	/// Used for deserialization in resource base
	/// </summary>
	public class BaseWithId
	{
		/// <summary>
		/// Null until the shop assigns an id. A null id is left out of the request JSON when a new
		/// record is posted.
		/// </summary>
		public int? id =  null;
	}
}
