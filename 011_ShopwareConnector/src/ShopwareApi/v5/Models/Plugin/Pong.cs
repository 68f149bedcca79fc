/*
 * Reply body of the pong resource, filled from JSON fields of the same names.
 */
namespace ShopwareConnector.ShopwareApi.v5.Models.Plugin
{
	public class Pong
	{
		public int differenz_sek;
		public string kennung;
	}
}
