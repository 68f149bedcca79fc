/*
 * Delivery of an order, linking the order id and the shipping method id to the shipping address,
 * which it holds both by id and as a nested OrderAddress object.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderAddress;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderDelivery
{
    public class OrderDelivery : BaseWithId
    {
        public string orderId { get; set; }
        public string shippingOrderAddressId { get; set; }
        public string shippingMethodId { get; set; }
        public OrderAddress.OrderAddress shippingOrderAddress { get; set; }
    }
}
