/*
 * Order transaction API resource that lists an order's transactions from the order's transactions
 * sub-path.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderTransaction;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class OrderTransaction : BaseResource<Models.Shopware.OrderTransaction.OrderTransaction> { 
        public OrderTransaction(ApiClient client) : base(client) {
            this.resourceUrl = "order-transaction";
        }

        public List<Models.Shopware.OrderTransaction.OrderTransaction> GetByOrderId(string id) {
            // A blank or null order id returns an empty list, and no request is made.
            if (string.IsNullOrWhiteSpace(id)) {
                return new List<Models.Shopware.OrderTransaction.OrderTransaction>();
            }

            return GetAll(null, "order/" + id + "/transactions");
        }
    }
}
