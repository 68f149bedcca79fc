/*
 * Static accessors for this program's settings; the two properties read or write brideTor options
 * on every access and keep no cached value.
 */
using System;

namespace KontrollZentrum.KOSettings
{
    class KOStettings
    {
        public static string ModulName => "zaltetix Kontrollzentrum";

        public static string MenueEintrag = "";

        public static bool IstInitialisiert
        {
            get
            {
                string wert = brideTor.Option.LeseOption("Kontrollzentrum.Init", "", "0");
                // Only the exact string "1" counts as initialized; a missing option yields the
                // default "0".
                return wert == "1";
            }
            set
            {
                string wert = value ? "1" : "0";
                brideTor.Option.SchreibeOption("Kontrollzentrum.Init", "", wert);
            }
        }

        public static int CPUFaktor
        {
            get
            {
                // Stored per computer under the current computer id and defaulting to 50; a
                // non-numeric stored value makes Convert.ToInt32 throw.
                return Convert.ToInt32(brideTor.Option.LeseOption("zaltetixSystem.CPUFaktor", 0, brideTor.AktComputer.Id, "", "50"));
            }

            set
            {
                brideTor.Option.SchreibeOption("zaltetixSystem.CPUFaktor", 0, brideTor.AktComputer.Id, "", value.ToString());
            }
        }

    }
}
