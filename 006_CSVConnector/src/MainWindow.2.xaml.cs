using CSVConnector.CCTools;
using CSVConnector.CCSettings;
using CSVConnector.Dialoge.MsgDialoge;
using CSVConnector.Worker;
using brideTor;
using CSVConnector.Dialoge.HauptDialog;

using Microsoft.Win32;

using Npgsql;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CSVConnector
{
    /// <summary>
    /// Das Hauptprogramm und zugleich das MainWindow-Object
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Mutex für den Single-Instance-Modus
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Die Einstellungen als WPF-Fenster
        /// </summary>
        private Dialoge.HauptDialog.Dialog einstellungenDlg;
        /// <summary>
        /// Das ImportHauptobjekt
        /// </summary>
        private ImportArtikelMarkenLieferanten importArtikel;

        /// <summary>
        /// Die UTC-Zeit in der die das System gestartet wurde
        /// </summary>
        public DateTime StartZeit { get; } = DateTime.UtcNow;


        /// <summary>
        /// MainWindow Constructor
        /// </summary>
        public MainWindow()
        {
            // Ausblenden, bis die Eigenschaften gesetzt sind
            Hide();

            // Get Form, Events und alles andere hängen da dran...
            InitializeComponent();

            //Einmal versuchen, ob wir eine Verbindung aufbaun können
            if (!brideTor.Zaltetix.VerbindeMitSystem()) ModulHandling.BeendeModul();

            // The MD5 of the install folder keys the registry settings, so each installation keeps
            // its own debug level.
            string CCKey = brideTor.Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);

            //Read Debug Settings, und keine zusätzlichte Library
            string DebugLevel = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + CCKey, "DebugLevel", null);
            // If no value is stored, "Exception" is written and used.
            if (DebugLevel == null)
            {
                //Default-Einträge anlegen
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + CCKey, "DebugLevel", "Exception");
                DebugLevel = "Exception";
            }

            string LogFolder = System.IO.Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName, "CSVConnector");
            // The start time in milliseconds gives each run its own log file.
            string LogFileSuffix = "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            brideTor.SimpleLog.SetLogFile(LogFolder, null, LogFileSuffix, null, null, null, null, false);
            // Matching ignores case. Any value other than info, warning or error falls back to the
            // Exception severity.
            switch (DebugLevel.ToLower())
            {
            case "info":
                brideTor.SimpleLog.SetLogFile(null, null, null, null, null, brideTor.SimpleLog.Severity.Info, null, false);
                break;
            case "warning":
                brideTor.SimpleLog.SetLogFile(null, null, null, null, null, brideTor.SimpleLog.Severity.Warning, null, false);
                break;
            case "error":
                brideTor.SimpleLog.SetLogFile(null, null, null, null, null, brideTor.SimpleLog.Severity.Error, null, false);
                break;
            default:
                brideTor.SimpleLog.SetLogFile(null, null, null, null, null, brideTor.SimpleLog.Severity.Exception, null, false);
                break;
            }
            brideTor.SimpleLog.Info("Loging aktiviert: level=" + DebugLevel, true);


            //Den Top-Exception-Hanlder setzen
            ((App)Application.Current).DispatcherUnhandledException += ((App)Application.Current).OnDispatcherUnhandledException;
            //Falls das System noch initialisiert werden muss, beenden
            if (Zaltetix.HandleSetup())
            {
                ModulHandling.BeendeModul();
            }

            //Mehrere Instanzen verhindern
            mutex = new Mutex(true, "{4B3062CF-B247-4D84-A500-9C57789377D0}" + Tools.CreateMD5(DB.ConnectionStringOhneAuth));
            // Mutex ownership is recursive. If this process created the mutex, it already owns it,
            // the zero-timeout wait succeeds a second time, and the single release below leaves it
            // held. If another instance created it first, the wait fails at once.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                //eine Instanz läuft bereits
                ModulHandling.BeendeModul();
            }
            else
            {
                //da wir Single-Instance sind, können wir die Mutex wieder freigeben.
                mutex.ReleaseMutex();
            }
            brideTor.SimpleLog.Info("Überprüfe auf Updates", true);
            //Jetzt noch die Update-Routine starten
            if (brideTor.Update.ModulBenoetigtUpdate())
            {
                if (MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?", "System veraltet", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    ModulHandling.BeendeModul();
                }
                Update.StarteComputerUpdate();
                ModulHandling.BeendeModul();
            }

            // wird hier zwingend benötigt, dass wieder eine Instanz des Moduls gestartet werden kann
            brideTor.Lizenz.TesteLizenz(CSVConnector.CCSettings.Allgemein.ModulName, "AYCCX");

            // die beiden folgenden Tests werden nur gemacht, wenn kein Updateintanz gestartet wurde und wenn eine Lizenz vorhanden ist.
            TesteZweiterConnector();
            InitialisiereApp();

            //Falls wir kein Connector-Benutzer sind, schließen wir wieder
            if (!brideTor.Zaltetix.IstConnectorUser())
            {
                ModulHandling.BeendeModul();
            }

            //Die Sichtbarkeit der Texte, Icons usw.
            CCTools.ModulHandling.InitialisiereModul();

            //Einen Dispatcher-Timer starten in dem wir prüfen, ob das System ausgeschaltet werden soll und ob eine Startaktion gesetzt ist
            DispatcherTimer dt = new DispatcherTimer();
            dt.Tick += new EventHandler(DispatcherCheckAktion_Tick);
            dt.Interval = new TimeSpan(0, 0, 1);
            dt.Start();

            // In read-only licence mode no importer is created and importArtikel stays null.
            if (!brideTor.Lizenz.ReadOnlyModus)
            {
                importArtikel = new ImportArtikelMarkenLieferanten();
            }
        }


        /// <summary>
        /// Durchsucht die y42.module Tabelle nach einem zweiten Einträg des Moduls auf einem andere Rechner.
        /// Wenn ein Eintrag gefunden wird, wird ein Hinweis angezeigt und die fremden Einträge werden gelöscht.
        /// </summary>
        private void TesteZweiterConnector()
        {
            using (NpgsqlConnection sqlCon = new NpgsqlConnection(DB.ConnectionString))
            {
                sqlCon.Open();
                // Counts registrations of this executable on computers other than the current one.
                using (NpgsqlCommand sqlCmd = new NpgsqlCommand("select count(*) from y42.module where name_exe = 'CSVConnector.exe' and id_computer != @idc", sqlCon))
                {
                    sqlCmd.Parameters.AddWithValue("@idc", AktComputer.Id);

                    // count(*) comes back as a 64-bit value, hence the conversion. Zero means no
                    // other computer has this executable registered.
                    if (Convert.ToInt32(sqlCmd.ExecuteScalar()) < 1)
                    {
                        //Kein weiterer CSVConnector vorhanden
                        return;
                    }
                }
                // The other computers' entries are deleted only after the user has closed this
                // notice.
                Dialoge.MsgDialoge.ZweiterConnectorGefunden dlg = new CSVConnector.Dialoge.MsgDialoge.ZweiterConnectorGefunden();
                dlg.ShowDialog();

                using (NpgsqlCommand sqlCmd = new NpgsqlCommand("delete from y42.module where name_exe = 'CSVConnector.exe' and id_computer != @idc", sqlCon))
                {
                    sqlCmd.Parameters.AddWithValue("@idc", AktComputer.Id);
                    sqlCmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Einstellungs-Form aufrufen ohne Parameter
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="e"></param>
        private void OeffneEinstellungsfenster(Object Sender, EventArgs e)
        {
            OeffneEinstellungen(false);
        }

        /// <summary>
        /// Einstellungs-Form aufrufen
        /// </summary>
        /// <param name="fuerSettings">Modal mit dem Einstellungs-Tab öffnen</param>
        private void OeffneEinstellungen(bool fuerSettings = false)
        {
            // A visible dialog is reused. A hidden or closed one is replaced, because a closed WPF
            // window cannot be shown again.
            if (einstellungenDlg == null || !einstellungenDlg.IsVisible)
            {
                einstellungenDlg = new Dialoge.HauptDialog.Dialog(this.StartZeit);
            }
            //Falls das Fenster minimiert ist, machen wir es Normal
            if (einstellungenDlg.WindowState == WindowState.Minimized)
            {
                einstellungenDlg.WindowState = WindowState.Normal;
            }
            einstellungenDlg.UpdateStatistik(true);  // wird hier gebraucht, sonst wird beim Start keine Statistik angezeigt

            if (fuerSettings)
            {
                einstellungenDlg.tabControl.SelectedItem = einstellungenDlg.tab_Einstellungen;
                // ShowDialog blocks until the window closes. InitialisiereApp relies on this
                // before it rechecks the setup state.
                einstellungenDlg.ShowDialog();
            }
            else
            {
                einstellungenDlg.Show();
            }
            einstellungenDlg.Focus();
        }

        /// <summary>
        /// Solange das Modul nicht eingerichtet ist, die Willkommensnachricht und die Einstellungen anzeigen. Wird aus dem Konstruktor aufgerufen
        /// </summary>
        private void InitialisiereApp()
        {
            // Repeats until the module reports it is set up. The settings dialog is modal, so each
            // pass waits for it to close before checking again. Closing it without finishing setup
            // shows the welcome dialog again.
            while (true)
            {
                if (CCSettings.Allgemein.IstInitialisiert)
                {
                    return;
                }

                //Die neue Willkommensnachricht hat die Aufgabe, auf die neuen Funktionen des Connectors hinzuweisen
                Willkommen dlg = new Willkommen();
                dlg.ShowDialog();

                // Only admins may configure the module. For anyone else, BeendeModul is called
                // instead of opening the settings.
                if (!AktBenutzer.IstAdmin)
                {
                    MessageBox.Show("Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\nBitte setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.", "Administrator benötigt.", MessageBoxButton.OK, MessageBoxImage.Stop);
                    ModulHandling.BeendeModul();
                }
                //So, und nun die Einstellungsform hervorholen
                OeffneEinstellungen(true);
            }
        }

        /// <summary>
        /// Prüfen, ob das System beendet wird, ggf. dann auch selbst den App beenden
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
        {
            //Eine Möglichkeit das Einstellungs-Fenster von extern aufzurufen
            if (brideTor.TempDaten.LeseDaten("Modul.StarteAktion", brideTor.AktBenutzer.Id, brideTor.AktComputer.Id, new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "") == "setup")
            {
                // Uses the same key, user, computer and executable path as the read above, so the
                // entry that requested setup is the one rewritten before the window opens.
                brideTor.TempDaten.SchreibeDaten("Modul.StarteAktion", brideTor.AktBenutzer.Id, brideTor.AktComputer.Id, new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "", 1);
                //Einstellungsfenster aufrufen
                OeffneEinstellungen();
            }

            // TryEnter does not wait. While WorkerImport is held elsewhere, the shutdown test is
            // skipped and retried on the next tick.
            if (Monitor.TryEnter(CCTools.Semaphore.WorkerImport))
            {
                // In einem Try-Finally sperren und freigeben
                try
                {

                    //Wenn im System der Schalter für Shutdown aktiv ist, dann müssen wir auch beenden
                    if (brideTor.Zaltetix.TesteSystemAufShutdown())
                    {
                        ModulHandling.BeendeModul();
                    }
                }
                finally
                {
                    Monitor.Exit(CCTools.Semaphore.WorkerImport);
                }
            }
        }
    }
}
