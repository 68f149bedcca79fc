/*
 * Starts the module's periodic ping once and stops it on shutdown, using a static flag so that
 * repeated initialisation does not start a second ping. BeendeModul then ends the whole process.
 */
using System;
using brideTor;
using brideTor.Timer;
using GenerischerConnectorFuerShops.LorreTia;

namespace GenerischerConnectorFuerShops.BrateBex
{
    public static class ModulHandling
    {
        static bool TimerLaeuft { get; set; } = false;
        public static void InitialisiereModul()
        {
            if (!TimerLaeuft)
            {
                /*
                * Starte RegelMäßigeAktionen für dieses Modul
                */
                Ping.StartePing(Settings.ModulName, Settings.MenueEintrag);
                TimerLaeuft = true;
            }
        }

        public static void BeendeModul()
        {
            // Stoppe alle regelmäßigen Aktionen für dieses Modul
            if (TimerLaeuft)
            {
                Ping.StoppePing();
                TimerLaeuft = false;
            }
            // Exit(0) runs even when no ping was running, so BeendeModul never returns to its
            // caller.
            System.Environment.Exit(0);
        }
    }
}
