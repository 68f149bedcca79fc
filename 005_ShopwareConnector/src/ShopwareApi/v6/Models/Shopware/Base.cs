/*
 * Empty root type shared by BaseWithId and several custom-field models.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware
{
    public class Base
    {
    }
}
