/*
 * Reply type carrying a kennung string and an integer differenz_sek value.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Plugin
{
    public class Pong
    {
        public string kennung;      
        public int differenz_sek;
    }
}
