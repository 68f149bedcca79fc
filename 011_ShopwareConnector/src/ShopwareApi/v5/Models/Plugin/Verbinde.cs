/*
 * Body posted by the Verbinde resource, carrying only kennung.
 */
namespace ShopwareConnector.ShopwareApi.v5.Models.Plugin
{
	public class Verbinde
	{
		public string kennung;
	}
}
