using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Npgsql;
using SelectlineConnector.HauptDialog;
using SelectlineConnector.MsgDialoge;
using SelectlineConnector.SCTools;
using SelectlineConnector.Worker;
using brideTor;

namespace SelectlineConnector
{
	public partial class MainWindow
	{
		#region Properties & Felder

		/// <summary>
		/// Startzeitpunkt
		/// </summary>
		public DateTime StartZeit { get; } = DateTime.UtcNow;

		/// <summary>
        /// Mutex gegen Mehrfachstart
        /// </summary>
        private readonly Mutex mutex;

		/// <summary>
        /// Zeiger auf den Einstellungsdialog
        /// </summary>
        private Dialog einstellungenDlg;

		#endregion

		#region Konstruktoren

		/// <summary>
		/// Startup runs in a fixed order: every failed check calls BeendeModul, and the timer and
		/// workers start only after all checks have passed.
		/// </summary>
		public MainWindow()
		{
			//Aus Schön- und Performance-Gründen das Hauptfenster initial erstmal verstecken
            Hide();

            InitializeComponent();

            //Ungültigen zaltetix-Modulstart verhindern
            if (!Zaltetix.VerbindeMitSystem())
            {
                ModulHandling.BeendeModul();
            }

            //Aktivierung evtl. eingeschaltetes SimpleLog
            string kennung = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
            // The key name is the MD5 of the install folder, so each installation has its own
            // DebugLevel.
            var debugLevel =
                (string)
                Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + kennung,
                    "DebugLevel", null);
            if (debugLevel == null)
            {
                // A missing value is written back as "Exception", so admins find an existing entry
                // to change.
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + kennung,
                    "DebugLevel", "Exception");
                debugLevel = "Exception";
            }

