/*
 * Media entity with folder id, MIME type, file name and extension, and URL; fileSize is nullable,
 * so a missing size stays null instead of 0.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Media
{
    public class Media : BaseWithId
    {
        public string mediaFolderId { get; set; }
        public string mimeType { get; set; }
        public string fileExtension { get; set; }
        public string fileName { get; set; }
        public long? fileSize { get; set; }
        public string url { get; set; }

    }
}
