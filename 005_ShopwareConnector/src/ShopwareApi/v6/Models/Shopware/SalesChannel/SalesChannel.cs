/*
 * Sales channel entity with a name and a nested CustomFields object holding the boolean flag
 * muv_y42_sales_channel_y42_not_sync.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.SalesChannel
{
    public class CustomFields
    {
        public bool muv_y42_sales_channel_y42_not_sync { get; set; }
    }
    public class SalesChannel : BaseWithId
    {
        public string name { get; set; }
        public CustomFields customFields { get; set; }
    }
}
