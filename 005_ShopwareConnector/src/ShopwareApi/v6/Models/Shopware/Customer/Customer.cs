/*
 * Customer data as attached to an order: email, name parts, title, company, customer number, and
 * references by id to the order, the salutation and the customer.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Salutation;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Customer
{
    public class Customer : BaseWithId
    {
        public string email { get; set; }
        public string orderId { get; set; }
        public string salutationId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string title { get; set; }
        public string company { get; set; }
        public string customerNumber { get; set; }
        public string customerId { get; set; }
    }
}
