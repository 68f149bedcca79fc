/*
 * Link between a product and a media entry, with an integer sort position.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductMedia
{
    public class ProductMedia : BaseWithId
    {
        public string productId { get; set; }
        public string mediaId { get; set; }
        public int position { get; set; }
    }
}
