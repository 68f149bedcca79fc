using System;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using Npgsql;
using brideTor;

namespace SystemDienste.Worker
{
    /// <summary>
    /// A 5-second timer starts the background worker whenever it is idle. The actual work happens
    /// at most once every 15 minutes, gated by a stored last-run time.
    /// </summary>
    class BestellungenMarkierenDienst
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

        private string LogMsg { get; set; } = "";
        
        #endregion

        /// <summary>
        /// ObjektInitialisierung
        /// </summary>
        public BestellungenMarkierenDienst()
        {
            // DienstBenoetigt always returns true, so StarteDienste runs immediately. The
            // 10-minute test timer is reached only if that method changes.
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
            // The timer re-checks every 10 minutes whether the service should start.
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
                // The timer is stopped right after starting the service, so StarteDienste and its
                // handler subscriptions run only once.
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
            // A 5-second tick only starts the worker. The 15-minute gate inside Worker_DoWork
            // decides whether anything is done.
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
            // RunWorkerAsync throws while the worker is still running, so ticks that arrive during
            // a run are skipped.
            if(!Worker.IsBusy)
                Worker.RunWorkerAsync();
        }
                
        /// <summary>
        /// Dienst, der die Arbeit verrichtet
        /// </summary>
        /// <param name="sender">auslösendes Element</param>
        /// <param name="e">Standardeventparameter</param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // If another holder has the lock, this run is skipped silently and retried on a later
            // tick.
            if (Monitor.TryEnter(SDTools.Semaphore.WorkerBearbeitet))
                try
                {
                    #region testen ob Prozess läuft
                    // Testet, ob genug Zeit vergangen ist und startet nur in dem Fall den Dienst
                    try
                    {
                        // The default lies far in the past, so the first run proceeds. Parsing
                        // uses the current culture; an unparseable value returns every time and
                        // the work never runs. The new time is stored before the work starts, so a
                        // failing run still waits 900 s (15 min).
                        DateTime letzterLauf = DateTime.Parse(Option.LeseOption("Systemdienste.BestellungMarkieren.LetzterLauf", "31-12-1970 00:00:00"));
                        if (letzterLauf.AddSeconds(900) > DateTime.UtcNow)
                        {
                            return; // Nicht ausführen.. letzer lauf ist 15 Minuten her
                        }
                        else
                            Option.SchreibeOption("Systemdienste.BestellungMarkieren.LetzterLauf", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        return; //  zeitangabe wrong same werde nicht ausgeführt
                    }
                    #endregion

                    try
                    {

                        #region Bestellungen automatisch als bearbeitet markieren
                        // With the default "0", no order is touched. The minute default of
                        // 999999999 only matters when automatic mode is on.
                        string automatik = Option.LeseOption("StammdatenVerwaltung.BestellungenBearbeiten", "auto", "0");
                        string minuten = Option.LeseOption("StammdatenVerwaltung.BestellungenBearbeiten", "minuten", "999999999");
                        int minFrom;
                        try
                        {
                            // A non-numeric value, or one above int.MaxValue, ends the run without
                            // any message.
                            minFrom = Convert.ToInt32(minuten);
                        }
                        catch
                        {
                            return;
                        }
                        if (automatik == "1")
                        {
                            using (NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString))
                            {
                                connection.Open();
                                // With minutes = 60, positions of orders created more than 60
                                // minutes before y42.utc_now() are set to 1. Only rows still at 0
                                // are changed, so repeated runs leave already processed rows
                                // alone.
                                using (NpgsqlCommand command = new NpgsqlCommand("update std.bestellpositionen set in_wws_verarbeitet = 1 where in_wws_verarbeitet = 0 AND id_bestellung in (select id from std.bestellungen where erstellt_am < (y42.utc_now() - @minuten * interval '1 minute'))", connection))
                                {
                                    command.Parameters.AddWithValue("@minuten", minFrom);
                                    _ = command.ExecuteNonQuery();
                                }
                            }

                        }
                        #endregion
                        // Cleared after success, so no message goes out for this run.
                        LogMsg = "";
                    }
                    catch (Exception ex)
                    {
                        Log("Problem beim Setzen der Bestellungen auf 'bearbeitet'  aufgetreten\n" + ex.Message);
                    }
                    finally
                    {
                        // Runs both after success and after a caught exception; only non-empty
                        // text is sent.
                        SendeLogWennNotwendig();
                    }
                }
                finally
                {
                    Monitor.Exit(SDTools.Semaphore.WorkerBearbeitet);
                }
        }

        
        /// <summary>
        /// fügt dem LogFile neue Einträge hinzu.
        /// </summary>
        /// <param name="text"></param>
        private void Log(string text) { LogMsg += text + "\n\n"; }


        /// <summary>
        /// prüft ob eine Nachricht mit Fehlermeldung versendet werden soll und übernimmt versand wenn notwendig 8incl. flush des logfiles)
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem beim Berechnen der Bestände der Automatik-Lager aufgetreten", "Beim Versuch, die Artikelbestände der Automatik-Lager neu zu berechnen, sind folgende Probleme aufgetreten:\n\n" + LogMsg, true);

                // Cleared after sending, so the same problems are not reported again.
                lock (LogMsg) { LogMsg = ""; }
            }
        }

        
    }
}
