/*
 * Message type for the plugin namespace that carries no data at all.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Plugin
{
    public class Ping
    {

    }
}
