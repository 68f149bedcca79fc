/*
 * Customer API resource: the BaseResource methods called on it target the customer endpoint path.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Customer;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Customer : BaseResource<Models.Shopware.Customer.Customer> { 
        public Customer(ApiClient client) : base(client) {
            this.resourceUrl = "customer";
        }
    }
}
