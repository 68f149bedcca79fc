/*
 * Tax rate; tax is nullable, so an unset rate stays null.
 */
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Tax
{
	public class Tax : BaseWithId
	{
		public double? tax;
		public string name;
	}
}
