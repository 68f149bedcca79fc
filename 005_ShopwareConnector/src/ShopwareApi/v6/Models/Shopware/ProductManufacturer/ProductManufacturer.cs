/*
 * Product manufacturer entity carrying only its id and name.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductManufacturer
{
    public class ProductManufacturer : BaseWithId
    {
        public string name { get; set; }
    }
}
