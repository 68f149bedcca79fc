/*
 * One order line as the orders API returns it. orderId is a string, while articleId and the other
 * ids are ints. price and taxRate are doubles rather than decimals.
 */
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Order
{
	public class Detail : BaseWithId
	{
		public string orderId;
		public int articleId;
		public int taxId;
		public double taxRate;
		public int statusId;
		public string number;
		public string articleNumber;
		public double price;
		public int quantity;
		public string articleName;
		public bool shipped;
		public int shippedGroup;
		public string releaseDate;
		public int mode;
		public int esdArticle;
		public string config;
		public string ean;
		public string unit;
		public string packUnit;
	}
}
