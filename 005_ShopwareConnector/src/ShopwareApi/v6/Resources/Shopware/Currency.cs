/*
 * Binds the generic CRUD calls to the "currency" path, returning Models.Shopware.Currency.Currency
 * entities.
 */
using RestSharp;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware
{
    public class Currency : BaseResource<Models.Shopware.Currency.Currency>
    {
        public Currency(ApiClient client) : base(client)
        {
            resourceUrl = "currency";
        }
    }
}
