using System;
using System.Windows;
using IdealoConnector.HauptDialog;
using IdealoConnector.ISettings;
using brideTor;
using Timer = brideTor.Timer;

namespace IdealoConnector
{
    namespace ITools
    {
        /// <summary>
        ///  ModulHandling übernimmt alle Funktionen zur grundlegenden Steuerung des Moduls.
        /// </summary>
        public static class ModulHandling
        {
            /// <summary>  
            ///  Startet den Pingtimer.
            /// </summary>  
            private static Timer.Ping PingTimer { get; set; }


            /// <summary>  
            ///  Initialisiert alle Grundfunktionen eines Moduls.
            /// </summary>  
            public static void InitialisiereModul()
            {
                // Registers the module under its name and menu entry with the ping timer.
                PingTimer = new Timer.Ping(Settings.ModulName, Settings.MenueEintrag);
            }


            /// <summary>  
            ///  Beendet die angepeilten Funktionen. 
            /// </summary>  
            public static void BeendeModul()
            {
                // Timer abmelden
                PingTimer?.ShutDownSystem();

                // App endgültig beenden
                Environment.Exit(0);
            }
        }
    }
}
