/*
 * Tax entity with a type, a name and a decimal tax rate.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Tax 
{
    public class Tax : BaseWithId
    {
        public string type { get; set; }
        public string name { get; set; }
        public decimal taxRate { get; set; }
    }
}
