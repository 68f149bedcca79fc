/*
 * Sales channel API resource; inherited BaseResource calls use the sales-channel endpoint, and no
 * other methods are added.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Currency;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.SalesChannel;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware
{
    public class SalesChannel : BaseResource<Models.Shopware.SalesChannel.SalesChannel>
    {
        public SalesChannel(ApiClient client) : base(client)
        {
            this.resourceUrl = "sales-channel";
        }
    }
}
