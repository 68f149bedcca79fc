/*
 * Currency entity carrying an ISO code, a symbol, two name strings and a decimal factor value.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Currency
{
    public class Currency : BaseWithId
    {
        public string isoCode { get; set; }
        public string symbol { get; set; }
        public string name { get; set; }
        public string shortMame { get; set; }
        public decimal factor { get; set; }
    }
}
