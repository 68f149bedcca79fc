/*
 * Runs the module's startup checks in the main window's constructor, each able to call
 * ModulHandling.BeendeModul: system connection, log level from the registry, setup handling, a
 * same-executable mutex, an update prompt, license test, option migration, first-run setup and a
 * final user check. After these, a one-second timer polls for external setup requests and system
 * shutdown. The stock import starts only outside read-only mode.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using WELRAVIO = RalvaVik.Worker;
using WPF = System.Windows;
using Y42 = brideTor;
using TempDaten = brideTor.TempDaten;
using Update = brideTor.Update;
using SimpleLog = brideTor.SimpleLog;
using Microsoft.Win32;
using Npgsql;
using System.Data;
using RalvaVik.WELRAVIOTools;
using RalvaVik.WELRAVIOSettings;
using System.Windows.Threading;

namespace RalvaVik
{
	/// <summary>
	/// Interaktionslogik für MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Its name is derived from the entry assembly's local path, so instances started from the
		/// same executable share one mutex.
		/// </summary>
		private readonly Mutex mutex;
		/// <summary>
		/// UTC time of window construction, handed to every settings dialog this window creates.
		/// </summary>
		public DateTime StartZeit { get; } = DateTime.UtcNow;

		public MainWindow()
		{
			Hide();
			InitializeComponent();
			// vor DB-Operationen / Login-Abfrage prüfen
			if (!Y42.Zaltetix.VerbindeMitSystem())
			{
				ModulHandling.BeendeModul();
			}

			// Loglevel einstellen
			string pfad = AppDomain.CurrentDomain.BaseDirectory;
			// The install folder is passed through CreateMD5 and used as the registry subkey, so
			// each install directory keeps its own DebugLevel value.
			pfad = Y42.Tools.CreateMD5(pfad);
			string Debuglevel = (string)Registry.GetValue(
				$@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\{pfad}",
				"DebugLevel", null);
			// When no value exists yet, "Exception" is written to the registry and used as the
			// level.
			if (Debuglevel == null)
			{
				Registry.SetValue($@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\{pfad}",
								  "DebugLevel", "Exception");
				Debuglevel = "Exception";
			}
			// The log goes under the data directory per machine, and the millisecond Unix
			// timestamp postfix separates the log of each start.
			SimpleLog.SetLogFile(
				logDir: Path.Combine(Y42.Datenverzeichnis.Pfad, "Log", Environment.MachineName, "RalvaVik"),
				postfix: $"_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()}");
			// Matching ignores case, so "WARNING" selects Warning; any unrecognised value falls
			// back to Exception.
			switch (Debuglevel.ToLower())
			{
				case "info":
					SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Info);
					break;
				case "warning":
					SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Warning);
					break;
				case "error":
					SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Error);
					break;
				default:
					SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Exception);
					break;
			}
			SimpleLog.Info($"Loging aktiviert: level={Debuglevel}");
			var app = (App)WPF.Application.Current;
			app.DispatcherUnhandledException += app.OnDispatcherUnhandledException;

			if (Y42.Zaltetix.HandleSetup())
			{
				ModulHandling.BeendeModul();
			}

			// Prüfen, ob Modul schon aus anderem Ordner/bzw. unter anderm PC-Namen läuft
			string pfad2 = Assembly.GetEntryAssembly().GetName().CodeBase;
			var absoluterPfad = new Uri(pfad2).LocalPath;
			var mutexName = Y42.Tools.CreateMD5(absoluterPfad.ToString());
			this.mutex = new Mutex(initiallyOwned: true, name: mutexName);
			// A zero timeout makes this check non-blocking; a failed wait means another holder of
			// the same named mutex exists.
			if (!this.mutex.WaitOne(timeout: TimeSpan.Zero, exitContext: true))
			{
				ModulHandling.BeendeModul();
			}
			else
			{
				this.mutex.ReleaseMutex();
			}
			
			// Torronex-System: prüfen, ob Updates vorhanden
			SimpleLog.Info("Überprüfe auf Updates");
			if (Update.ModulBenoetigtUpdate())
			{
				var resultYN = MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\n" +
											   "Soll es aktualisiert werden?",
											   caption: "System veraltet",
											   button: MessageBoxButton.YesNo,
											   icon: MessageBoxImage.Warning);
				// Declining the update ends the module; otherwise the computer update is started
				// and the module is ended afterwards too.
				if (resultYN == MessageBoxResult.No)
				{
					ModulHandling.BeendeModul();
				}
				Update.StarteComputerUpdate();
				ModulHandling.BeendeModul();
			}

			// Existenz einer gültigen Lizenz prüfen
			Y42.Lizenz.TesteLizenz(WELRAVIOSettings.Settings.ModulName, "AY2CX");
			
			HandleAlteOptionen();
			InitialisiereApp();

			// abschließender Test, ob normaler User (immer der letzte Test:)
			if (!Y42.Zaltetix.IstConnectorUser())
			{
				ModulHandling.BeendeModul();
			}

			ModulHandling.InitialisiereModul();

			// DailyAktionTimer
			var dispatcher = new DispatcherTimer();
			dispatcher.Tick += new EventHandler(DispatcherCheckAktion_Tick);
			// One-second interval: setup requests and shutdown are noticed within about a second.
			dispatcher.Interval = new TimeSpan(hours: 0, minutes: 0, seconds: 1);
			dispatcher.Start();

			// nur, wenn nicht im ReadOnlyModus
			if (!Y42.Lizenz.ReadOnlyModus)
			{
				// Artikelbestand importieren
				new WELRAVIO.ImportArtikelBestand();
			}
		}
		private void OeffneEinstellungsfenster(object Sender, EventArgs e)
		{
			OeffneEinstellungen();
		}
		private HauptDialog.Dialog einstellungenDlg;
		/// <summary>
		/// Reuses the existing dialog while it is visible and creates a new one otherwise,
		/// restoring it if minimised and refreshing its statistics first.
		/// </summary>
		private void OeffneEinstellungen(bool fuerSettings = false)
		{
			// nachsehen, ob ein Dialog für Einstellungen existiert:
			if (einstellungenDlg == null || !einstellungenDlg.IsVisible)
			{
				einstellungenDlg = new HauptDialog.Dialog(StartZeit);
			}
			if (einstellungenDlg.WindowState == WindowState.Minimized)
			{
				einstellungenDlg.WindowState = WindowState.Normal;
			}
			einstellungenDlg.UpdateStatistik();
			if (fuerSettings)
			{
				// Settings mode opens the settings tab modally, so the caller waits until the
				// dialog is closed.
				einstellungenDlg.tabControl.SelectedItem = einstellungenDlg.tab_Einstellungen;
				einstellungenDlg.ShowDialog();
			}
			else
			{
				einstellungenDlg.Show();
			}
			einstellungenDlg.Focus();
		}
		private void InitialisiereApp()
		{
			// Repeats the welcome dialog and modal settings until the settings report being
			// initialised; without an admin user the module is ended first.
			do
			{
				if (WELRAVIOSettings.Settings.IstInitialisiert)
				{
					break;
				}
				var willkommen = new MsgDialoge.Willkommen();
				willkommen.ShowDialog();

				// jetzt erst Rechte prüfen, ob SuperUser:
				if (!Y42.AktBenutzer.IstAdmin)
				{
					MessageBox.Show("Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\n" +
						"Bitte setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.",
						"Administrator benötigt.", MessageBoxButton.OK, MessageBoxImage.Error);
					ModulHandling.BeendeModul();
				}
				OeffneEinstellungen(fuerSettings: true);
			}
			while (true);
		}
		private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
		{
			// The request is keyed by "Modul.StarteAktion", the current user and computer ids and
			// the executable's local path.
			var auftrag = TempDaten.LeseDaten(
				"Modul.StarteAktion",
				Y42.AktBenutzer.Id,
				Y42.AktComputer.Id,
				new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath
				);
			// The request is acknowledged by writing an empty value before the dialog opens, so
			// the next tick does not open it again.
			if (auftrag == "setup")
			{
				// Anforderung quittieren!
				TempDaten.SchreibeDaten(
					"Modul.StarteAktion",
					Y42.AktBenutzer.Id,
					Y42.AktComputer.Id,
					new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath,
					"", 1
					);
				OeffneEinstellungen(false);
			}
			// Shutdown proceeds only if the import lock is free at that moment; otherwise TryEnter
			// fails without waiting and the next tick tries again.
			if (Y42.Zaltetix.TesteSystemAufShutdown())
			{
				// beende Modul gemäß lock im Action-Thread
				if (Monitor.TryEnter(WELRAVIOTools.Semaphore.WorkerImportBestand))
				{
					try
					{
						ModulHandling.BeendeModul();
					}
					finally
					{
						Monitor.Exit(WELRAVIOTools.Semaphore.WorkerImportBestand);
					}
				}
			}
		}
		/// <summary>
		/// Runs only when RalvaVik.Init exists. Global options named RalvaVik.X move
		/// to RalvaVik.&lt;Kennung&gt;.X, and the old entry is deleted. For example, Kennung
		/// 7 gives RalvaVik.7.X.
		/// </summary>
		void HandleAlteOptionen()
		{
			// geht nur, wenn echtes (neues) Modul
			if (Y42.Option.LeseOption("RalvaVik.Init", null) == null)
				return;

			using (var connection = new NpgsqlConnection(Y42.DB.ConnectionString))
			{
				connection.Open();
				// alte Einstellungen übertragen
				{
					// Only global rows, with user id 0 and computer id 0, are read.
					string sqlSelect = "select schluessel, parameter, wert from y42.optionen " +
						"where schluessel LIKE 'RalvaVik.%' " + "and id_benutzer = 0 and id_computer = 0";
					using (var cmdInit = new NpgsqlCommand(sqlSelect, connection))
					using (var readerInit = cmdInit.ExecuteReader())
					{
						while (readerInit.Read())
						{
							string schluessel = readerInit["schluessel"].ToString();
							// Replace changes every occurrence of "RalvaVik." in the key; the
							// parameter and value are copied unchanged before the old entry is
							// deleted.
							Y42.Option.SchreibeOption(schluessel.Replace("RalvaVik.", "RalvaVik." + Y42.AktModul.Kennung + "."),
															readerInit["parameter"].ToString(),
															readerInit["wert"].ToString());
							Y42.Option.LoescheOption(schluessel, readerInit["parameter"].ToString());
						}
					}
				}

				// normalisiere existierende Orders im Standard auf neue Modul-ID
				string sql = "update std.lager " + $@" set import_kennung = 'RalvaVik.{Convert.ToInt32(Y42.AktModul.Kennung)}' where import_kennung ILIKE 'RalvaVik'";
				using (var cmd = new NpgsqlCommand(sql, connection))
				{
					cmd.ExecuteNonQuery();
				}
				// The same renaming is applied to the article-to-storage rows.
				string sql2 = "update std.artikel_lager_r " + $@" set import_kennung = 'RalvaVik.{Convert.ToInt32(Y42.AktModul.Kennung)}' where import_kennung ILIKE 'RalvaVik'";
				using (var cmd2 = new NpgsqlCommand(sql2, connection))
				{
					cmd2.ExecuteNonQuery();
				}
			}
		}
	}
}
