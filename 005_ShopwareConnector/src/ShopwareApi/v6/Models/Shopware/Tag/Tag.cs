/*
 * Tag entity carrying only its id and name.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Tag
{
    public class Tag : BaseWithId
    {
        public string name { get; set; }
    }
}
