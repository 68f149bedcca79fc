/*
 * Tag API resource that lists the tags assigned to a category through the category's tags
 * sub-path.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Category;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Tag;
using System.Collections.Generic;
using brideTor;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Tag : BaseResource<Models.Shopware.Tag.Tag> {
        public Tag(ApiClient client) : base(client) {
            this.resourceUrl = "tag";
        }

        public List<Models.Shopware.Tag.Tag> GetByCategoryId(string id) {
            // A blank or null category id returns an empty list and sends nothing.
            if (string.IsNullOrWhiteSpace(id)) { 
                return new List<Models.Shopware.Tag.Tag>();
            }

            return GetAll(null, "category/" + id + "/tags");
        }
    }
}
