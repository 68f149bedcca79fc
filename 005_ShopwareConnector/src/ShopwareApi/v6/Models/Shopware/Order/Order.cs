/*
 * Order entity and its shipping-cost block. The order nests its customer, its state machine state
 * and its shipping costs, and refers to the currency and billing address by id.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Customer;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.StateMachineState;
using System;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Order
{
    public class ShippingCosts : BaseWithId
    {
        public decimal unitPrice { get; set; }
        /// <summary>
        /// Decimal rather than integer, like quantity on OrderLineItem.
        /// </summary>
        public decimal quantity { get; set; }
        public decimal totalPrice { get; set; }
    }

    public class Order : BaseWithId
    {
        public string orderNumber { get; set; }
        public string currencyId { get; set; }
        public string billingAddressId { get; set; }
        public DateTime orderDateTime { get; set; }
        public DateTime orderDate { get; set; }
        public DateTime createdAt { get; set; }
        /// <summary>
        /// The only nullable date here; the other three DateTime fields cannot hold null.
        /// </summary>
        public DateTime? updatedAt { get; set; }
        public ShippingCosts shippingCosts { get; set; }
        public Customer.Customer orderCustomer { get; set; }
        public StateMachineState.StateMachineState stateMachineState { get; set; }
        public string customerComment { get; set; }
    }
}
