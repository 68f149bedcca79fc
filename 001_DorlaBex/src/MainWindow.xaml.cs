using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Npgsql;
using DorlaBex.BCSettings;
using DorlaBex.BCTools;
using DorlaBex.HauptDialog;
using DorlaBex.MsgDialoge;
using DorlaBex.Worker;
using brideTor;

namespace DorlaBex
{
	public partial class MainWindow
	{
		#region Properties & Felder

		/// <summary>
		/// Startzeitpunkt (UTC, der Dialog rechnet die Laufzeit gegen DateTime.UtcNow)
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
		/// Startablauf: jede fehlgeschlagene Prüfung beendet das Modul, Timer und Worker starten erst danach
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

			//Aktivierung evtl. eingeschaltetes SimpleLog (DebugLevel je Installationsverzeichnis)
			string kennung = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
			var debugLevel =
				(string)
				Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + kennung,
					"DebugLevel", null);
			if (debugLevel == null)
			{
				Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + kennung,
					"DebugLevel", "Exception");
				debugLevel = "Exception";
			}

			SimpleLog.SetLogFile(Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName,
				"DorlaBex"), null, "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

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

			SimpleLog.Info("Loging aktiviert: level=" + debugLevel, true);

			//Ab hier können auch unbehandelte Ausnahmen geloggt werden
			((App)Application.Current).DispatcherUnhandledException +=
				((App)Application.Current).OnDispatcherUnhandledException;

			//zaltetix-Setup-relevante Dinge erledigen (Y42INIT/Y42UNINST)
			if (Zaltetix.HandleSetup())
			{
				ModulHandling.BeendeModul();
			}

			//Mehrfachstart abblocken (je Datenbank eine Instanz)
			mutex = new Mutex(true, "{71176003-3BF4-417F-974C-6562F88D1DB7}" + Tools.CreateMD5(DB.ConnectionStringOhneAuth));
			if (mutex.WaitOne(TimeSpan.Zero, true))
			{
				mutex.ReleaseMutex();
			}
			else
			{
				ModulHandling.BeendeModul();
			}

			//Überprüfe auf zaltetix-Systemupdate
			SimpleLog.Info("Überprüfe auf Updates");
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

			//Existenz einer gültigen Lizenz prüfen (setzt Edition und ReadOnlyModus)
			Lizenz.TesteLizenz(Settings.ModulName, "AYBCX");

			//Second Connector?
			TesteZweiterConnector();

			//Wenn nicht initialisiert, dann jetzt!
			InitialisiereApp();

			//Bestätige Laufbereitschaft für zaltetix
			if (!Zaltetix.IstConnectorUser())
			{
				ModulHandling.BeendeModul();
			}
			ModulHandling.InitialisiereModul();

			//Ablaufsteuerung: Einstellungen auf Anforderung öffnen, Modul beim System-Shutdown beenden
			DispatcherTimer dpc = new DispatcherTimer();
			dpc.Tick += DispatcherCheckAktion_Tick;
			dpc.Interval = new TimeSpan(0, 0, 1); //jede Sekunde
			dpc.Start();

			//Worker nur, wenn nicht im ReadOnlyModus
			if (!Lizenz.ReadOnlyModus)
			{
				//Inbetriebnahme des zaltetix-ArtikelWorker's als Hintergrundprozess
				new ImportArtikel();

				//Inbetriebnahme des zaltetix-BestellungenWorker's als Hintergrundprozess
				new ExportBestellungen();
			}
		}

		#endregion

		#region Methoden

		/// <summary>
		/// Prüft in der Datenbank ob ein evtl. vorhandener anderer Connector aufgespürt werden kann
		/// </summary>
		private void TesteZweiterConnector()
		{
			using (var con = new NpgsqlConnection(DB.ConnectionString))
			{
				con.Open();
				using (var cmd = new NpgsqlCommand("select count(*) from y42.module where name_exe = 'DorlaBex.exe' and id_computer != @idc", con))
				{
					cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
					if (Convert.ToInt32(cmd.ExecuteScalar()) < 1)
					{
						return;
					}
				}
				//Ohne OK beendet der Dialog das Modul
				var zc = new ZweiterConnectorGefunden();
				zc.ShowDialog();

				using (var cmd = new NpgsqlCommand("delete from y42.module where name_exe = 'DorlaBex.exe' and id_computer != @idc", con))
				{
					cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Holt den Dialog in den Vordergrund oder macht ihn erstmal auf (falls er nicht geöffnet sein sollte)
		/// </summary>
		/// <param name="fuerSettings">Soll die Einstellungen-Seite direkt angezeigt werden?</param>
		private void OeffneEinstellungen(bool fuerSettings = false)
		{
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
			while (true)
			{
				if (Settings.IstInitialisiert)
				{
					return;
				}

				//Willkommens-Dialog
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
		/// <remarks>
		/// In dieser Update-Schleife wird ebenfalls eine Aktion ausgeführt, wenn der Modulstatus auf "beenden" stehen sollte
		/// </remarks>
		private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
		{
			string exe = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath;
			if (TempDaten.LeseDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, exe) == "setup")
			{
				TempDaten.SchreibeDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, exe, "", 1);
				OeffneEinstellungen();
			}
			//Nur beenden, wenn keiner der Worker gerade arbeitet
			if (Zaltetix.TesteSystemAufShutdown() &&
				Monitor.TryEnter(BCTools.Semaphore.WorkerImportArtikel))
			{
				try
				{
					if (Monitor.TryEnter(BCTools.Semaphore.WorkerExportBestellungen))
					{
						try
						{
							//Wenn zaltetix ordnungsgemäß runtergefahren wurde, dann das Modul auch abschießen
							ModulHandling.BeendeModul();
						}
						finally
						{
							Monitor.Exit(BCTools.Semaphore.WorkerExportBestellungen);
						}
					}
				}
				finally
				{
					Monitor.Exit(BCTools.Semaphore.WorkerImportArtikel);
				}
			}
		}

		#endregion
	}
}
