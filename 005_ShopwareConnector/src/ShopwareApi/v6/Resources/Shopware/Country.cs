/*
 * Binds the generic CRUD calls to the "country" path, returning Models.Shopware.Country.Country
 * entities.
 */
using RestSharp;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware
{
    public class Country : BaseResource<Models.Shopware.Country.Country>
    {
        public Country(ApiClient client) : base(client)
        {
            resourceUrl = "country";
        }
    }
}
