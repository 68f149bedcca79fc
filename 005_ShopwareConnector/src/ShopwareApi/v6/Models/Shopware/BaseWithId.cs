/*
 * Adds a string id to Base; the entity models inherit their id from here.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware
{
    public class BaseWithId : Base
    {
        public string id { get; set; }
    }
}
