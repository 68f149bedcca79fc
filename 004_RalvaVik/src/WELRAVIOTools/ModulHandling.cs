/*
 * Creates a Ping for this module at startup; BeendeModul shuts it down when present and ends the
 * process with exit code 0, even if InitialisiereModul never ran.
 */
using RalvaVik.WELRAVIOSettings;
using brideTor.Timer;
using System;

namespace RalvaVik.WELRAVIOTools
{
    public static class ModulHandling
    {
        private static Ping PingTimer { get; set; }

        public static void InitialisiereModul()
        {
            PingTimer = new Ping(Settings.ModulName, Settings.MenueEintrag);
        }

        public static void BeendeModul()
        {
            if (PingTimer != null)
            {
                PingTimer.ShutDownSystem();
            }
            Environment.Exit(0);
        }
    }
}
