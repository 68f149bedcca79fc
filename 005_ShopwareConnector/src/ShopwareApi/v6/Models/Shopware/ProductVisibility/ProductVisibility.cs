/*
 * Links a product to a sales channel with an integer visibility value.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductVisibility 
{
    public class ProductVisibility : BaseWithId
    { 
        public string productId { get; set; }
        public string salesChannelId { get; set; }
        public int visibility { get; set; }
    }
}
