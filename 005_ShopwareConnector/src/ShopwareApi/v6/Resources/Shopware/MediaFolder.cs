/*
 * Media folder API resource with one extra lookup that lists the folders assigned to a default
 * media folder.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.MediaDefaultFolder;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.MediaFolder;
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class MediaFolder : BaseResource<Models.Shopware.MediaFolder.MediaFolder> {
        public MediaFolder(ApiClient client) : base(client) { 
            this.resourceUrl = "media-folder";
        }

        public List<Models.Shopware.MediaFolder.MediaFolder> GetByMediaDefaultFolderId(string id) {
            // A blank or null id returns an empty list without any request.
            if (string.IsNullOrWhiteSpace(id)) {
                return new List<Models.Shopware.MediaFolder.MediaFolder>();
            }

            // Passes null as the first argument and a nested path under media-default-folder
            // instead of this resource's own path.
            return GetAll(null, "media-default-folder/" + id + "/folder");
        }
    }
}
