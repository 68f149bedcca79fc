/*
 * Starts the idealo connector module from a hidden main window. The constructor connects to the
 * zaltetix system, sets logging from a per-install registry value, allows one running instance,
 * handles updates and licensing, migrates legacy options, and requires first-time configuration
 * before order import starts. A one-second dispatcher timer then polls for an external "setup"
 * request, which opens the settings dialog, and for system shutdown, which ends the module only
 * while the order-import lock is free. The settings dialog is kept in a field and reused while it
 * stays visible.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using Npgsql;
using brideTor;
using IdealoConnector.ISettings;

namespace IdealoConnector
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Captured in UTC once, when the window is constructed, and passed to each new settings
        /// dialog.
        /// </summary>
        public DateTime StartZeit { get; } = DateTime.UtcNow;
        /// <summary>
        /// Kept in a field so the named mutex stays referenced for the window's lifetime instead of
        /// only during the constructor.
        /// </summary>
        private readonly System.Threading.Mutex mutex;
        /// <summary>
        /// Reused across openings and replaced when it is null or no longer visible.
        /// </summary>
        private HauptDialog.Dialog einstellungenDlg;
        public MainWindow()
        {
            Hide();
            SimpleLog.Info("Initialisiere Hauptfenster");
            InitializeComponent();
            SimpleLog.Info("Verbinde mit zaltetix-System");
            if (!Zaltetix.VerbindeMitSystem())
            {
                ITools.ModulHandling.BeendeModul();
            }

            // The registry subkey is the MD5 of the base directory, so each install folder keeps
            // its own debug level.
            var basedir = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
            var debugLevel = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\" + basedir, "DebugLevel", null);
            // On first run the value is missing, so the default "Exception" is written and also
            // used right away.
            if (debugLevel == null)
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\" + basedir, "DebugLevel", "Exception");
                    debugLevel = "Exception";
            }

            // The log path combines the data directory, "Log", the machine name and
            // "idealoConnector", with a Unix-millisecond postfix so that consecutive starts
            // differ.
            SimpleLog.SetLogFile(System.IO.Path.Combine(Datenverzeichnis.Pfad, "Log", System.Environment.MachineName, "idealoConnector"), postfix: "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            // ToLower makes the match case-insensitive, and any unrecognised value, such as
            // "debug", gets the Exception level, the same as the default.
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
            ((App)Application.Current).DispatcherUnhandledException += ((App)Application.Current).OnDispatcherUnhandledException;


            if (Zaltetix.HandleSetup())
            {
                ITools.ModulHandling.BeendeModul();
            }

            

            // The mutex name is the MD5 of the entry assembly's local path, so copies in different
            // folders do not block each other.
            var md5 = Tools.CreateMD5(new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath.ToString());
            mutex= new System.Threading.Mutex(true, md5);
            // With a zero timeout the wait returns at once. If this thread already owns the mutex
            // from creation, the wait succeeds recursively. If another running instance holds it,
            // the wait fails and the module ends.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // This only undoes the second count taken by the wait, so ownership from the
                // constructor call remains.
                mutex.ReleaseMutex();

            }
            else
            {
                ITools.ModulHandling.BeendeModul();
            }

            SimpleLog.Info("Überprüfe auf Updates");
            
            // Answering No ends the module; otherwise the computer update is started and the
            // module ends afterwards.
            if (Update.ModulBenoetigtUpdate())
            {
                if (MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?", "System veraltet", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        ITools.ModulHandling.BeendeModul();
                    }

                    Update.StarteComputerUpdate();
                    ITools.ModulHandling.BeendeModul();
            }


            Lizenz.TesteLizenz(Settings.ModulName, "AYICX");

            HandleAlteOptionen();

            InitialisiereApp();

            if (!Zaltetix.IstConnectorUser())
            {
                ITools.ModulHandling.BeendeModul();
            }

            ITools.ModulHandling.InitialisiereModul();

            Settings.idealo_sandbox = false;



            // The timer ticks on the UI thread every second, so the handler can open dialogs
            // directly.
            var check_aktion = new System.Windows.Threading.DispatcherTimer();
            check_aktion.Tick += DispatcherCheckAktion_Tick;
            check_aktion.Interval = new TimeSpan(0, 0, 1);
            check_aktion.Start();

            // In read-only license mode no order-import worker is created.
            if (!Lizenz.ReadOnlyModus)
            {
                new Worker.ImportiereBestellungen();

            }

        }

        private void OeffneEinstellungsfenster(Object Sender, EventArgs e)
        {
            OeffneEinstellungen();

        }

        private void OeffneEinstellungen(bool fuerSettings = false)
        {


            // A closed WPF window cannot be shown again and reports IsVisible as false, so a
            // hidden or closed dialog is replaced with a fresh one.
            if (einstellungenDlg == null || !einstellungenDlg.IsVisible)
            {
                einstellungenDlg = new HauptDialog.Dialog(StartZeit);
            }

            if (einstellungenDlg.WindowState == WindowState.Minimized)
            {
                einstellungenDlg.WindowState = WindowState.Normal;
            }


            // Statistics are refreshed on every opening, including when an existing dialog is
            // reused.
            einstellungenDlg.UpdateStatistik(true);

            // For settings, the settings tab is preselected and the dialog is shown modally, which
            // blocks the caller until it closes. Otherwise the dialog opens modeless and the call
            // returns at once.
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



        private void InitialisiereApp()
        {

            // Each pass shows the welcome dialog, ends the module for non-admins, then opens
            // settings modally. Closing the settings without finishing the configuration starts
            // another pass.
            while (!Settings.IstInitialisiert)
            {


                var willkommenDlg = new MsgDialoge.Willkommen();
                willkommenDlg.ShowDialog();

                if (!AktBenutzer.IstAdmin)
                {
                    MessageBox.Show("Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\nBitte setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.", "Administrator benötigt.", MessageBoxButton.OK, MessageBoxImage.Error);
                    ITools.ModulHandling.BeendeModul();
                }

                OeffneEinstellungen(true);
            }

        }

        private void DispatcherCheckAktion_Tick(Object sender, EventArgs e)
        {
            // The request is read per user, computer and entry-assembly path, and the value
            // "setup" asks this instance to open its settings.
            if (TempDaten.LeseDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "") == "setup")
            {

                // Writing an empty value consumes the request, so the next tick does not reopen
                // the dialog.
                TempDaten.SchreibeDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "", 1);

                OeffneEinstellungen();
            }

            if (Zaltetix.TesteSystemAufShutdown())
            {
                // TryEnter does not wait. While an import holds the lock, shutdown is put off to a
                // later tick. The finally block releases the lock even if BeendeModul throws.
                if (System.Threading.Monitor.TryEnter(ITools.Semaphore.WorkerImportiereBestellungen))
                {
                    try
                    {
                        ITools.ModulHandling.BeendeModul();
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(ITools.Semaphore.WorkerImportiereBestellungen);
                    }
                }
            }

        }



        private void HandleAlteOptionen()
        {
            // Migration runs only when the legacy "IdealoConnector.Init" option exists.
            if (Option.LeseOption("IdealoConnector.Init") == null)
            {
                return;
            }

            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                // Only global options (user 0, computer 0) whose key starts with
                // "idealoConnector." in any letter case are moved.
                using (var cmd =
                    new NpgsqlCommand(
                        "select schluessel, parameter, wert from y42.optionen where schluessel ILIKE 'idealoConnector.%' and id_benutzer = 0 and id_computer = 0", conn))
                using (var dr = cmd.ExecuteReader()) {
                    while (dr.Read()) {
                        var schluessel = dr["schluessel"].ToString();
                        // The prefix casing is normalised first, then the module code is inserted.
                        // With Kennung 7, "IdealoConnector.Init" becomes "idealoConnector.Init"
                        // and then "idealoConnector.7.Init". The old key is deleted after the new
                        // one is written.
                        var neuerSchluessel = schluessel.Replace("IdealoConnector.", "idealoConnector.");
                        Option.SchreibeOption(
                            neuerSchluessel.Replace("idealoConnector.",
                                "idealoConnector." + AktModul.Kennung + "."),
                            dr["parameter"].ToString(),
                            dr["wert"].ToString());

                        Option.LoescheOption(schluessel, dr["parameter"].ToString());
                    }
                }

                // ILIKE without wildcards matches only the bare "idealoConnector" in any case, so
                // rows that already carry a suffix such as "idealoConnector.7" stay unchanged.
                // Convert.ToInt32 requires Kennung to convert to an integer.
                var sql_import_preisliste = "update std.preislisten set import_kennung = 'idealoConnector." +
                                            Convert.ToInt32(AktModul.Kennung) +
                                            "' where import_kennung ILIKE 'idealoConnector'";
                using (var cmd_import_preisliste = new NpgsqlCommand(sql_import_preisliste, conn))
                {
                    cmd_import_preisliste.ExecuteNonQuery();
                }

                // The same relabelling applies to imported orders, then marketplaces and
                // warehouses below.
                var sql_import_bestellung = "update std.bestellungen set import_kennung = 'idealoConnector." +
                                            Convert.ToInt32(AktModul.Kennung) +
                                            "' where import_kennung ILIKE 'idealoConnector'";
                using (var cmd_import_bestellungen = new NpgsqlCommand(sql_import_bestellung, conn))
                {
                    cmd_import_bestellungen.ExecuteNonQuery();
                }

                var sql_import_marktplatz = "update std.marktplaetze set import_kennung = 'idealoConnector." + Convert.ToInt32(AktModul.Kennung) + "' where import_kennung ILIKE 'idealoConnector'";
                using (var cmd_import_marktplatz = new NpgsqlCommand(sql_import_marktplatz, conn))
                {
                    cmd_import_marktplatz.ExecuteNonQuery();
                }

                var sql_import_lager = "update std.lager  set import_kennung = 'idealoConnector." + Convert.ToInt32(AktModul.Kennung) + "' where import_kennung ILIKE 'idealoConnector'";
                using (var cmd_import_lager = new NpgsqlCommand(sql_import_lager, conn))
                {
                    cmd_import_lager.ExecuteNonQuery();
                }
            }
        }
    }
}
