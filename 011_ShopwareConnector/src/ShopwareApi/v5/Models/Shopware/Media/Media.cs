/*
 * Media entry exchanged with the media resource. Every number is nullable, so under null-ignoring
 * serialization any field left unset is omitted from an update body.
 */
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Media
{
    public class Media : BaseWithId
    {
        public int? album;
        public int? albumId;
        public string name;
        public string file;
        public string description;
        public string path;
        public string type;
        public string extension;
        public int? userId;
        public string created;
        public int? fileSize;
    }
}
