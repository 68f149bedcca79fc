using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using GenerischerConnectorFuerShops.HauptDialog;
using GenerischerConnectorFuerShops.MsgDialoge;
using GenerischerConnectorFuerShops.LorreTia;
using GenerischerConnectorFuerShops.BrateBex;
using GenerischerConnectorFuerShops.Worker;
using Microsoft.Win32;
using brideTor;
using Timer = System.Windows.Threading.DispatcherTimer;

// ReSharper disable LocalizableElement

namespace GenerischerConnectorFuerShops
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The field keeps the named mutex referenced for as long as the window exists.
        /// </summary>
        private readonly Mutex mutex;
        private Dialog einstellungenDlg;

        /// <summary>
        /// Startzeit (für Debug-Ausgaben)
        /// </summary>
        public DateTime StartZeit { get; } = DateTime.UtcNow;

        /// <summary>
        /// das Hauptfenster
        /// </summary>
        public MainWindow()
        {
            // erst einmal Fenster verstecken. Soll ja im Hintergrund starten
            Hide();

            // Ladepruefung: Hauptdialog wird erst geladen, wenn alle Vorpruefungen auch wirklich okay sind
            InitializeComponent();

            // Verbindung zum zaltetix-System aufbauen
            if (!Zaltetix.VerbindeMitSystem(false)) ModulHandling.BeendeModul();

            //Mindest-Loglevel festlegen. Aus Registry lesen
            // MD5-Hash des Programmverzeichnisses wird als Settingsschlüssel verwendet
            var progpathshort = brideTor.Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
            // Wert aus Registry lesen.
            // HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\{MD5Hash des Programmverzeichnisses}\[DebugLevel: String]
            // damit das aber nicht irgendjemand bei sich anlegen muss:
            var loglevel = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + progpathshort, "DebugLevel", null);

            // Reg-Eintrag besteht nicht: Standard-Level = Exception (alles loggen, was mit Problemen zu tun hat, ohne Debugdaueräusche)
            if (loglevel == null)
            {
                // The default is written back so the entry exists and can be edited without
                // creating it by hand. Its key holds the MD5 of the program directory, so each
                // installation has its own level.
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + progpathshort, "DebugLevel", "Exception");
                loglevel = "Exception";
            }

            // Logging aktivieren
            SimpleLog.SetLogFile(System.IO.Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName, "Generischer Connector für Shops"), null, "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, null, null, null, false);

            // Loglevel aus Registry parsen und setzen
            switch (loglevel.ToLower())
            {
                // Matching is on the lower-cased value, so "Warning" and "WARNING" both work. Any
                // other text, including "Exception", falls to the default.
                case "info":
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Info, null, false);
                    break;
                case "warning":
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Warning, null, false);
                    break;
                case "error":
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Error, null, false);
                    break;
                default: //letzte Instanz = exceptions ausgeben (alles andere sowieso)
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Exception, null, false);
                    break;
            }

            //Nachricht, dass das Logging aktiv ist
            SimpleLog.Info("Loging aktiviert: level=" + loglevel, true);

            //Fehlerhandler festlegen
            ((App)Application.Current).DispatcherUnhandledException += ((App)Application.Current).OnDispatcherUnhandledException;

            //Folgendes nur, wenn zaltetix online ist
            // Prüfung auf Setup-Aufruf.
            if(Zaltetix.HandleSetup()) ModulHandling.BeendeModul();

            // The name is the MD5 of the executable path, so only copies started from the same
            // file exclude each other.
            string mutexname = brideTor.Tools.CreateMD5(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath.ToString());
            mutex = new Mutex(true, mutexname);

            // is this the first instance of the application?
            if (mutex.WaitOne(TimeSpan.Zero, true) == false)
            {
                ModulHandling.BeendeModul();
            }
            else
            {
                // If this call created the mutex, it already owned it and the wait added a second
                // hold. Releasing drops only that second hold, so ownership remains while the
                // thread runs.
                mutex.ReleaseMutex();
            }


            // Updateprüfung (relativ zeitaufwändig, daher ist es ratsam, dass Settings-Pürprüfungen vorher durchzuführen
            SimpleLog.Info("Überprüfe auf Updates", true);
            // This runs after the single-instance check, so a second copy exits before reaching
            // this slower step.
            if (Update.ModulBenoetigtUpdate())
            {
                if (
                    System.Windows.MessageBox.Show(
                        "Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?",
                        "System veraltet",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    ModulHandling.BeendeModul();
                Update.StarteComputerUpdate();
                ModulHandling.BeendeModul();
            }

            // Lizenzprüfung: Stufe 1. Ist der Anwender registriert?
            brideTor.Lizenz.TesteLizenz(Settings.ModulName, "AYGCX");

            // Lizenzprüfung: Stufe 2. Timer starten, alle 24 Stunden eine Prüfung durchführen
            var ld = new Timer();
            // A DispatcherTimer first fires after one full interval, so the first refresh comes 24
            // hours after start. Until then only the stage 1 check above applies.
            ld.Tick += DispatcherLizenzAktion_Tick;
            ld.Interval = new TimeSpan(24, 0, 0);
            ld.Start();

            // Settings-Prüfung: Stufe 1, Eingabe der grundsätzlich benötigten Einstellungen
            InitialisiereApp();

            if (!Zaltetix.IstConnectorUser(false)) ModulHandling.BeendeModul();

            // alles bereit
            ModulHandling.InitialisiereModul();

            // nach Datenbankänderungen / langer Inaktivität suchen
            var dlConfig = new Timer();
            // This is polled every second on the UI thread for two things: a setup request from
            // the system and a pending shutdown.
            dlConfig.Tick += DispatcherCheckAktion_Tick;
            dlConfig.Interval = new TimeSpan(0, 0, 1);
            dlConfig.Start();

            // In read-only mode no workers start, so the article feed is not exported and orders
            // are not imported.
            if (!brideTor.Lizenz.ReadOnlyModus)
            {
                // ist Connector für PluginMarketplace vorhanden?
                BrateBex.Tools.ShopConnectorMarktplatz();

                // Worker-Tasks instanziieren / starten (im Hintergrund)
                new ExportArtikel();
                new ImportBestellungen();
            }
        }

        //=> Menüeintrag "Einstellungen" bzw. Taste F12
        private void OeffneEinstellungsfenster(object Sender, EventArgs e)
        {
            OeffneEinstellungen();
        }

        /// <summary>
        /// With fuerSettings the settings tab is shown modally, so the caller waits until the
        /// dialog closes.
        /// </summary>
        private void OeffneEinstellungen(bool fuerSettings = false)
        {
            // A new dialog is made whenever the old one is not visible, since a closed WPF window
            // cannot be shown again.
            if (einstellungenDlg == null || !einstellungenDlg.IsVisible)
            {
                einstellungenDlg = new Dialog(StartZeit);
            }
            if (einstellungenDlg.WindowState == WindowState.Minimized)
                einstellungenDlg.WindowState = WindowState.Normal;

            einstellungenDlg.UpdateStatistik(true);
            if (fuerSettings)
            {
                einstellungenDlg.tabControl.SelectedItem = einstellungenDlg.tab_Einstellungen;
                einstellungenDlg.ShowDialog();
            }
            else
                einstellungenDlg.Show();

            einstellungenDlg.Focus();
        }

        /// <summary>
        /// Welcome and settings repeat until the init flag reads "1", so closing the settings
        /// without completing them starts another round. Non-administrators are sent to
        /// BeendeModul.
        /// </summary>
        private void InitialisiereApp()
        {
            while (!Settings.IstInitialisiert)
            {
                var w = new Willkommen();
                w.ShowDialog();

                if (!AktBenutzer.IstAdmin)
                {
                    MessageBox.Show(
                        "Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\nBitte setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.",
                        "Administrator benötigt.", MessageBoxButton.OK, MessageBoxImage.Hand);
                    ModulHandling.BeendeModul();
                }

                OeffneEinstellungen(true);
            }
        }

        private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
        {
            // setup-Parameter mit Bit1 beantworten
            if (TempDaten.LeseDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id,
                    new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "") == "setup")
            {
                // The request is answered with 1 before the settings open, so the same request is
                // not handled again on the next tick.
                TempDaten.SchreibeDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id,
                    new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "", 1);
                OeffneEinstellungen();
            }

            // Im Beenden-Modus nur beenden, wenn alle Worker-Semaphoren runter sind
            // (sonst läuft noch eine Transaktion in dem jeweiligen Worker)
            // sonst regulär beenden
            if (Zaltetix.TesteSystemAufShutdown())
                if (Monitor.TryEnter(BrateBex.Semaphore.WorkerExportArtikel))
                    try
                    {
                        // TryEnter does not wait, so if either worker holds its lock, shutdown is
                        // simply tried again on a later tick. Locks are taken export first, import
                        // second, and released in reverse.
                        if (Monitor.TryEnter(BrateBex.Semaphore.WorkerImportBestellungen))
                            try
                            {
                                ModulHandling.BeendeModul();
                            }
                            finally
                            {
                                Monitor.Exit(BrateBex.Semaphore.WorkerImportBestellungen);
                            }
                    }
                    finally
                    {
                        Monitor.Exit(BrateBex.Semaphore.WorkerExportArtikel);
                    }
        }

        private void DispatcherLizenzAktion_Tick(object sender, EventArgs e)
        {
            brideTor.Lizenz.AktualisiereLizenzDatenVomServer(Settings.ModulName);
        }
    }
}
