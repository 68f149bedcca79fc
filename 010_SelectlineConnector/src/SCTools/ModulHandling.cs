namespace SelectlineConnector.SCTools
{
    // Modulstart, Initialisierung usw...
    public static class ModulHandling
    {
        // Läuft der Ping-Timer?
        private static bool TimerLaeuft { get; set; }


        // Modul initialisieren
        public static void InitialisiereModul()
        {
            // Ping inaktiv?
            if (!TimerLaeuft)
            {
              // Modul initialisieren...
              brideTor.Timer.Ping.StartePing(SCSettings.Settings.ModulName, SCSettings.Settings.MenueEintrag);

              // Timer läuft...
              TimerLaeuft = true;
            }
        }


        // Modul beenden
        public static void BeendeModul()
        {
            // Ping aktiv?
            if (TimerLaeuft)
            {
              // Ping stoppen...
              brideTor.Timer.Ping.StoppePing();

              // Timer läuft nicht...
              TimerLaeuft = false;
            }


            // Wenn wir hier sind kann das Programm eigentlich geschlossen werden
            System.Environment.Exit(0);
        }
    }
}
