/*
 * Product manufacturer API resource; inherited BaseResource calls target the product-manufacturer
 * endpoint, and no extra methods are added.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductManufacturer;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class ProductManufacturer : BaseResource<Models.Shopware.ProductManufacturer.ProductManufacturer> {
        public ProductManufacturer(ApiClient client) : base(client) {
            this.resourceUrl = "product-manufacturer";
        }
    }
}
