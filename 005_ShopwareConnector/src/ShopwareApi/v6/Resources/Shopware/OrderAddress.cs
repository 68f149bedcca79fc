/*
 * Order address API resource that fetches the first address listed under the addresses path of a
 * given order.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderAddress;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class OrderAddress : BaseResource<Models.Shopware.OrderAddress.OrderAddress> { 
        public OrderAddress(ApiClient client) : base(client) {
            this.resourceUrl = "order-address";
        }

        public Models.Shopware.OrderAddress.OrderAddress GetByOrderId(string id) { 
            // A blank id yields a new empty OrderAddress, while an order with no addresses yields
            // null.
            if (string.IsNullOrWhiteSpace(id)) { 
                return new Models.Shopware.OrderAddress.OrderAddress();
            }

            List<Models.Shopware.OrderAddress.OrderAddress> l = GetAll(null, "order/" + id + "/addresses");
            if(l != null && l.Count > 0) { 
                // Only the first of possibly several addresses is returned.
                return l[0];
            }
            return null;
        }
    }
}
