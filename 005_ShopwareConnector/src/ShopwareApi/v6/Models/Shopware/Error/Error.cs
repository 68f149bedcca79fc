/*
 * Shape of one API error entry: code, status, title, detail, and a Source whose pointer refers
 * into the request document.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Error
{
    public class Source
    {
        public string pointer { get; set; }
    }

    public class Error
    {
        public string code { get; set; }
        public string status { get; set; }
        public string title { get; set; }
        public string detail { get; set; }
        public Source source { get; set; }
    }
}
