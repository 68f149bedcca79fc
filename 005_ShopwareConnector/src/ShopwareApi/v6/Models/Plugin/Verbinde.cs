/*
 * Plugin message type holding a single public kennung string field.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Plugin
{
    public class Verbinde
    {
        public string kennung;
    }
}
