/*
 * Tax API resource; inherited BaseResource calls target the tax endpoint.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Tax;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Tax : BaseResource<Models.Shopware.Tax.Tax> { 
        public Tax(ApiClient client) : base(client) {
            this.resourceUrl = "tax";
        }
    }
}
