/*
 * Order delivery API resource that fetches the first delivery listed under the deliveries path of
 * a given order.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderDelivery;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class OrderDelivery : BaseResource<Models.Shopware.OrderDelivery.OrderDelivery> { 
        public OrderDelivery(ApiClient client) : base(client) {
            this.resourceUrl = "order-delivery";
        }

        public Models.Shopware.OrderDelivery.OrderDelivery GetByOrderId(string id) { 
            // A blank id yields a new empty OrderDelivery, while an order with no deliveries
            // yields null.
            if (string.IsNullOrWhiteSpace(id)) { 
                return new Models.Shopware.OrderDelivery.OrderDelivery();
            }

            List<Models.Shopware.OrderDelivery.OrderDelivery> l = GetAll(null, "order/" + id + "/deliveries");
            if(l != null && l.Count > 0) { 
                // Only the first delivery is returned, even if the order lists more.
                return l[0];
            }
            return null;
        }
    }
}
