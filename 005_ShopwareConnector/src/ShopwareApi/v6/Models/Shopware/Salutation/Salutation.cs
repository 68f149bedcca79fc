/*
 * Salutation entity with a display name and a letter name.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Salutation
{
    public class Salutation : BaseWithId
    {
        public string displayName { get; set; }
        public string letterName { get; set; }
    }
}
