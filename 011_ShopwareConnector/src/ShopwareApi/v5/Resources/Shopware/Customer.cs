/*
 * Customer resource placeholder whose constructor takes a client but keeps nothing.
 */
using RestSharp;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Customer
	{
		public Customer(IRestClient client)
		{

		}

	}
}
