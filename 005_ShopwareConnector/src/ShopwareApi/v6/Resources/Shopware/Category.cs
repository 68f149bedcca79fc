/*
 * Binds the generic CRUD calls to the "category" path, returning Models.Shopware.Category.Category
 * entities.
 */
using RestSharp;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware
{
    public class Category : BaseResource<Models.Shopware.Category.Category>
    {
        public Category(ApiClient client) : base(client)
        {
            resourceUrl = "category";
        }
    }
}
