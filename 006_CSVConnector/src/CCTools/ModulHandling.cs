/*
 * Creates the module's Ping timer from the module name and, on shutdown, stops it before ending
 * the process.
 */
namespace CSVConnector.CCTools
{
    using System;
    using brideTor.Timer;

    public static class ModulHandling
    {
        public static Ping PingTimer { get; set; }

        public static void InitialisiereModul()
        {
            PingTimer = new Ping(CCSettings.Allgemein.ModulName);
        }

        public static void BeendeModul()
        {
            if (PingTimer != null)
            {
                PingTimer.ShutDownSystem();
            }
            // Reached whether or not a timer was ever created.
            Environment.Exit(0);
        }
    }
}
