/*
 * Payment method entity with a name and a description.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.PaymentMethod
{
    public class PaymentMethod : BaseWithId
    {
        public string name { get; set; }
        public string description { get; set; }
    }
}
