/*
 * Default media folder entry: an entity name plus the MediaFolder object assigned to it.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.MediaFolder;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.MediaDefaultFolder
{
    public class MediaDefaultFolder : BaseWithId
    {
        public string entity { get; set; }
        public MediaFolder.MediaFolder folder { get; set; }
    }
}
