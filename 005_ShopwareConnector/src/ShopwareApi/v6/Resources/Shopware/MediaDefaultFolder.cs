/*
 * Default media folder API resource; inherited BaseResource calls target the media-default-folder
 * endpoint.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.MediaDefaultFolder;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class MediaDefaultFolder : BaseResource<Models.Shopware.MediaDefaultFolder.MediaDefaultFolder> {
        public MediaDefaultFolder(ApiClient client) : base(client) {
            this.resourceUrl = "media-default-folder";
        }
    }
}
