using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Category;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductCategory
{
    /// <summary>
    /// Only id is mapped; categoryId and productId are not read.
    /// </summary>
    public class ProductCategory : BaseWithId
    { 
        // in der Shopware-API sind categoryId, productId und id auf der gleichen Ebene
    }
}