            SimpleLog.SetLogFile(Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName,
                "SelectlineConnector"), null, "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            // Compared in lower case; any unknown value, including "exception", gives the
            // Exception level.
            switch (debugLevel.ToLower())
            {
                case "info":
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Info);
                    break;
                case "warning":
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Warning);
                    break;
                case "error":
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Error);
                    break;
                default:
                    SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Exception);
                    break;
            }

            // The handler hooked below writes to this log, so it is attached only once the log is
            // configured.
            SimpleLog.Info("Loging aktiviert: level=" + debugLevel, true);

            //Ab hier können auch unbehandelte Ausnahmen geloggt werden
            ((App)Application.Current).DispatcherUnhandledException +=
                        ((App)Application.Current).OnDispatcherUnhandledException;

            //zaltetix-Setup-relevante Dinge erledigen, damit ist die Legacy-Konfiguration auch abgeschlossen. Die Registry sollte hierfür leer sein!
            if (Zaltetix.HandleSetup())
            {
                ModulHandling.BeendeModul();
            }

            //Mehrfachstart abblocken
            mutex = new Mutex(true, "{D9C7799E-0051-4540-A217-6668A849EC16}" + Tools.CreateMD5(DB.ConnectionStringOhneAuth));
            // The name joins a fixed GUID with the MD5 of the connection string without
            // credentials, so only one instance runs per database. The constructor asks for
            // initial ownership; if another process holds the mutex, that request is not granted
            // and the zero-timeout wait fails at once.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // This drops only the count added by the wait; ownership granted by the
                // constructor stays, and the field keeps the mutex referenced while the module
                // runs.
                mutex.ReleaseMutex();
            }
            else
            {
                ModulHandling.BeendeModul();
            }

            //Überprüfe auf zaltetix-Systemupdate
            SimpleLog.Info("Überprüfe auf Updates");
            // On No, BeendeModul is called before the update start is reached; on Yes the update
            // is started and the module ends.
            if (Update.ModulBenoetigtUpdate())
            {
                if (MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?",
                        "System veraltet", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    ModulHandling.BeendeModul();
                }
                Update.StarteComputerUpdate();
                ModulHandling.BeendeModul();
            }

            //Second Connector?
            TesteZweiterConnector();

            //Wenn nicht initialisiert, dann jetzt!
            InitialisiereApp();

            //Bestätige Laufbereitschaft für zaltetix (benutzt Settings und DB, passt so also), ständige Folgeüberprüfung
            if (!Zaltetix.IstConnectorUser())
            {
                ModulHandling.BeendeModul();
            }
            ModulHandling.InitialisiereModul();

            //Starte Timer, damit man durch die darin enthaltene Ablaufsteuerung des Mainwindows auch zusätzlich andere Aufgaben
            //übernehmen kann (Original: dieser Timer gibt die Steuerung für den Modul-Beenden-Aktion-Call weiter)
            DispatcherTimer dpc = new DispatcherTimer();
            dpc.Tick += DispatcherCheckAktion_Tick;
            dpc.Interval = new TimeSpan(0, 0, 1); //jede Sekunde
            dpc.Start();

			//Inbetriebnahme des zaltetix-ArtikelWorker's als Hintergrundprozess
            new ImportArtikel();

			//Inbetriebnahme des zaltetix-BestellungenWorker's als Hintergrundprozess
            new ExportBestellungen();
        }

		#endregion

		#region Methoden

		/// <summary>
		/// Prüft in der Datenbank ob ein evtl. vorhandener anderer Connector aufgespürt werden kann
		/// </summary>
		private void TesteZweiterConnector()
		{
			// Counts module rows for this exe registered on other computers. With none, no dialog
			// is shown. Otherwise the modal dialog either ends the module or, after OK, those rows
			// are deleted so only rows of this computer remain.
			using (var con = new NpgsqlConnection(DB.ConnectionString))
			{
				con.Open();
				using (var cmd = new NpgsqlCommand("select count(*) from y42.module where name_exe = 'SelectlineConnector.exe' and id_computer != @idc", con))
				{
					cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
					if (Convert.ToInt32(cmd.ExecuteScalar()) < 1)
					{
						return;
					}
				}
				var zc = new ZweiterConnectorGefunden();
				zc.ShowDialog();

				using (var cmd = new NpgsqlCommand("delete from y42.module where name_exe = 'SelectlineConnector.exe' and id_computer != @idc", con))
				{
					cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
        /// Öffnet das Einstellungsfenster
        /// </summary>
        /// <param name="Sender">Aufrufer</param>
        /// <param name="e">Objektdaten</param>
        private void OeffneEinstellungsfenster(object Sender, EventArgs e)
        {
            OeffneEinstellungen(false);
        }

        /// <summary>
        /// Holt den Dialog in den Vordergrund oder macht ihn erstmal auf (falls er nicht geöffnet sein sollte)
        /// </summary>
        /// <param name="fuerSettings">Soll die Einstellungen-Seite direkt angezeigt werden?</param>
        private void OeffneEinstellungen(bool fuerSettings = false)
        {
            // A closed WPF window cannot be shown again, so a new dialog is built whenever the old
            // one is missing or not visible.
            if ((einstellungenDlg == null) || !einstellungenDlg.IsVisible)
            {
                einstellungenDlg = new Dialog(StartZeit);
            }
            if (einstellungenDlg.WindowState == WindowState.Minimized)
            {
                einstellungenDlg.WindowState = WindowState.Normal;
            }

            //Fenster immer vorher aktualisieren
            einstellungenDlg.UpdateStatistik(true);

            if (fuerSettings)
            {
                einstellungenDlg.tabControl.SelectedItem = einstellungenDlg.tab_Einstellungen;
                // Modal here so InitialisiereApp waits until the settings window is closed before
                // checking again.
                einstellungenDlg.ShowDialog();
            }
            else
            {
                einstellungenDlg.Show();
            }
            einstellungenDlg.Focus();
        }

        /// <summary>
		/// Wenn das Modul noch nicht initialisiert ist, muss hier eine Einrichtungsroutine abgefeuert werden
		/// </summary>
	    private void InitialisiereApp()
        {
            // Repeats until the Init option reads "1"; each round shows the welcome dialog, calls
            // BeendeModul for non-admins and opens the settings modally for admins.
            while (true)
            {
                if (SCSettings.Settings.IstInitialisiert)
                {
                    return;
                }

                //Willkommens-Dialog, bietet die einmalige Möglichkeit einer Abbruches.
                var w = new Willkommen();
                w.ShowDialog();

                //Wenn nicht genügend Rechte vorhanden sind, führt auch das Ausrufezeichen nicht weiter
                if (!AktBenutzer.IstAdmin)
                {
                    MessageBox.Show(
                        "Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\nBitte " +
                        "setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.",
                        "Administrator benötigt.",
                        MessageBoxButton.OK, MessageBoxImage.Error);

                    ModulHandling.BeendeModul();
                }

                //Einstellungsfenster öffnen, anschließend wird der Initialisierungsvorgang wiederholt geprüft
                OeffneEinstellungen(true);
            }
        }

        /// <summary>
        /// Prüft im 1-Sekunden-Intervall ob das Modul einen Aktionsstart ausführen soll
        /// </summary>
        /// <param name="sender">Der Auslöser für diese Methode</param>
        /// <param name="e">Nachrichtenobjekt</param>
        /// <remarks>
        /// In dieser Update-Schleife wird ebenfalls eine Aktion ausgeführt, wenn der Modulstatus auf "beenden" stehen sollte
        /// </remarks>
        private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
        {
            if (TempDaten.LeseDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id,
                new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath) == "setup")
            {
                // Reset to an empty value before opening, so one request opens the window only
                // once.
                TempDaten.SchreibeDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id,
                    new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "", 1);
                OeffneEinstellungen();
            }
            // Ends only when neither worker holds its lock; if either is busy, any lock taken is
            // released and the check repeats on the next tick.
            if (Zaltetix.TesteSystemAufShutdown() &&
                Monitor.TryEnter(SCTools.Semaphore.WorkerImportArtikel))
            {
                try
                {
                    if (Monitor.TryEnter(SCTools.Semaphore.WorkerExportBestellungen))
                    {
                        try
                        {
                            //Wenn zaltetix ordnungsgemäß runtergefahren wurde, dann das Modul auch abschießen
                            ModulHandling.BeendeModul();
                        }
                        finally
                        {
                            Monitor.Exit(SCTools.Semaphore.WorkerExportBestellungen);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(SCTools.Semaphore.WorkerImportArtikel);
                }
            }
				
        }

		#endregion
	}
}
