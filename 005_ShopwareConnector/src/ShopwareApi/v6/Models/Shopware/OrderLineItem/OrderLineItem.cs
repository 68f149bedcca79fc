/*
 * Order line item with product id and number, label, decimal quantity and unit price, plus a
 * payload of custom fields.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderLineItem
{
    public class Payload
    {
        /// <summary>
        /// This type comes from the Product namespace through the using, not from Category or
        /// SalesChannel.
        /// </summary>
        public CustomFields customFields { get;  set; }
    }

    public class OrderLineItem : BaseWithId
    {
        public string productId { get; set; }
        public decimal quantity { get; set; }
        public decimal unitPrice { get; set; }
        public string label { get; set; }
        public string productNumber { get; set; }
        public Payload payload { get; set; }
    }
}
