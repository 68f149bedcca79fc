using System;
using System.IO;
using System.Threading;
using System.Windows;

using brideTor;

using SystemDienste.MsgDialoge;
using SystemDienste.SDTools;
using SystemDienste.Worker;

namespace SystemDienste
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gibt die Zeit des Systemdienstestarts zurück
        /// </summary>
        /// <value>reltive Startzeit</value>
        public DateTime StartZeit { get; } = DateTime.UtcNow;


        /// <summary>
        /// <see cref="Mutex"/>, die einen zweiten Systemdienst mit derselben Datenbank verhindert.
        /// </summary>
        private readonly Mutex mutex;

        /// <summary>
        /// Initialisiert den Systemdienst
        /// </summary>
        public MainWindow()
        {
            // The window is hidden before it is built, so the helper never appears on screen at
            // any point during startup.
            Hide();
            InitializeComponent();

            // If connecting fails, the module ends here, before logging or any database access
            // below runs.
            if (!Zaltetix.VerbindeMitSystem(false))
                ModulHandling.BeendeModul();

            #region Logging

            // The registry key is derived from a hash of the install folder, so two copies in
            // different folders keep separate debug levels.
            string hash = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
            string dbgLevel = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + hash, "DebugLevel", null);
            // On first start the value is missing. It is written as "Exception" so it exists in
            // the registry and can be edited later.
            if (dbgLevel == null)
            {
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + hash, "DebugLevel", "Exception");
                dbgLevel = "Exception";
            }
            // The file name gets a Unix-millisecond suffix, such as "_1700000000000", so every
            // start writes its own log file under Log\<machine name>\SystemDienste.
            SimpleLog.SetLogFile(Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName, "SystemDienste"), null, "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            // The comparison ignores case. Any unknown value, such as "debug", falls through to
            // the Exception level.
            switch (dbgLevel.ToLower())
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

            SimpleLog.Info("Loging aktiviert: level=" + dbgLevel);

            ((App)Application.Current).DispatcherUnhandledException += ((App)Application.Current).OnDispatcherUnhandledException;

            #endregion

            // Setup handling runs after logging is configured. When it returns true, the module
            // ends.
            if (Zaltetix.HandleSetup())
                ModulHandling.BeendeModul();

            // Initialisieren der Mutex anhand einer Registry Id
            mutex = new Mutex(true, "{50B210A0-FA10-45B4-ACBA-21CD545ECA4A}" + Tools.CreateMD5(DB.ConnectionStringOhneAuth));
            // A zero timeout means this check never waits. The mutex name joins a fixed GUID with
            // a hash of the connection string without credentials, so only instances pointing at
            // the same database share it.
            if (mutex.WaitOne(TimeSpan.Zero, true))
                // Freigeben der Mutex für das System
                mutex.ReleaseMutex();
            else
                // mutex konnte nicht aktiviert werden, wird schon von einer anderen Instanz verwendet
                ModulHandling.BeendeModul();

            // The update check comes before the user check and before the module is initialised.
            SimpleLog.Info("Überprüfe auf Updates");
            // Führt ein Update durch, wenn eine neue Version zur Verfügung steht
            if (Update.ModulBenoetigtUpdate())
            {
                // Answering No ends the module. After Yes, the running instance always ends once
                // the update has been started.
                if (MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?", "System veraltet", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                    ModulHandling.BeendeModul();

                Update.StarteComputerUpdate();
                ModulHandling.BeendeModul();
            }

            // This runs only here at startup, because its dialog blocks until it is closed.
            TesteZweitenDienst();

            // Test, ob Benutzer zum Programm-Start korrekt ist. Ist es nicht gestattet, beendet sich das Programm von alleine
            if (!Zaltetix.IstConnectorUser(false))
            {
                // For any user other than the configured connector user, the module ends after
                // this message.
                MessageBox.Show("Bei dem aktuellen Benutzer handelt es sich NICHT um den vom System konfigurierten Connector-Benutzer\n\nAus diesem Grund wird der Systemdienst beendet.", "Falscher Benutzer", MessageBoxButton.OK, MessageBoxImage.Hand);
                ModulHandling.BeendeModul();
            }

            // Benutzer ist korrekt, also wird das Modul initialisiert
            ModulHandling.InitialisiereModul();

            // Start des Timers, der auf "Dienst beenden" checkt
            System.Windows.Threading.DispatcherTimer DispatcherCheckAktion = new System.Windows.Threading.DispatcherTimer();
            // The timer polls every second on the UI thread for a shutdown request.
            DispatcherCheckAktion.Tick += DispatcherCheckAktion_Tick;
            DispatcherCheckAktion.Interval = new TimeSpan(0, 0, 1);
            DispatcherCheckAktion.Start();

            // The workers are created last, only after every startup check above has passed.
            new Dienste();
        }

        /// <summary>
        /// Testet, ob ein zweiter Hostdienst lauft und bied eine Möglichkeit die Anwendung zu beenden
        /// <para>Dauerschleifen können den Rechner ggfs. zum einfrieren bringen, deswegen sollte diese Methode nur beim starten des Systemdienstes ausgeführt werden.</para>
        /// </summary>
        private void TesteZweitenDienst()
        {
            using Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(DB.ConnectionString);
            // This counts SystemDienste entries registered by other computers. A count of 0
            // returns without any dialog.
            connection.Open();
            using Npgsql.NpgsqlCommand command = new Npgsql.NpgsqlCommand("select count(*) from y42.module where name_exe = 'SystemDienste.exe' and id_computer != @idc", connection);
            command.Parameters.AddWithValue("@idc", AktComputer.Id);
            if (Convert.ToInt32(command.ExecuteScalar()) < 1) return;

            // Zweiten SystemDienst gefunden, es folgt nun dialog und systemdienst beendet sich.. (alte Werte in tb-module von der zweiten Instance werden redundant gesetzt)
            ZweiterDienstGefunden msg = new ZweiterDienstGefunden();
            // The dialog is modal, so startup pauses here until the user closes it.
            _ = msg.ShowDialog();

            using Npgsql.NpgsqlCommand command2 = new Npgsql.NpgsqlCommand("delete from y42.module where name_exe = 'SystemDienste.exe' and id_computer != @idc", connection);
            command2.Parameters.AddWithValue("@idc", AktComputer.Id);
            _ = command2.ExecuteNonQuery();
        }

        /// <summary>
        /// Event wird gefeuert, wenn Timer im Ticker ist
        /// </summary>
        /// <remarks>
        /// Das Closing-Event des Main-Windows kann aufgrund von 
        /// 'System.Windows.Forms.MainWindow.Close()' System.InvalidOperationException:
        /// Cross-Thread-Vorgang nicht möglich: Auf das Steuerelement
        /// 'MainWindow' kann nicht von einem anderen Thread zugegriffen werden, 
        /// der nicht der Thread ist , der ihn erstellt hat.
        /// Im Dispatcher-Timer nicht unterbrochen werden
        /// </remarks>
        /// <param name="sender">auslösendes Element</param>
        /// <param name="e">Standardeventparameter</param>
        private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
        {
            // Prozess sollte beendet werden nur falls keine Prozesse laufen

            if (Zaltetix.TesteSystemAufShutdown() && Monitor.TryEnter(SDTools.Semaphore.WorkerArtikel))
                try
                {
                    // Shutdown requires both worker locks. TryEnter never blocks the UI thread: if
                    // a worker holds either lock, shutdown is retried on the next tick one second
                    // later.
                    if (Monitor.TryEnter(SDTools.Semaphore.WorkerBilder))
                        try
                        {
                            ModulHandling.BeendeModul();
                        }
                        finally
                        {
                            Monitor.Exit(SDTools.Semaphore.WorkerBilder);
                        }
                }
                finally
                {
                    // Released on every path, including when the inner lock was not obtained.
                    Monitor.Exit(SDTools.Semaphore.WorkerArtikel);
                }
        }
    }
}
