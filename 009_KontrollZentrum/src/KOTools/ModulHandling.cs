using System;
using System.Windows;
using Application = System.Windows.Forms.Application;

namespace KontrollZentrum.KOTools
{
    public static class ModulHandling
    {
        /// <summary>
        /// Guards against starting the ping twice when InitialisiereModul is called repeatedly.
        /// </summary>
        private static bool TimerLaeuft { get; set; } = false;

        public static void InitialisiereModul()
        {
            if (!TimerLaeuft)
            {
                brideTor.Timer.Ping.StartePing(KontrollZentrum.KOSettings.KOStettings.ModulName, KontrollZentrum.KOSettings.KOStettings.MenueEintrag);
                TimerLaeuft = true;
            }

        }

        public static void BeendeModul()
        {
            if (TimerLaeuft)
            {
                brideTor.Timer.Ping.StoppePing();
                TimerLaeuft = false;
            }

            // Ends the process in every case, whether or not the ping was running.
            Environment.Exit(0);  // dieses Programm beenden
        }
    }
}
