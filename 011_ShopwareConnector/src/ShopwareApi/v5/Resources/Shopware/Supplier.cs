/*
 * Manufacturer resource at manufacturers on the Article namespace's Supplier model, with only the
 * base operations.
 */
using ShopwareConnector.ShopwareApi.v5.Models.Shopware.Article;
using RestSharp;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Supplier : BaseResource<Models.Shopware.Article.Supplier>
	{
		public Supplier(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "manufacturers";
		}
	}
}
