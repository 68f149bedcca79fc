/*
 * Product visibility API resource that lists the sales channel visibilities of one product through
 * the product's visibilities sub-path.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductVisibility;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class ProduktVisibility : BaseResource<Models.Shopware.ProductVisibility.ProductVisibility> {
        public ProduktVisibility(ApiClient client) : base(client) {
            this.resourceUrl = "product-visibility";
        }

        public List<ProductVisibility> GetByProductId(string id) { 
            // A blank or null id returns an empty list instead of calling the API.
            if (string.IsNullOrWhiteSpace(id)) {
                return new List<ProductVisibility>();
            }

            return GetAll(null, "product/" + id + "/visibilities");
        }
    }
}
