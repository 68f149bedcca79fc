/*
 * Runs a tray-resident control window that connects to the system, sets the log level from a
 * per-installation registry value, ends itself when another instance for the same database already
 * holds the named mutex, and then works through six dispatcher timers. The module list from
 * y42.module is checked, cleaned and turned into button panels, but the panels are rebuilt only
 * when an MD5 fingerprint of the rows changes. Connector rows are started and stamped with this
 * process's pid, so that the one-minute monitor kills and restarts only its own stale connectors.
 * Unread messages are polled against the last handled id, which is stored as a per-user option.
 * Closing stops the timers, sets the shutdown option, shows the module-termination dialog and ends
 * the process.
 */
using KontrollZentrum.Fenster;
using Notifications.Wpf;
using Npgsql;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using brideTor;
using System.Threading;
using Microsoft.Win32;
using KontrollZentrum.Worker;

namespace KontrollZentrum
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Kept as a field for the window's lifetime. Its name joins a fixed GUID with the MD5 of
		/// the connection string without credentials, so the single-instance check applies per
		/// database.
		/// </summary>
		private readonly Mutex mutex;
		/// <summary>
		/// Start-up in fixed order: connect, log, single instance, reset what the last run left set,
		/// own ping, then timers, tray icon, menus and the system-wide monitoring.
		/// </summary>
		public MainWindow()
		{
			// Must run first, because FuelleFenster and AddButton below use the named panels and
			// tabs from the XAML.
			InitializeComponent();

			//Ungültigen zaltetix-Start verhindern (das Kontrollzentrum bestimmt das Datenverzeichnis selbst)
			if (!Zaltetix.VerbindeMitSystem(true))
			{
				KOTools.ModulHandling.BeendeModul();
			}

			//Aktivierung evtl. eingeschaltetes SimpleLog
			string kennung = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
			// The subkey is the MD5 of the base directory, so copies installed in different
			// folders keep separate debug levels. A missing value comes back as null.
			string debugLevel = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + kennung, "DebugLevel", null);
			if (debugLevel == null)
			{
				// On first start the value is created as "Exception", so it exists in the registry
				// for later editing and matches the default branch below.
				Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + kennung, "DebugLevel", "Exception");
				debugLevel = "Exception";
			}
			// The log goes to Log/<machine name>/KontrollZentrum under the data directory. The
			// current Unix time in milliseconds is used as a suffix, so each start writes its own
			// file.
			SimpleLog.SetLogFile(Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName, "KontrollZentrum"), null, "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			// The match ignores case through ToLower. Any other text, for example "debug", falls
			// to the default and logs only Exception severity.
			switch (debugLevel.ToLower())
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
			SimpleLog.Info("Loging aktiviert: level=" + debugLevel);

			//Ab hier können auch unbehandelte Ausnahmen geloggt werden
			((App)Application.Current).DispatcherUnhandledException += ((App)Application.Current).OnDispatcherUnhandledException;

			//Mehrfachstart abblocken
			mutex = new Mutex(true, "{6E0D3B57-2C1A-4F0E-9B8D-7A5C4E3F2A19}" + Tools.CreateMD5(DB.ConnectionStringOhneAuth));
			// The zero timeout makes this a non-blocking probe. When it succeeds the mutex is
			// released at once; when it fails the module is ended.
			if (mutex.WaitOne(TimeSpan.Zero, true))
			{
				mutex.ReleaseMutex();
			}
			else
			{
				KOTools.ModulHandling.BeendeModul();
			}

			//Zurücksetzen, was das letzte Beenden gesetzt hat (Shutdown, Restart, eigene Sperrdatei)
			KOTools.ModulHandling.SetzeSystemZurueck();

			KOTools.ModulHandling.InitialisiereModul();
			// Kept as text because it is written as the controller pid of connector rows and later
			// passed as the @pid filter in DispatcherMonitoreModule_Tick.
			pid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
			notificationManager = new NotificationManager();

			// Intervals: module list 30 s, messages 10 s, update check 1 h, restart flag 1 s,
			// temp-data cleanup 10 min, connector monitoring 1 min. No handler runs before its
			// first full interval has passed.
			dispatcherCheckModule.Tick += DispatcherCheckModule_Tick;
			dispatcherCheckModule.Interval = new TimeSpan(0, 0, 30);
			dispatcherCheckNachrichten.Tick += DispatcherCheckNachrichten_Tick;
			dispatcherCheckNachrichten.Interval = new TimeSpan(0, 0, 10);
			dispatcherCheckUpdates.Tick += DispatcherCheckUpdates_Tick;
			dispatcherCheckUpdates.Interval = new TimeSpan(1, 0, 0);
			dispatcherCheckAktion.Tick += DispatcherCheckAktion_Tick;
			dispatcherCheckAktion.Interval = new TimeSpan(0, 0, 1);
			dispatcherRaeumeAuf.Tick += DispatcherLoescheTempDaten_Tick;
			dispatcherRaeumeAuf.Interval = new TimeSpan(0, 10, 0);
			dispatcherMonitoreModule.Tick += DispatcherMonitoreModule_Tick;
			dispatcherMonitoreModule.Interval = new TimeSpan(0, 1, 0);

			ErstelleNotifyIcon();
			// The panel visibility and the first module list are set up before the timers start,
			// so the first module tick compares against an existing fingerprint.
			FuelleFenster();

			dispatcherCheckModule.Start();
			dispatcherCheckNachrichten.Start();
			dispatcherCheckUpdates.Start();
			dispatcherCheckAktion.Start();
			dispatcherRaeumeAuf.Start();
			dispatcherMonitoreModule.Start();

			//Systemweite Überwachung (läuft nur im ältesten Kontrollzentrum weiter)
			new Monitoring();

			// Deferred to Loaded so the shutdown-block reason is registered against the window's
			// handle.
			Loaded += InitialisiereShutdownBlocker;
		}

		/// <summary>
		/// Win32 call that registers the text Windows shows while this window holds up a shutdown.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool ShutdownBlockReasonCreate(
			[In] IntPtr hWnd,
			[In] string pwszReason);

		/// <summary>
		/// Removes the registered reason. It is called in OnClosing just before the process exits.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool ShutdownBlockReasonDestroy(
			[In] IntPtr hWnd);

		/// <summary>
		/// Stays null until InitialisiereShutdownBlocker runs, which is why OnClosing guards its
		/// use with try/catch.
		/// </summary>
		private System.Windows.Interop.WindowInteropHelper InteropHelper { get; set; }

		/// <summary>
		/// Each dialog field lets a repeated request bring the open window back to the front. A
		/// closed dialog reports IsVisible false and is replaced with a new instance.
		/// </summary>
		private BenutzerVerwalten benutzerVerwaltenDlg;
		private ComputerVerwalten computerVerwaltenDlg;
		private GruppenVerwalten gruppenVerwaltenDlg;
		private ModuleVerwalten moduleVerwaltenDlg;
		private NachrichtenVerwalten nachrichtenVerwaltenDlg;
		private LizenzenVerwalten lizenzenVerwaltenDlg;
		private Info infoDlg;
		private Einstellungen einstellungenDlg;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private readonly NotificationManager notificationManager;
		private System.Windows.Forms.ContextMenu contextMenu;

		/// <summary>
		/// Set by the message tick whenever the messages dialog is open and not minimized, and
		/// cleared when the toast is shown. It starts false, so the toast appears only after the
		/// dialog has been seen open since the last toast.
		/// </summary>
		private bool ZeigeNachrichtenAlert { get; set; }

		/// <summary>
		/// -1 means "not loaded yet". The first read of the property replaces it with the stored
		/// option.
		/// </summary>
		private int idLetzteBearbeiteteNachricht = -1;
		private Label? label_Nachrichten;
		private int IdLetzteBearbeiteteNachricht
		{
			get
			{
				if (idLetzteBearbeiteteNachricht == -1)
				{
					// Stored per user with computer id 0, so the last handled message is shared
					// across all computers of that user. It defaults to "0" when nothing is
					// stored.
					idLetzteBearbeiteteNachricht = Convert.ToInt32(Option.LeseOption("KontrollZentrum.NachrichtGelesen", AktBenutzer.Id, 0, "id", "0"));
				}
				return idLetzteBearbeiteteNachricht;
			}
			set
			{
				idLetzteBearbeiteteNachricht = value;
				Option.SchreibeOption("KontrollZentrum.NachrichtGelesen", AktBenutzer.Id, 0, "id", value.ToString());
			}
		}

		private readonly DispatcherTimer dispatcherCheckModule = new();
		private readonly DispatcherTimer dispatcherCheckNachrichten = new();
		private readonly DispatcherTimer dispatcherCheckUpdates = new();
		private readonly DispatcherTimer dispatcherCheckAktion = new();
		private readonly DispatcherTimer dispatcherRaeumeAuf = new();
		private readonly DispatcherTimer dispatcherMonitoreModule = new();
		/// <summary>
		/// MD5 of the module rows last rendered. It starts null, so the first FuelleStartMenue call
		/// always builds the panels.
		/// </summary>
		private string checkInhaltTabs;
		private readonly string pid = "";

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// Stopping these first keeps the restart, message and module ticks from running while
			// the blocking termination dialog is open.
			dispatcherCheckModule.Stop();
			dispatcherCheckNachrichten.Stop();
			dispatcherCheckUpdates.Stop();
			dispatcherCheckAktion.Stop();
			dispatcherRaeumeAuf.Stop();

			// Written for this user and computer. The constructor's SetzeSystemZurueck clears what
			// the last shutdown set on the next start.
			Option.SchreibeOption("zaltetixSystem.Shutdown", AktBenutzer.Id, AktComputer.Id, "", "1");
			ModuleBeenden moduleBeendenDlg = new();
			try
			{
				// ShowDialog blocks until the module-termination dialog closes. Its failures are
				// ignored so shutdown continues.
				moduleBeendenDlg.ShowDialog();
			}
			catch { }
			try
			{
				ShutdownBlockReasonDestroy(InteropHelper.Handle);
			}
			catch { }

			// The process ends here directly, so the close is never cancelled and nothing after
			// OnClosing runs.
			Environment.Exit(0);
		}

		private void DispatcherCheckUpdates_Tick(object? sender, EventArgs e)
		{
			TesteSystemAufUpdatesVomServer();
		}

		private void FuelleFenster()
		{
			// Hidden keeps the layout space, whereas the update button below uses Collapsed.
			if (AktBenutzer.IstAdmin)
			{
				stackpanel_Admin.Visibility = Visibility.Visible;
				tab_Admin.Visibility = Visibility.Visible;
			}
			else
			{
				stackpanel_Admin.Visibility = Visibility.Hidden;
				tab_Admin.Visibility = Visibility.Hidden;
			}

			// Creates the global default "1" (user 0, computer 0) only if it is absent, before
			// IstConnectorUser reads it.
			Option.SchreibeOptionWennSieNichtExistiert("zaltetixSystem.ConnectorUser", 0, 0, "", "1");
			if (Zaltetix.IstConnectorUser(false))
			{
				stackpanel_Connectoren.Visibility = Visibility.Visible;
				tab_Connectoren.Visibility = Visibility.Visible;
			}
			else
			{
				stackpanel_Connectoren.Visibility = Visibility.Hidden;
				tab_Connectoren.Visibility = Visibility.Hidden;
			}

			// Must follow the visibility settings, because FuelleStartMenue adds module buttons
			// only to panels that are visible.
			FuelleStartMenue();

			// The admin buttons are added only here, once. FuelleStartMenue clears only the module
			// and connector panels, so these buttons are never duplicated.
			if (AktBenutzer.IstAdmin)
			{
				AddButton(stackpanel_Admin, "icons8_Info_16px.png", "Über zaltetix Kontrollzentrum", ZeigeInfo);
				AddButton(stackpanel_Admin, "icons8_Person_16px.png", "Benutzer", ZeigeBenutzer);
				AddButton(stackpanel_Admin, "icons8_Team_16px.png", "Gruppen", ZeigeGruppen);
				AddButton(stackpanel_Admin, "icons8_Workstation_16px.png", "Computer", ZeigeComputer);
				AddButton(stackpanel_Admin, "icons8_Module_16px.png", "Module", ZeigeModule);
				AddButton(stackpanel_Admin, "icons8_Certificate_16px.png", "Lizenzen verwalten", ZeigeLizenzen);
				AddButton(stackpanel_Admin, "icons8_Sandbox_16px.png", "Fernwartung Nordlicht Software", Button_Fernwartung_Click);
				AddButton(stackpanel_Admin, "icons8_Manager_16px.png", "Wartungsmodus aktivieren", Button_Wartung_Click);
				AddButton(stackpanel_Admin, "icons8_Refresh_16px.png", "System reparieren / Updaten", Button_Update_Click);
				AddButton(stackpanel_Admin, "icons8_Delete_16px.png", "zaltetix-System beenden", Button_Close_Click);
			}
		}

		private void FuelleStartMenue()
		{
			string inhaltTemp = "";
			using NpgsqlConnection conn = new(DB.ConnectionString);
			conn.Open();

			using NpgsqlCommand cmd = new("select * from y42.module where id_computer = @idc and id_benutzer = @idb and UPPER(name_exe) != 'KONTROLLZENTRUM.EXE' order by name_exe asc", conn);
			_ = cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
			_ = cmd.Parameters.AddWithValue("@idb", AktBenutzer.Id);

			// Daten prüfen
			using (NpgsqlDataReader dr = cmd.ExecuteReader())
			{
				// BaseDirectory ends with a separator. That is why the subkey below appends
				// DirectorySeparatorChar to pfad_exe, so both hashes are built from the same path
				// form.
				string md5Exe = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
				while (dr.Read())
				{
					string pfadExe = dr["pfad_exe"].ToString();
					string subKey = Tools.CreateMD5(pfadExe + Path.DirectorySeparatorChar);
					// A row is kept only when this registry value equals the MD5 of this program's
					// base directory and the exe file exists. Otherwise it is deleted from
					// y42.module.
					string registryMD5Exe = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\Module\" + subKey, "zaltetix-Kontrollzentrum", null);

					if (!File.Exists(Path.Combine(dr["pfad_exe"].ToString(),
								                  dr["name_exe"].ToString())) ||
						md5Exe != registryMD5Exe)
					{
						using NpgsqlConnection conn1 = new (DB.ConnectionString);
						conn1.Open();
						using NpgsqlCommand cmd1 = new("delete from y42.module where id = @idm", conn1);
						_ = cmd1.Parameters.AddWithValue("@idm", dr["id"]);
						_ = cmd1.ExecuteNonQuery();
					}
					else
					{
						// Only these columns go into the fingerprint. A change in any of them, or
						// a deleted row, triggers a rebuild; a change in ping alone does not.
						inhaltTemp += dr["id_computer"]?.ToString() + "~" +
									  dr["id_benutzer"]?.ToString() + "~" +
									  dr["name_exe"]?.ToString() + "~" +
									  dr["pfad_exe"]?.ToString() + "~" +
									  dr["name_modul"]?.ToString() + "~" +
									  dr["menue_eintrag"]?.ToString() + "\n";
					}
				}
			}
			string checkInhalt = Tools.CreateMD5(inhaltTemp);
			// When the fingerprint is unchanged the method returns here. Panels stay as they are,
			// and connectors are not started or re-stamped on this call.
			if (checkInhalt == checkInhaltTabs)
			{
				return;
			}
			else
			{
				checkInhaltTabs = checkInhalt;
				stackpanel_Module.Children.Clear();
				stackpanel_Connectoren.Children.Clear();
			}

			// Always the first entry. The "nachrichten" key makes AddButton store this label in
			// label_Nachrichten for the unread counter.
			AddButton(stackpanel_Module, "icons8_Secured_Letter_16px.png", "Nachrichten", ZeigeNachrichten, "nachrichten");
			// Running the command again reads the rows left after the deletions above, so removed
			// modules get no button.
			using (NpgsqlDataReader dr = cmd.ExecuteReader())
			{
				while (dr.Read())
				{
					// A connector is any exe whose name contains "CONNECTOR" in any case, or
					// SYSTEMDIENSTE.EXE. This is the same rule the monitoring query applies with
					// ilike.
					bool connector = dr["name_exe"].ToString().ToUpper().Contains("CONNECTOR") || dr["name_exe"].ToString().ToUpper() == "SYSTEMDIENSTE.EXE";
					BTag tag = new()
					{
						LetzterPing = DateTime.Parse(dr["ping"].ToString()),
						Exe = dr["name_exe"].ToString(),
						Pfad = dr["pfad_exe"].ToString(),
						Connector = connector
					};
					string iconName = connector ? "icon_connector_16px.png" :
													 "icon_modul_16px.png";
					string menuName = dr["menue_eintrag"].ToString();
					StackPanel panel = connector ? stackpanel_Connectoren :
												   stackpanel_Module;
					// A row without a menu entry gets no button but is still processed for the
					// connector start below.
					if (panel.Visibility == Visibility.Visible &&
					   !string.IsNullOrWhiteSpace(menuName))
					{
						AddButton(panel, iconName, menuName, StarteModul, "", tag);
					}

					// Connectoren starten, sofern sie nicht bereits laufen
					if (tag.Connector)
					{
						string exe = Path.Combine(tag.Pfad, tag.Exe);
						// Only connector users start connectors. Stamping the row with this pid
						// limits the one-minute monitor to the connectors of this instance.
						if (Zaltetix.IstConnectorUser(false))
						{
							StarteProzessEinmalig(exe);
							// Ab jetzt überwacht dieses Kontrollzentrum den Connector (DispatcherMonitoreModule_Tick, Monitoring)
							KOTools.ModulHandling.SetzePidKontrollzentrum(Convert.ToInt32(dr["id"]), pid);
						}
					}
				}
			}
		}

		private void StarteProzessEinmalig(string exePfad)
		{
			// Starts the exe only if no process with exactly this full path is running.
			if (!ProzessLaeuft(exePfad))
			{
				_ = System.Diagnostics.Process.Start(exePfad);
			}
		}

		private bool ProzessLaeuft(string exePfad)
		{
			// The lookup by name needs the file name without extension. The candidates are then
			// compared by full path, ignoring case.
			System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePfad));
			bool ergebnis = false;
			foreach (System.Diagnostics.Process p in processes)
			{
				// Reading MainModule can throw for processes this one may not inspect. Those
				// processes are skipped and count as not matching.
				try
				{
					if (p.MainModule.FileName.ToUpper() == exePfad.ToUpper())
					{
						ergebnis = true;
						break;
					}
				}
				catch { }
			}
			return ergebnis;
		}

		private void BeendeProzess(string exePfad)
		{
			System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePfad));
			foreach (System.Diagnostics.Process p in processes)
			{
				try
				{
					if (p.MainModule.FileName.ToUpper() == exePfad.ToUpper())
					{
						// Only the first process with a matching path is killed.
						p.Kill();
						break;
					}
				}
				catch { }
			}
		}

		private void TesteSystemAufUpdatesVomServer()
		{
			// Non-admins never see the update button. The first check runs only after the one-hour
			// interval.
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}
			if (Update.UpdateAufDownloadServerVorhanden())
			{
				button_Update.Visibility = Visibility.Visible;
			}
			else
			{
				button_Update.Visibility = Visibility.Collapsed;
			}
		}

		private void DispatcherCheckModule_Tick(object? sender, EventArgs e)
		{
			FuelleStartMenue();
		}

		private void DispatcherLoescheTempDaten_Tick(object? sender, EventArgs e)
		{
			TempDaten.RaeumeAuf();
		}

		private void DispatcherCheckNachrichten_Tick(object? sender, EventArgs e)
		{

			using NpgsqlConnection conn = new(DB.ConnectionString);
			conn.Open();

			// Seeing the dialog open arms the toast for the next new message. See
			// ZeigeNachrichtenAlert.
			if (nachrichtenVerwaltenDlg != null && nachrichtenVerwaltenDlg.IsVisible && nachrichtenVerwaltenDlg.WindowState != WindowState.Minimized)
			{
				ZeigeNachrichtenAlert = true;
			}

			int maxId = 0;
			int anzUngelesenerNachrichten = 0;
			// max(id_nachricht) is NULL when there is no unread message, hence the DBNull check
			// below, which leaves maxId at 0.
			using (NpgsqlCommand cmd1 = new("select count(*) as anz, max(id_nachricht) as max_id from y42.nachrichten_empfaenger_r where ist_gelesen = 0 AND id_empfaenger = @idb AND ist_geloescht = 0", conn))
			{
				_ = cmd1.Parameters.AddWithValue("@idb", AktBenutzer.Id);
				using NpgsqlDataReader dr = cmd1.ExecuteReader();
				if (dr.Read())
				{
					anzUngelesenerNachrichten = Convert.ToInt32(dr["anz"]);
					if (dr["max_id"] != null &&
						!DBNull.Value.Equals(dr["max_id"]))
					{
						maxId = Convert.ToInt32(dr["max_id"]);
					}
				}
			}

			// Null until FuelleStartMenue has built the Messages button.
			if (label_Nachrichten != null)
			{
				if (anzUngelesenerNachrichten == 0)
				{
					label_Nachrichten.Content = "Nachrichten";
					label_Nachrichten.FontWeight = System.Windows.FontWeights.Normal;
				}
				else
				{
					label_Nachrichten.Content = "Nachrichten (" + anzUngelesenerNachrichten.ToString() + " ungel.)"; ;
					label_Nachrichten.FontWeight = System.Windows.FontWeights.Medium;
				}
			}

			// Only a higher id counts as new. With 57 stored and an unread maximum of 57, the tick
			// stops here; a new message 60 stores 60 and may show the toast. Once messages are
			// read the maximum drops, but the stored id does not.
			if (maxId <= IdLetzteBearbeiteteNachricht)
			{
				return;
			}

			IdLetzteBearbeiteteNachricht = maxId;
			// With the dialog in view no toast is shown, and the flag stays set.
			if (nachrichtenVerwaltenDlg != null && nachrichtenVerwaltenDlg.IsVisible && nachrichtenVerwaltenDlg.WindowState != WindowState.Minimized)
			{
				return;
			}

			if (ZeigeNachrichtenAlert)
			{
				ZeigeNachrichtenAlert = false;
				// The toast stays 30 seconds, and clicking it opens the messages dialog.
				_ = notificationManager.Show(new NotificationContent
				{
					Title = "zaltetix Kontrollzentrum",
					Message = "Sie haben neue Nachrichten.\nKlicken Sie hier, um sie zu lesen.",
					Type = NotificationType.Information
				}, "", TimeSpan.FromSeconds(30), () => ZeigeNachrichten(null, null));
			}
		}

		/// <summary>
		/// A left click and the "Öffnen" entry both show the window. WinForms MenuItem renders the
		/// "-" entries as separators.
		/// </summary>
		private void ErstelleNotifyIcon()
		{
			notifyIcon = new System.Windows.Forms.NotifyIcon
			{
				Icon = Properties.Resources.kontrollzentrum
			};
			notifyIcon.Click += ZeigeMainForm;

			contextMenu = new System.Windows.Forms.ContextMenu();
			contextMenu.MenuItems.Clear();
			notifyIcon.ContextMenu = contextMenu;

			System.Windows.Forms.MenuItem menuItemZeigeMainForm = new("&Öffnen");
			menuItemZeigeMainForm.Click += ZeigeMainForm;
			_ = contextMenu.MenuItems.Add(menuItemZeigeMainForm);

			System.Windows.Forms.MenuItem menuItemSeparator0 = new("-");
			_ = contextMenu.MenuItems.Add(menuItemSeparator0);

			System.Windows.Forms.MenuItem menuItemInfo = new("&Info");
			menuItemInfo.Click += ZeigeInfo;
			_ = contextMenu.MenuItems.Add(menuItemInfo);

			System.Windows.Forms.MenuItem menuItemSeparator1 = new("-");
			_ = contextMenu.MenuItems.Add(menuItemSeparator1);

			System.Windows.Forms.MenuItem menuItemBeendeSystem = new("&Beenden");
			menuItemBeendeSystem.Click += BeendeSystem_Click;
			_ = contextMenu.MenuItems.Add(menuItemBeendeSystem);

			notifyIcon.Text = "zaltetix Kontrollzentrum";
			notifyIcon.Visible = true;
		}

		/// <summary>
		/// The fixed 257 px grid puts a 35 px icon column beside a star-sized label column. bTag is
		/// kept in Tag for StarteModul to read.
		/// </summary>
		private void AddButton(StackPanel panel, string iconUri, string labelTxt, RoutedEventHandler onCLick, string sysKennung = "", BTag bTag = null)
		{
			Button newButton = new()
			{
				Margin = new Thickness(3, 3, 3, 3),
				Background = System.Windows.Media.Brushes.Transparent,
				BorderBrush = SystemColors.ControlLightBrush
			};
			newButton.Click += onCLick;
			newButton.Tag = bTag;


			Grid grid = new()
			{
				Width = 257
			};
			ColumnDefinition gridCol1 = new()
			{
				Width = new GridLength(35, GridUnitType.Pixel)
			};
			ColumnDefinition gridCol2 = new()
			{
				Width = new GridLength(1, GridUnitType.Star)
			};

			Image icon = new()
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(10, 6, 9, 10),
				Source = new BitmapImage(new Uri("Resources/" + iconUri, UriKind.RelativeOrAbsolute)),
				Width = 16
			};

			Label lbl_Tab = new()
			{
				Content = labelTxt,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(10, 0, 8, 0),
				FontWeight = System.Windows.FontWeights.Normal
			};
			if (sysKennung == "nachrichten")
			{
				label_Nachrichten = lbl_Tab;
			}

			newButton.Content = grid;
			grid.ColumnDefinitions.Add(gridCol1);
			grid.ColumnDefinitions.Add(gridCol2);
			_ = grid.Children.Add(icon);
			Grid.SetRow(icon, 0);
			Grid.SetColumn(icon, 0);

			_ = grid.Children.Add(lbl_Tab);
			Grid.SetRow(lbl_Tab, 0);
			Grid.SetColumn(lbl_Tab, 1);

			_ = panel.Children.Add(newButton);
		}

		private void ZeigeMainForm(object? Sender, EventArgs e)
		{
			// Show can throw once the window is closing; the failure is ignored.
			try { this.Show(); this.Activate(); }
			catch { }
		}

		private void ZeigeBenutzer(object? Sender, EventArgs e)
		{
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}

			if (benutzerVerwaltenDlg == null || !benutzerVerwaltenDlg.IsVisible)
			{
				benutzerVerwaltenDlg = new BenutzerVerwalten();
			}

			if (benutzerVerwaltenDlg.WindowState == WindowState.Minimized)
			{
				benutzerVerwaltenDlg.WindowState = WindowState.Normal;
			}

			benutzerVerwaltenDlg.Show();
			benutzerVerwaltenDlg.Focus();
		}

		private void ZeigeComputer(object? Sender, EventArgs e)
		{
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}

			if (computerVerwaltenDlg == null || !computerVerwaltenDlg.IsVisible)
			{
				computerVerwaltenDlg = new ComputerVerwalten();
			}

			if (computerVerwaltenDlg.WindowState == WindowState.Minimized)
			{
				computerVerwaltenDlg.WindowState = WindowState.Normal;
			}

			computerVerwaltenDlg.Show();
			computerVerwaltenDlg.Focus();
		}

		private void ZeigeModule(object? Sender, EventArgs e)
		{
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}

			if (moduleVerwaltenDlg == null || !moduleVerwaltenDlg.IsVisible)
			{
				moduleVerwaltenDlg = new ModuleVerwalten();
			}

			if (moduleVerwaltenDlg.WindowState == WindowState.Minimized)
			{
				moduleVerwaltenDlg.WindowState = WindowState.Normal;
			}

			moduleVerwaltenDlg.Show();
			moduleVerwaltenDlg.Focus();
		}

		private void ZeigeGruppen(object? Sender, EventArgs e)
		{
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}

			if (gruppenVerwaltenDlg == null || !gruppenVerwaltenDlg.IsVisible)
			{
				gruppenVerwaltenDlg = new GruppenVerwalten();
			}

			if (gruppenVerwaltenDlg.WindowState == WindowState.Minimized)
			{
				gruppenVerwaltenDlg.WindowState = WindowState.Normal;
			}

			gruppenVerwaltenDlg.Show();
			gruppenVerwaltenDlg.Focus();
		}

		private void ZeigeNachrichten(object? Sender, EventArgs e)
		{
			// Unlike the admin dialogs there is no admin check here. The toast also calls this
			// method with null arguments.
			if (nachrichtenVerwaltenDlg == null || !nachrichtenVerwaltenDlg.IsVisible)
			{
				nachrichtenVerwaltenDlg = new NachrichtenVerwalten();
			}

			if (nachrichtenVerwaltenDlg.WindowState == WindowState.Minimized)
			{
				nachrichtenVerwaltenDlg.WindowState = WindowState.Normal;
			}

			nachrichtenVerwaltenDlg.Show();
			nachrichtenVerwaltenDlg.Focus();
		}

		private void ZeigeLizenzen(object? Sender, EventArgs e)
		{
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}

			if (lizenzenVerwaltenDlg == null || !lizenzenVerwaltenDlg.IsVisible)
			{
				lizenzenVerwaltenDlg = new LizenzenVerwalten();
			}

			if (lizenzenVerwaltenDlg.WindowState == WindowState.Minimized)
			{
				lizenzenVerwaltenDlg.WindowState = WindowState.Normal;
			}

			lizenzenVerwaltenDlg.Show();
			lizenzenVerwaltenDlg.Focus();
		}

		private void Button_Info_Click(object sender, RoutedEventArgs e)
		{
			ZeigeInfo(null, null);
		}

		private void ZeigeInfo(object? Sender, EventArgs e)
		{
			if (infoDlg == null || !infoDlg.IsVisible)
			{
				infoDlg = new Info();
			}

			if (infoDlg.WindowState == WindowState.Minimized)
			{
				infoDlg.WindowState = WindowState.Normal;
			}

			infoDlg.Show();
			infoDlg.Focus();
		}

		private void BeendeSystemMitNachfrage()
		{
			if (MessageBox.Show("Soll das KOMPLETTE zaltetix-System auf diesem Computer wirklich beendet werden?",
							"System beenden",
							MessageBoxButton.YesNo,
							MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				// Close runs OnClosing, which ends the whole process.
				this.Close();
			}
		}

		private void StarteModul(object? Sender, EventArgs e)
		{
			if (Sender is Button button)
			{
				if (button.Tag is BTag bTag)
				{
					// A connector is not launched here. A Modul.StarteAktion entry with its exe
					// path and "setup" is written for this user and computer instead, while other
					// modules start directly.
					if (bTag.Connector)
					{
						TempDaten.SchreibeDaten("Modul.StarteAktion",
													  AktBenutzer.Id,
													  AktComputer.Id,
													  Path.Combine(bTag.Pfad, bTag.Exe),
													  "setup",
													  1);
					}
					else
					{
						_ = System.Diagnostics.Process.Start(Path.Combine(bTag.Pfad, bTag.Exe));
					}
				}
			}
		}
	private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The window starts hidden and sits 8 px inside the bottom-right corner of the work
			// area. For example, a right edge of 1920 and a width of 300 give Left = 1612.
			this.Hide();
			Rect workArea = System.Windows.SystemParameters.WorkArea;
			this.Left = workArea.Right - this.Width - 8;
			this.Top = workArea.Bottom - this.Height - 8;
		}

		protected override void OnDeactivated(EventArgs e)
		{
			base.OnDeactivated(e);
			// Losing focus hides the window, so it behaves like a tray pop-up.
			this.Hide();
		}

		private void Button_Update_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show("Das GESAMTE zaltetix-System auf allen verbundenen Rechnern wird herunter gefahren und sämtliche anstehenden Updates werden installiert.\n\nfortfahren?",
						   "System aktualisieren",
						   MessageBoxButton.YesNo,
						   MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				// The program files are copied to a temp folder, and the two tools below are
				// started from that copy rather than from the base directory.
				string tempVz = Path.Combine(Path.GetTempPath(), "_y42_WartungsModul");
				Tools.RecursiveDeleteDir(tempVz);
				_ = Directory.CreateDirectory(tempVz);
				Tools.DirectoryCopy(AppDomain.CurrentDomain.BaseDirectory, tempVz, true);

				// Sperrung aktivieren
				string lockFile = Path.Combine(Datenverzeichnis.Pfad, "y42-wartung.lock");
				// The lock file holds the domain and user name and is written only if it is
				// absent. This maintenance lock is a different file from the y42.lock written by
				// Button_Wartung_Click.
				if (!File.Exists(lockFile))
				{
					File.WriteAllText(lockFile, System.Environment.UserDomainName + @"\" + System.Environment.UserName);
				}
				string tempDir = Tools.ErstelleTemporaeresDatenverzeichnis();
				// An empty result stops here, before the restart option is written and before any
				// tool is started.
				if (tempDir == "")
				{
					return;
				}

				// "2" is written here, while DispatcherCheckAktion_Tick reacts only to "1".
				Option.SchreibeOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "2");
				// The arguments use the same quoting as DispatcherCheckAktion_Tick, with the temp
				// data directory. The mode is restart-admin for Restart.exe and update-system for
				// WartungsModul.exe.
				_ = System.Diagnostics.Process.Start(Path.Combine(tempVz, "Restart.exe"), "y42 \"" + tempDir + "\\\" \"" + AppDomain.CurrentDomain.BaseDirectory + "\\\" restart-admin");
				_ = System.Diagnostics.Process.Start(Path.Combine(tempVz, "WartungsModul.exe"), "y42 \"" + tempDir + "\\\" \"" + AppDomain.CurrentDomain.BaseDirectory + "\\\" update-system");

				this.Close();
			}
		}

		private void Button_Fernwartung_Click(object sender, RoutedEventArgs e)
		{
			// Starts the remote-support program that sits next to this executable.
			_ = System.Diagnostics.Process.Start(AppDomain.CurrentDomain.BaseDirectory + "TeamViewer.exe");
		}

		private void Button_Close_Click(object sender, RoutedEventArgs e)
		{
			this.BeendeSystemMitNachfrage();
		}

		private void Button_Einstellungen_Click(object sender, RoutedEventArgs e)
		{
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}

			if (einstellungenDlg == null || !einstellungenDlg.IsVisible)
			{
				einstellungenDlg = new Einstellungen();
			}

			if (einstellungenDlg.WindowState == WindowState.Minimized)
			{
				einstellungenDlg.WindowState = WindowState.Normal;
			}

			einstellungenDlg.Show();
			einstellungenDlg.Focus();
		}

		private void Button_Wartung_Click(object sender, RoutedEventArgs e)
		{
			if (!AktBenutzer.IstAdmin)
			{
				return;
			}

			if (MessageBox.Show("Das Aktivieren des Wartungsmodus beendet das System auf allen angeschlossenen Computern.\n\nWartungsmodus aktivieren?",
						   "Wartungsmodus",
						   MessageBoxButton.OKCancel,
						   MessageBoxImage.Information) == MessageBoxResult.Cancel)
			{
				return;
			}

			string lockFile = Path.Combine(Datenverzeichnis.Pfad, "y42.lock");
			// If the lock file already exists, nothing happens and no message is shown.
			if (!File.Exists(lockFile))
			{
				File.WriteAllText(lockFile, System.Environment.UserDomainName + @"\" + System.Environment.UserName);
				Zaltetix.SystemBeenden(true);
				_ = MessageBox.Show("Der Wartungsmodus wurde erfolgreich aktiviert.\n\nIhr Kontrollzentrum wird nun ebenfalls geschlossen.\nUm den Wartungsmodus zu beenden, starten Sie bitte Ihr Kontrollzentrum erneut.",
							"Wartungsmodus aktivieren",
							MessageBoxButton.OK,
							MessageBoxImage.Information);
				this.Close();
			}
		}

		private void BeendeSystem_Click(object? Sender, EventArgs e)
		{
			this.BeendeSystemMitNachfrage();
		}

		private void DispatcherCheckAktion_Tick(object? sender, EventArgs e)
		{
			// Checked every second for this user and computer. Only the value "1" starts a
			// restart.
			if (Option.LeseOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "0") == "1")
			{
				// Uses the same temp copy folder as Button_Update_Click, deleting it and filling
				// it again each time.
				string tempVz = Path.Combine(Path.GetTempPath(), "_y42_WartungsModul");
				Tools.RecursiveDeleteDir(tempVz);
				_ = Directory.CreateDirectory(tempVz);
				Tools.DirectoryCopy(AppDomain.CurrentDomain.BaseDirectory, tempVz, true);

				// The data directory ends with a backslash; doubled before the closing quote it stays
				// one backslash in the argument.
				string vz = Datenverzeichnis.Pfad;
				_ = System.Diagnostics.Process.Start(Path.Combine(tempVz, "Restart.exe"), "y42 \"" + vz + "\\\" \"" + AppDomain.CurrentDomain.BaseDirectory + "\\\" restart");
				this.Close();
			}
		}

		private void DispatcherMonitoreModule_Tick(object? sender, EventArgs e)
		{
			// No monitoring while the system reports a shutdown.
			if (Zaltetix.TesteSystemAufShutdown())
			{
				return;
			}

			using (NpgsqlConnection conn = new(DB.ConnectionString))
			{
				conn.Open();

				// Selects the connectors stamped with this pid whose last ping is more than five
				// minutes old by the database clock. Fresh connectors that are not running are not
				// picked up here.
				using (NpgsqlCommand cmd = new("select * from y42.module where (id_computer = @idc) and (id_benutzer = @idb) and (pid_kontrollzentrum = @pid) and ((name_exe ilike '%connector%') or (UPPER(name_exe) = 'SYSTEMDIENSTE.EXE')) and ping <= (y42.utc_now() + interval '-5 minute')", conn))
				{
					_ = cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
					_ = cmd.Parameters.AddWithValue("@idb", AktBenutzer.Id);
					_ = cmd.Parameters.AddWithValue("@pid", pid);
					using (NpgsqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							string exePfad = Path.Combine(dr["pfad_exe"].ToString(), dr["name_exe"].ToString());
							// Each stale connector is killed and the user is told, even if its
							// process had already stopped.
							BeendeProzess(exePfad);
							Nachricht.SendeNachrichtAnBenutzer(null,
																	 "zaltetix Kontrollzentrum",
																	 AktBenutzer.Id,
																	 "Modul " + dr["name_modul"].ToString() + " wurde beendet",
																	 "Dieses Modul lief nicht mehr fehlerfrei. Deshalb wurde es beendet.\n\nSollte dieses Problem lediglich vereinzelt auftreten, so können Sie es ignorieren.\nSollte es regelmäßig und gehäuft auftreten, so informieren Sie bitte Ihren Systemandministrator.");
						}
					}

					using NpgsqlDataReader dr1 = cmd.ExecuteReader();
					while (dr1.Read())
					{
						string exePfad = Path.Combine(dr1["pfad_exe"].ToString(), dr1["name_exe"].ToString());
						if (!ProzessLaeuft(exePfad))
						{
							StarteProzessEinmalig(Path.Combine(dr1["pfad_exe"].ToString(), dr1["name_exe"].ToString()));

							Nachricht.SendeNachrichtAnBenutzer(null,
																	 "zaltetix Kontrollzentrum",
																	 AktBenutzer.Id,
																	 "Modul " + dr1["name_modul"].ToString() + " wurde neu gestartet",
																	 "Dieses Modul lief nicht mehr im Hintergrund. Deshalb wurde es neu gestartet.\n\nSollte dieses Problem lediglich vereinzelt auftreten, so können Sie es ignorieren.\nSollte es regelmäßig und gehäuft auftreten, so informieren Sie bitte Ihren Systemandministrator.");
						}
					}
				}
			}
		}

		private void InitialisiereShutdownBlocker(object sender, RoutedEventArgs e)
		{
			InteropHelper = new System.Windows.Interop.WindowInteropHelper(this);
			InteropHelper.EnsureHandle();

			// Only a system shutdown closes the window, which runs OnClosing. A logoff does not
			// trigger this handler.
			Microsoft.Win32.SystemEvents.SessionEnding +=
					(s1, e1) =>
					{
						if (e1.Reason == Microsoft.Win32.SessionEndReasons.SystemShutdown)
						{
							this.Close();
						}
					};

			// On failure the last Win32 error is turned into an exception message for display. The
			// window keeps running without a block reason.
			if (!ShutdownBlockReasonCreate(InteropHelper.Handle, "zaltetix Kontrollzentrum\nBitte warten, sämtliche laufende Module werden beendet..."))
			{
				MessageBox.Show("Fehler beim Initialisieren des Shutdown-Blockers:\n\n " + Marshal.GetExceptionForHR(Marshal.GetLastWin32Error()).Message);
			}
		}
	}
}
