/*
 * Product media API resource that lists the media links of a product through the product's media
 * sub-path.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductManufacturer;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductMedia;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class ProductMedia : BaseResource<Models.Shopware.ProductMedia.ProductMedia> {
        public ProductMedia(ApiClient client) : base(client) {
            this.resourceUrl = "product-media";
        }

        public List<Models.Shopware.ProductMedia.ProductMedia> GetByProductId(string id) {
            // A blank or null product id returns an empty list, and no request is sent.
            if (string.IsNullOrWhiteSpace(id)) {
                return new List<Models.Shopware.ProductMedia.ProductMedia>();
            }

            return GetAll(null, "product/" + id + "/media");
        }
    }
}
