/*
 * Media folder entity with a type and a display name.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.MediaFolder
{
    public class MediaFolder : BaseWithId
    {
        public string type { get; set; }
        public string name { get; set; }
    }
}
