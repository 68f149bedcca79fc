/*
 * Unit resource at y42sc-units with only the inherited CRUD operations.
 */
namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Unit : BaseResource<Models.Shopware.Article.Unit>
	{
		public Unit(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "y42sc-units";
		}
	}
}
