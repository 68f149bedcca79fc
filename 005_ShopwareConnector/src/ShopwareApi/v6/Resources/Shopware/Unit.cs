/*
 * Unit API resource whose inherited BaseResource calls target the unit endpoint; nothing else is
 * added.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Unit;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Unit : BaseResource<Models.Shopware.Unit.Unit> {
        public Unit(ApiClient client) : base(client) {
            this.resourceUrl = "unit";
        }
    }
}
