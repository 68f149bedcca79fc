using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using CSVConnector.CCSettings;
using CSVConnector.CCTools;
using CSVConnector.Classes;
using CSVConnector.Dialoge.HauptDialog;
using CSVConnector.Dialoge.MsgDialoge;
using CSVConnector.Worker;
using Microsoft.Win32;
using Npgsql;
using brideTor;
using brideTor.Dialoge;
using DB = brideTor.DB;

namespace CSVConnector
{
	public class MainWindow : Window, IComponentConnector
	{
		private readonly Mutex mutex;
		private Dialog einstellungenDlg;
		private bool _contentLoaded;

		public DateTime StartZeit { get; } = DateTime.UtcNow;

		public MainWindow()
		{
			this.Hide();
			this.InitializeComponent();

			if (!Zaltetix.VerbindeMitSystem())
			{
				ModulHandling.BeendeModul();
			}

			string path = Tools.CreateMD5(System.AppDomain.CurrentDomain.BaseDirectory);
			string logLevel = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\" + path, "DebugLevel", null);
			if (logLevel == null)
			{
				Registry.SetValue(@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\" + path, "DebugLevel", "Exception");
				logLevel = "Exception";
			}
			SimpleLog.SetLogFile(Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName, "CSVConnector"), null, "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			switch(logLevel.ToLower())
			{
				case "info":
					SimpleLog.SetLogFile(severity: SimpleLog.Severity.Info);
					break;
				case "warning":
					SimpleLog.SetLogFile(severity: SimpleLog.Severity.Warning);
					break;
				case "error":
					SimpleLog.SetLogFile(severity: SimpleLog.Severity.Error);
					break;
				default:
					SimpleLog.SetLogFile(severity: SimpleLog.Severity.Exception);
					break;
			}
			SimpleLog.Info($"Loging aktiviert: level={logLevel}");

			((App)App.Current).DispatcherUnhandledException += ((App)App.Current).OnDispatcherUnhandledException;
			// Testen, ob Setup noch nicht durchgeführt wurde. Dann muss dieses zuerst gestartet werden!
			if (Zaltetix.HandleSetup())
			{
				ModulHandling.BeendeModul();
			}

			// TESTEN, ob bereits eine Instanz dieses Connectors läuft, falls ja dann AppBeenden
			this.mutex = new Mutex(true, "{4B3062CF-B247-4D84-A500-9C57789377D0}" + Tools.CreateMD5(DB.ConnectionStringOhneAuth));
			if (this.mutex.WaitOne(TimeSpan.Zero, true))
			{
				this.mutex.ReleaseMutex();
			}
			else
			{
				ModulHandling.BeendeModul();
			}

			SimpleLog.Info("Überprüfe auf Updates");
			if (Update.ModulBenoetigtUpdate())
			{
				MessageBoxResult result = MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?",
														  "System veraltet",
														  MessageBoxButton.YesNo,
														  MessageBoxImage.Warning);
				if (result == MessageBoxResult.No)
				{
					ModulHandling.BeendeModul();
				}
				Update.StarteComputerUpdate();
				ModulHandling.BeendeModul();
			}

			Lizenz.TesteLizenz(CCSettings.Allgemein.ModulName, "AYCCX");

			this.TesteZweiterConnector();
			this.InitialisiereApp();
			if (Zaltetix.IstConnectorUser(false) == false)
			{
				ModulHandling.BeendeModul();
			}

			ModulHandling.InitialisiereModul();

			DispatcherTimer dispatcherCheckAktion = new DispatcherTimer();
			dispatcherCheckAktion.Tick += this.DispatcherCheckAktion_Tick;
			dispatcherCheckAktion.Interval = new TimeSpan(0, 0, 1);
			dispatcherCheckAktion.Start();

			if (!Lizenz.ReadOnlyModus)
			{
				new ImportArtikelMarkenLieferanten();
			}
		}

		private void TesteZweiterConnector()
		{
			using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
			{
				conn.Open();
				using (NpgsqlCommand cmd = new NpgsqlCommand("select count(*) from y42.module where name_exe = 'CSVConnector.exe' and id_computer != @idc", conn))
				{
					cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
					if (Convert.ToInt32(cmd.ExecuteScalar()) < 1)
					{
						return;
					}
				}

				ZweiterConnectorGefunden dlg = new ZweiterConnectorGefunden();
				dlg.ShowDialog();

				using (NpgsqlCommand cmd = new NpgsqlCommand("delete from y42.module where name_exe = 'CSVConnector.exe' and id_computer != @idc", conn))
				{
					cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
					cmd.ExecuteNonQuery();
				}
			}


		}

		private void OeffneEinstellungsfenster(object Sender, System.EventArgs e)
		{
			this.OeffneEinstellungen();
		}

		private void OeffneEinstellungen(bool fuerSettings = false)
		{
			if (this.einstellungenDlg == null || !this.einstellungenDlg.IsVisible)
			{
				this.einstellungenDlg = new Dialog(StartZeit);
			}
			if (this.einstellungenDlg.WindowState == WindowState.Minimized)
			{
				this.einstellungenDlg.WindowState = WindowState.Normal;
			}
			this.einstellungenDlg.UpdateStatistik();
			if (fuerSettings)
			{
				this.einstellungenDlg.tabControl.SelectedItem = this.einstellungenDlg.tab_Einstellungen;
				this.einstellungenDlg.ShowDialog();
			}
			else
			{
				einstellungenDlg.Show();
			}
			this.einstellungenDlg.Focus();
		}
		private void InitialisiereApp()
		{
			while (!Allgemein.IstInitialisiert)
			{
				Willkommen startWindow = new Willkommen();
				startWindow.ShowDialog();

				//// Nur ein Administrator darf die Einstellungen durchführen
				if (!AktBenutzer.IstAdmin)
				{
					MessageBox.Show("Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\n" +
									"Bitte setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.",
									"Administrator benötigt.",
									MessageBoxButton.OK,
									MessageBoxImage.Error);
					ModulHandling.BeendeModul();
				}

				this.OeffneEinstellungen(true);
			}
		}
		private void DispatcherCheckAktion_Tick(object sender, System.EventArgs e)
		{
			string aktion = TempDaten.LeseDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);

			if (aktion == "setup")
			{
				TempDaten.SchreibeDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "", 1);
				this.OeffneEinstellungen();
			}

			// Wenn das System heruntergefahren wird, dass Modul ebenfalls terminieren
			if (Monitor.TryEnter(CCTools.Semaphore.WorkerImport))
			{
				try
				{
					if (Zaltetix.TesteSystemAufShutdown())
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

		/// <summary>
		/// InitializeComponent
		/// </summary>
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}

			this._contentLoaded = true;
			Uri resourceLocater = new Uri("/CSVConnector;component/mainwindow.xaml", UriKind.Relative);
#pragma warning disable 436
			Application.LoadComponent(this, resourceLocater);
#pragma warning restore 436
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
		{
			this._contentLoaded = true;
		}
	}
}
