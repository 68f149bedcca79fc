/*
 * Transaction of an order, linking the order id to a payment method id.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderTransaction
{
    public class OrderTransaction : BaseWithId
    {
        public string orderId { get; set; }
        public string paymentMethodId { get; set; }
    }
}
