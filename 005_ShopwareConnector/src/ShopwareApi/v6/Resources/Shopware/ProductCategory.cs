/*
 * Product-category API resource that lists a product's categories and removes one category
 * assignment from a product, both through the product's categories sub-path.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductCategory;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class ProductCategory : BaseResource<ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductCategory.ProductCategory> {
        public ProductCategory(ApiClient client) : base(client) { 
            this.resourceUrl = "product-category";
        }

        public List<Models.Shopware.ProductCategory.ProductCategory> GetByProductId(string id) {
            // A blank or null id returns an empty list without a request.
            if (string.IsNullOrWhiteSpace(id)) {
                return new List<Models.Shopware.ProductCategory.ProductCategory>();
            }

            return GetAll(null, "product/" + id + "/categories");
        }

        public  void DeleteByProductId(string produktId, string categoryId) {
            // Passes the category id together with that product's categories path to the inherited
            // Delete.
            Delete(categoryId, "product/" + produktId + "/categories");
        }
    }
}
