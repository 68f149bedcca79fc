/*
 * Starts this module's ping once and stops it before ending the process; TimerLaeuft keeps a
 * repeated start from starting a second ping.
 */
using System;

namespace SystemDienste.SDTools
{
    // Modulstart, Initialisierung usw...
    public static class ModulHandling
    {
        // Läuft der Ping-Timer?
        private static bool TimerLaeuft { get; set; } = false;

        // Modul initialisieren
        public static void InitialisiereModul()
        {
            if (!TimerLaeuft)
            {
                brideTor.Timer.Ping.StartePing(SDSettings.Settings.ModulName, SDSettings.Settings.MenueEintrag);
                TimerLaeuft = true;
            }
        }

        // Modul beenden
        public static void BeendeModul()
        {
            if (TimerLaeuft)
            {
                brideTor.Timer.Ping.StoppePing();
                TimerLaeuft = false;
            }

            // The process ends with code 0 whether or not a ping was running.
            Environment.Exit(0);  // dieses Programm beenden
        }
    }
}
