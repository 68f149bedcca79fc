namespace DorlaBex.Worker
{
    using Dapper;
    using Npgsql;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Windows.Threading;
    using brideTor;
    using brideTor.Models.Std;
    using BCSettings = DorlaBex.BCSettings.Settings;
    using CSScriptLibrary;
    using DorlaBexModels = DorlaBex.Models;
    using BCTools = DorlaBex.BCTools;
    using csscript;

    class ExportBestellungen
    {
        /// <summary>
        /// Damit können wir uns an einem Zeitpunkt aktivieren und Code ausführen lassen
        /// </summary>
        readonly DispatcherTimer timerWorker = new DispatcherTimer();
        /// <summary>
        /// Der BackgroundWorker für den Export
        /// </summary>
        BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Die Hauptverbindung
        /// </summary>
        readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Eine zweite - für die Tools und Hilfsfunktionen der y42-Library
        /// </summary>
        readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Falls wir einen Fehler haben, möchten wir ihn sammeln und per Nachricht mitteilen.
        /// Daher stellen wir uns die Property zur Verfügung
        /// </summary>
        string LogMsg { get; set; } = "";

        public ExportBestellungen()
        {
            Option.SchreibeOption(BCSettings.ModulKennungOptionen + ".BestellungenExport", "start", "0");
            //Damit wir aus dem Fenster (im STA-Thread) mit unserem Worker (im MTA-Thread)
            //kommunizieren können, müssen wir über einen DispatcherTimer gehen.
            //Wir starten also einen DisptacherTimer und eben auch den BackgroundWorker selbst.
            //Dann wenn dieser etwas nach oben zU melden hat, geht über den DispatcherTimer
            //und so lassen sich auch Aktionen mit Controls im MTA-Thread durchführen.
            timerWorker.Tick += DispatcherTimer_Tick;
            // The tick only restarts the worker every five seconds. How often an export actually
            // happens is decided by the throttle in Worker_DoWork.
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();
            Worker.DoWork += Worker_DoWork;
            Worker.RunWorkerAsync();
        }
        /// <summary>
        /// Ticker vom Timer des Hauptfensters.
        /// Hier muss geprüft werden: ist der BG-Worker fertig?
        /// Wenn dem so ist, dann ist es gar nicht übel den Worker neu zu triggern.
        /// </summary>
        /// <param name="sender">Wer sendet?</param>
        /// <param name="e">Welche Argumente?</param>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Without this check, RunWorkerAsync would throw InvalidOperationException while a run
            // is still in progress.
            if (!Worker.IsBusy)
            {
                Worker.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Work: Hier laueft der BackgroundWorker im Thread
        /// </summary>
        /// <param name="sender">Der Aufrufer</param>
        /// <param name="e">Die Argumente</param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // TryEnter does not block. If another holder owns the lock, this pass does nothing and
            // a later tick tries again.
            if(Monitor.TryEnter(BCTools.Semaphore.WorkerExportBestellungen))
            {
                // Final wollen wir garantieren, dass der Lock aufgelöst wird.
                try
                {
                    /*
                     * ACHTUNG:
                     * 
                     * Wir müssen selbst überwachen, ob der Worker schon lief und dann sehen dass wir nix machen müssen.
                     */
                    try
                    {
                        // The default lies far in the past, so the first run always exports. If
                        // parsing or writing fails, the catch lets the export run without
                        // throttling.
                        DateTime zeitpunkt = DateTime.Parse(Option.LeseOption(BCSettings.ModulKennungOptionen + ".ExportBestellungen.LetzterExport", "31-12-1970 00:00:00"));
                        // This throttles the export to once per TimerExportBestellungen seconds.
                        // With a value of 300, a last export at 10:00:00 UTC means every tick
                        // before 10:05:00 returns at once. The stamp is written before the export,
                        // so a failed run also waits for the full interval.
                        if (zeitpunkt.AddSeconds(BCSettings.TimerExportBestellungen) > DateTime.UtcNow) return; // MACH NICHTS. einfach raus hier!!
                        Option.SchreibeOption(BCSettings.ModulKennungOptionen + ".ExportBestellungen.LetzterExport", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        // Fehler beim Lesen oder Schreiben der Option werden ignoriert.
                    }

                    LogMsg = "";
                    try
                    {
                        // Both connections are opened on every run and closed in the finally
                        // below, so they are never held open between runs.
                        connectionMain.Open();
                        connectionTools.Open();

                        // Vorbereiten des Skriptes
                        // Das Skript wird einmal kompiliert und die Instanz für jede Bestellung wiederverwendet.
                        // Im Skript-Text ist das "return bestellung;" schon drin.
                        CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;
                        #pragma warning disable CS8179
                        dynamic bescript;
                        try
                        {
                            // The user script is inserted as the body of BearbeiteBestellung and
                            // can replace or modify the order before it is saved. The class has to
                            // be public for the evaluator to reach it.
                            bescript = CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public DorlaBex.Models.ShopControl3Bestellung BearbeiteBestellung(int zaehler, DorlaBex.Models.ShopControl3Bestellung bestellung)
                {
" + BCSettings.ScriptBestellung + @"
                    return bestellung;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }");
                        }
                        catch(csscript.CompilerException)
                        {
                            // Das Skript ist fehlerhaft.
                            // Wurde bereits eine Nachricht versendet?
                            if (TempDaten.LeseDaten(BCSettings.ModulKennungOptionen + ".ExportiereBestellungen.Fehler", "script_fehlerhaft", "0") == "0")
                            {
                                // The flag in TempDaten suppresses repeated messages about a
                                // broken script while it is set, so the recipients are not
                                // notified on every five-second tick. The 60 passed when writing
                                // it presumably bounds that period.
                                Nachricht.SendeNachrichtAnGruppe(null, "Connector für GARROLIN ShopControl3", BCSettings.EmpfaengerBenachrichtigungen, "Problem beim Export der Bestellungen aufgetreten", "Das Bestellungen Skript ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des Connectors für GARROLIN ShopControl3 und bearbeiten Sie es dort.\n\n", true);
                                TempDaten.SchreibeDaten(BCSettings.ModulKennungOptionen + ".ExportiereBestellungen.Fehler", "script_fehlerhaft", "1", 60);
                            }
                            // Returning here still runs the finally blocks, so the connections are
                            // closed and the lock is released.
                            return;
                        }
                        #pragma warning restore CS8179

                        #pragma warning disable CS8179
                        // distinct yields each order once, even if several of its positions are
                        // still open. Only positions of this module count, as only those are
                        // exported and stamped below.
                        using (NpgsqlCommand cmdBestellungen = new NpgsqlCommand("select distinct b.id from std.bestellungen b, std.bestellpositionen bp where b.id = bp.id_bestellung and bp.in_wws_exportiert_am IS NULL and bp.artikel_import_kennung = @aik", connectionMain))
                        {
                            cmdBestellungen.Parameters.AddWithValue("@aik", BCSettings.ModulKennungOptionen);
                            NpgsqlDataReader leser = cmdBestellungen.ExecuteReader();
                            int zaehler = 0;
                            while (leser.Read())
                            {
                                // On shutdown the timer is stopped so no further run is started.
                                // The order being read is left unexported and will be picked up on
                                // the next start.
                                if (Zaltetix.TesteSystemAufShutdown())
                                {
                                    timerWorker.Stop();
                                    return;
                                }
                                // Each open order is loaded, adjusted by the script, written to
                                // XML and only then has its positions stamped. If an exception
                                // escapes before the stamp, the order stays open and is exported
                                // again on the next run, overwriting its file.
                                DorlaBexModels.ShopControl3Bestellung bestellung = connectionTools.Get<DorlaBexModels.ShopControl3Bestellung>(leser["id"]);

                                // Die Adressen bekommen.
                                if (bestellung.IdRechnungsadresse != null)
                                {
                                    bestellung.RechnungsAdresse = connectionTools.Get<Adresse>(bestellung.IdRechnungsadresse);
                                }
                                if (bestellung.IdLieferadresse != null)
                                {
                                    bestellung.LieferAdresse = connectionTools.Get<Adresse>(bestellung.IdLieferadresse);
                                }
                                // Die Bestellpositionen bekommen
                                bestellung.bestellPositionen = connectionTools.GetList<Bestellposition>("where id_bestellung = @idb and artikel_import_kennung = @aik", new { idb = bestellung.Id, aik = BCSettings.ModulKennungOptionen }).AsList();

                                zaehler++;

                                try
                                {
                                    // The script instance keeps its own LogMsg. It is handed the
                                    // current text and read back so script entries and our own
                                    // entries end up in one message.
                                    bescript.LogMsg = LogMsg;     // Damit wir aus dem Skript auch Logs bekommen, ist es notwendig, 
                                    bestellung = bescript.BearbeiteBestellung(zaehler, bestellung);  // den Log dem Skript zur Verfügung zu stellen und ihn zurückzuholen.
                                    LogMsg = bescript.LogMsg;
                                }
                                catch (Exception ex)
                                {
                                    // A runtime error in the script does not stop the export. The
                                    // order is saved unchanged by the script and its positions are
                                    // still marked as exported.
                                    Log("Das Eport Bestellungen Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des DorlaBexs und bearbeiten Sie es dort.");
                                }

                                Directory.CreateDirectory(@"c:\shoptmp\import\");
                                // The file name depends only on the order id, so a repeated export
                                // of the same order replaces the earlier file rather than adding a
                                // second one.
                                bestellung.Save(@"c:\shoptmp\import\/best-" + bestellung.Id.ToString() + ".xml");

                                foreach(Bestellposition bp in bestellung.bestellPositionen)
                                {
                                    // Only positions carrying this module's import code were
                                    // loaded, so positions of other modules in the same order stay
                                    // unstamped.
                                    bp.InWWSExportiertAm = DateTime.UtcNow;
                                    connectionTools.Update(bp);
                                }

                            }
                            leser.Close();
                        }
                        #pragma warning restore CS8179
                    }
                    finally
                    {
                        // Hier werden die Connection geschlossen und ausstehende Meldungen verschickt.
                        SendeLogWennNotwendig();
                        connectionMain.Close();
                        connectionTools.Close();
                    }
                }
                finally
                {
                    // Das garantiert uns, dass die Sperre aufgehoben wird.
                    Monitor.Exit(BCTools.Semaphore.WorkerExportBestellungen);
                }
            }
        }
        /// <summary>
        /// Mehzeilige in die LogMsg-Property schreiben
        /// </summary>
        /// <param name="text">Der Text</param>
        private void Log(string text)
        {
            LogMsg += text + "\n\n";
        }
        /// <summary>
        /// Hier muss geschaut und ggf. dafür gesorgt werden, dass die Logs raus gehen zum Verteiler
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            // A message is sent only if something was logged, so a run without problems sends
            // nothing.
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "Connector für GARROLIN ShopControl3", BCSettings.EmpfaengerBenachrichtigungen, "Problem beim Export der Bestellungen aufgetreten", "Beim Versuch, den Export auszuführen, sind folgende Probleme aufgetreten:\n\n" + LogMsg, true);

                lock (LogMsg)
                {
                    LogMsg = "";
                }
            }
        }
    }
}
