/*
 * Salutation API resource whose inherited BaseResource calls target the salutation endpoint.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Salutation;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Salutation : BaseResource<Models.Shopware.Salutation.Salutation> {
        public Salutation(ApiClient client) : base(client) {
            this.resourceUrl = "salutation";
        }
    }
}
