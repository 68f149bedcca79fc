/*
 * Country entity with its name and its two- and three-letter ISO codes.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Country
{
    public class Country : BaseWithId
    {
        public string name { get; set; }
        public string iso { get; set; }
        public string iso3 { get; set; }
    }
}
