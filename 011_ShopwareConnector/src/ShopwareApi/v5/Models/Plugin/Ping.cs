/*
 * Payload type for the ping resource, with no fields to send or read.
 */
namespace ShopwareConnector.ShopwareApi.v5.Models.Plugin
{
	public class Ping
	{
	}
}
