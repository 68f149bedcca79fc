/*
 * Order line item API resource that lists all line items of one order through the order's
 * lineItems path.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderLineItem;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class OrderLineItem : BaseResource<Models.Shopware.OrderLineItem.OrderLineItem> {
        public OrderLineItem(ApiClient client) : base(client) { 
            this.resourceUrl = "order-line-item";
        }

        public List<Models.Shopware.OrderLineItem.OrderLineItem> GetByOrderId(string id) {
            // A blank or null id returns an empty list and skips the request.
            if (string.IsNullOrWhiteSpace(id)) {
                return new List<Models.Shopware.OrderLineItem.OrderLineItem>();
            }

            return GetAll(null, "order/" + id + "/lineItems");
        }
    }
}
