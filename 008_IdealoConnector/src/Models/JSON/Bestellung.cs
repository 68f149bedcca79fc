/*
 * Plain data classes into which Newtonsoft.Json reads one new order: header values, payment,
 * fulfillment, customer contact, billing and shipping address, and line items. They hold no logic;
 * properties whose JSON field is absent keep their default values, such as null for the nested
 * objects and lineItems or 0 for shippingCosts.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IdealoConnector.Models.JSON
{
    /// <summary>
    /// Eine Bestellung aus GET /api/v2/shops/{shopId}/new-orders, mit den Feldern, die der Import liest.
    /// </summary>
    public class Bestellung
    {
        public string idealoOrderId { get; set; }
        public DateTime created { get; set; }
        public string currency { get; set; }
        /// <summary>
        /// A decimal, so the amount is not rounded by binary floating point.
        /// </summary>
        public decimal shippingCosts { get; set; }
        public Zahlung payment { get; set; }
        public Versand fulfillment { get; set; }
        public Kunde customer { get; set; }
        public Adresse billingAddress { get; set; }
        public Adresse shippingAddress { get; set; }
        public List<Position> lineItems { get; set; }

        public class Zahlung
        {
            public string paymentMethod { get; set; }
            public string transactionId { get; set; }
        }

        public class Versand
        {
            public string method { get; set; }
        }

        public class Kunde
        {
            public string email { get; set; }
            public string phone { get; set; }
        }

        public class Adresse
        {
            public string salutation { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string addressLine1 { get; set; }
            /// <summary>
            /// Maps the JSON name addressLine2 onto the differently spelled property; the other
            /// properties are bound by their own names.
            /// </summary>
            [JsonProperty("addressLine2")]
            public string adressLine2 { get; set; }
            public string postalCode { get; set; }
            public string city { get; set; }
            public string countryCode { get; set; }
        }

        public class Position
        {
            public string sku { get; set; }
            public string title { get; set; }
            /// <summary>
            /// Number of units in this line item.
            /// </summary>
            public int quantity { get; set; }
            public decimal price { get; set; }
        }
    }
}
