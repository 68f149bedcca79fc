/*
 * Named int values for MarktplatzBestellung.Status, rising with gaps from NEU 0 to ABGESCHLOSSEN
 * 99999.
 */
namespace brideTor.Models.Std
{
    public static class StatusMarktplatzBestellungen
    {

        public const int NEU = 0;
        public const int IN_BEARBEITUNG = 1000;
        public const int TEILLIEFERUNG = 10000;
        public const int AUSGELIEFERT = 11000;
        public const int ABGESCHLOSSEN = 99999;

    }
}
