using System;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using Npgsql;
using brideTor;

namespace SystemDienste.Worker
{
    /// <summary>
    /// Same scheduling as the order worker: a 5-second tick, with a run at most every 2 hours gated
    /// by its own stored last-run time and its own lock.
    /// </summary>
    class DBBereinigenDienst
    {
        #region Variablen

        /// <summary>
        /// Timer der zum starten des DiensteManagers benötigt wird
        /// </summary>
        private DispatcherTimer DispatcherTimerTest { get; set; }

        /// <summary>
        /// Timer der Ausgewählte Aufgaben anhand des DispatcherTimers anstöst
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();

        /// <summary>
        /// BackgroundWorker, der die Dienste ausführt
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        /// <summary>
        /// Datenbankverbindung mit Admin-Rechten
        /// </summary>
        private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionStringAdmin);

        /// <summary>
        /// Weitere Datenbankverbindung mit Admin-Rechten
        /// </summary>
        private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionStringAdmin);

        private string LogMsg { get; set; } = "";

        #endregion

        /// <summary>
        /// ObjektInitialisierung
        /// </summary>
        public DBBereinigenDienst()
        {
            // DienstBenoetigt always returns true, so the service starts directly in the
            // constructor.
            if (DienstBenoetigt())
                StarteDienste();
            else
                TesteObDienstBenoetigtWird();
        }

        /// <summary>
        /// Testmethode ob Dienst gestartet werden soll
        /// </summary>
        /// <returns></returns>
        private bool DienstBenoetigt() { return true; }

        /// <summary>
        /// startet DispatcherTimer zum testen der Dienste
        /// </summary>
        private void TesteObDienstBenoetigtWird()
        {
            DispatcherTimerTest = new DispatcherTimer();
            DispatcherTimerTest.Tick += DispatcherTimerTest_Tick;
            DispatcherTimerTest.Interval = new TimeSpan(0, 10, 0);
            DispatcherTimerTest.Start();
        }

        /// <summary>
        /// Event wird gefeurt wenn DispatcherTimer tick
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
        private void DispatcherTimerTest_Tick(object sender, EventArgs e)
        {
            if (DienstBenoetigt())
            {
                StarteDienste();
                // The timer is stopped after starting, so the handlers are attached only once.
                DispatcherTimerTest.Stop();
                DispatcherTimerTest = null;
            }
        }

        /// <summary>
        /// initialisiert die Prozesse die im BackgroundWorker angestosen werden sollen
        /// </summary>
        private void StarteDienste()
        {
            timerWorker.Tick += DispatcherTimerDienst_Tick;
            // The tick only starts the worker; the 7200-second gate limits the real work.
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();

            Worker.DoWork += Worker_DoWork;
        }

        /// <summary>
        /// Event wird gefeurt wenn DispatcherTimer tick
        /// </summary>
        /// <param name="sender">auslösendes Element</param>
        /// <param name="e">Standardeventparameter</param>
        private void DispatcherTimerDienst_Tick(object sender, EventArgs e)
        {
            // Skipping ticks while busy avoids the exception RunWorkerAsync throws during a
            // running job.
            if (!Worker.IsBusy)
                Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Dienst, der die Arbeit verrichtet
        /// </summary>
        /// <param name="sender">auslösendes Element</param>
        /// <param name="e">Standardeventparameter</param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Another holder of this lock causes the run to be skipped rather than waited for.
            if (Monitor.TryEnter(SDTools.Semaphore.WorkerDB))
                try
                {
                    #region testen ob Prozess läuft
                    // Testet, ob genug Zeit vergangen ist und startet nur in dem Fall den Dienst
                    try
                    {
                        // A far-past default lets the first run proceed. An unparseable stored
                        // value makes every run return here. The time is written before the work,
                        // so the next run waits 7200 s (2 h) even if this one fails.
                        DateTime letzterLauf = DateTime.Parse(Option.LeseOption("Systemdienste.DBBereinigen.LetzterLauf", "31-12-1970 00:00:00"));
                        if (letzterLauf.AddSeconds(7200) > DateTime.UtcNow)
                            return; // Nicht ausführen.. letzer lauf ist weniger als 2 Stunden her
                       else
                            Option.SchreibeOption("Systemdienste.DBBereinigen.LetzterLauf", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        return; //  zeitangabe wrong same werde nicht ausgeführt
                    }
                    #endregion

                    try
                    {
                        // Both admin connections are kept as fields and opened fresh on each run.
                        // An exception from Open is not caught here, but the finally block still
                        // runs.
                        connectionMain.Open();
                        connectionTools.Open();
                        LogMsg = "";
                    }
                    finally
                    {
                        SendeLogWennNotwendig();
                        // Both connections are closed on every path, so the next run can open them
                        // again.
                        connectionMain.Close();
                        connectionTools.Close();
                    }
                }
                finally
                {
                    // Released last, after the connections are closed.
                    Monitor.Exit(SDTools.Semaphore.WorkerDB);
                }
        }


        /// <summary>
        /// prüft ob eine Nachricht mit Fehlermeldung versendet werden soll und übernimmt versand wenn notwendig 8incl. flush des logfiles)
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem beim Berechnen der Bestände der Automatik-Lager aufgetreten", "Beim Versuch, die Artikelbestände der Automatik-Lager neu zu berechnen, sind folgende Probleme aufgetreten:\n\n" + LogMsg, true);

                // Cleared after sending, so a report is not repeated on the next run.
                lock (LogMsg) { LogMsg = ""; }
            }
        }


    }
}
