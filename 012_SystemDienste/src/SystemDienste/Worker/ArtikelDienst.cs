/*
 * Runs a recurring background job that recomputes article stock levels and quantity-based prices
 * from user-written C# scripts attached to automatic warehouses and price lists, and writes the
 * results back to PostgreSQL. A DispatcherTimer starts a BackgroundWorker, and each run holds a
 * shared monitor, opens two connections and calls three stages in order, checking for system
 * shutdown before each one. The first two stages flag every article for recalculation when a
 * warehouse or price list row is out of sync. The article pass then takes up to ARTIKELHAPPEN
 * out-of-sync articles, runs the compiled scripts until their outputs stop changing, stores the
 * stock and price rows that differ and syncs each article's marker. Script problems collect in
 * LogMsg and go out as one group message at the end of each run.
 */
using SystemDienste.SDTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Dapper;
using Npgsql;
using brideTor;
using brideTor.Models.Std;
using Tools = brideTor.Tools;
using System.Drawing.Drawing2D;
using CSScriptLibrary;

namespace SystemDienste.Worker
{
    /// <summary>
    /// Holds the timers, the worker, two connections and the script cache for the lifetime of the
    /// instance; the constructor starts everything, so creating the object is enough to get runs
    /// going on the creating thread's dispatcher.
    /// </summary>
    internal class ArtikelDienst
    {
        /// <summary>
        /// Used three ways: as minutes for the polling timer, as seconds for the worker timer and
        /// as the pass limit of the script loops, where the "&lt;=" test allows TIMERINTERVAL + 1
        /// passes (11 with 10). Changing it changes all three.
        /// </summary>
        const int TIMERINTERVAL = 10;
        /// <summary>
        /// Used as the SQL LIMIT of the article query, so one run handles at most 2000 articles;
        /// since a run that read any article reschedules after one second, a backlog of 5000
        /// out-of-sync articles is worked off in three runs of 2000, 2000 and 1000.
        /// </summary>
        const int ARTIKELHAPPEN = 2000;
        private DispatcherTimer DispatcherTimerTest { get; set; }
        private DispatcherTimer DispatcherTimerDienst { get; set; }
        /// <summary>
        /// Drives the runs; the article pass sets its interval to one second after a run that read
        /// articles and back to TIMERINTERVAL seconds after an empty one, and stops it when a
        /// shutdown is detected.
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();
        /// <summary>
        /// A single worker, so the IsBusy check in the tick handler is enough to keep runs of this
        /// instance from overlapping.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Opened at the start of each run and closed in its finally block; it carries the article
        /// reader and the statements of the two change stages.
        /// </summary>
        private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Takes every statement issued while the article reader is open, because that reader keeps
        /// connectionMain busy until it is disposed.
        /// </summary>
        private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);

        /// <summary>
        /// Collects the texts written by Log and by the scripts during one run; it is reset when a
        /// run starts, handed to each script and read back after each call, and sent and cleared at
        /// the end of the run.
        /// </summary>
        private string LogMsg
        {
            get; set;
        } = "";
        /// <summary>
        /// Compiled scripts by their source text. Each compilation loads an assembly that is never
        /// unloaded, so an unchanged script is compiled only once and reused in later runs.
        /// </summary>
        private readonly Dictionary<string, dynamic> uebersetzteSkripte = new Dictionary<string, dynamic>();
        // -------------------------------------------------------------------------------
        public ArtikelDienst()
        {
            // Either starts the service timer at once or, when the check says no, polls the check
            // every TIMERINTERVAL minutes and starts the services once it says yes.
            if (DienstBenoetigt())
            {
                StarteDienste();
            }
            else
            {
                TesteObDienstBenoetigtWird();
            }
        }
        /// <summary>
        /// Gate for starting the services; it returns true unconditionally, so the constructor
        /// takes the StarteDienste branch and the polling timer is not created.
        /// </summary>
        private bool DienstBenoetigt()
        {
            return true;
        }
        private void TesteObDienstBenoetigtWird()
        {
            // A new timer per call; its Tick handler stops and releases it as soon as the services
            // have been started.
            DispatcherTimerTest = new DispatcherTimer();
            DispatcherTimerTest.Tick += DispatcherTimerTest_Tick;
            // TimeSpan(hours, minutes, seconds) makes this a wait of TIMERINTERVAL minutes, ten
            // with the current constant, unlike the worker timer, which reads the same constant as
            // seconds.
            DispatcherTimerTest.Interval = new TimeSpan(0, TIMERINTERVAL, 0);
            DispatcherTimerTest.Start();
        }
        private void DispatcherTimerTest_Tick(object sender, EventArgs e)
        {
            if (DienstBenoetigt())
            {
                // StarteDienste attaches handlers each time it runs, so the polling timer is
                // stopped right after the first successful start; a second call would attach Tick
                // and DoWork twice.
                StarteDienste();
                DispatcherTimerTest.Stop();
                DispatcherTimerTest = null;
            }
        }
        private void StarteDienste()
        {
            // DispatcherTimer raises Tick through the dispatcher of the thread that created it, so
            // the first tick cannot run before this method returns and the DoWork handler below is
            // attached.
            timerWorker.Tick += DispatcherTimerDienst_Tick;
            // Every TIMERINTERVAL seconds; HandleArtikel later shortens this to one second while
            // there is work left and restores it when a run finds nothing.
            timerWorker.Interval = new TimeSpan(0, 0, TIMERINTERVAL);
            timerWorker.Start();
            Worker.DoWork += Worker_DoWork;

        }

        private void DispatcherTimerDienst_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws InvalidOperationException on a busy worker, so a tick that
            // arrives while a run is still going is skipped instead, and the next tick tries
            // again.
            if (!this.Worker.IsBusy)
            {
                Worker.RunWorkerAsync();
            }
        }
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {

            // TryEnter does not wait: if the shared lock object is held elsewhere, this run does
            // nothing and the next tick retries; the outer finally releases the lock only when it
            // was taken here.
            if (System.Threading.Monitor.TryEnter(SDTools.Semaphore.WorkerArtikel))
            {
                try
                {
                    try
                    {
                        // Both connections live only for one run; opening them here and closing
                        // them in the finally block keeps no connection open between ticks.
                        connectionMain.Open();
                        connectionTools.Open();
                        // Messages are collected per run; anything added from here on is sent by
                        // SendeLogWennNotwendig in the finally block below.
                        LogMsg = "";
                        // The two change stages come first because they set articles to
                        // 'neu_berechnen', which differs from check_daten unless check_daten
                        // itself holds that text, so HandleArtikel picks those articles up in the
                        // same run. A shutdown check before each stage lets a run end between
                        // stages.
                        if (!Zaltetix.TesteSystemAufShutdown())
                        {
                            HandleLagerAenderungen();
                        }
                        if (!Zaltetix.TesteSystemAufShutdown())
                        {
                            HandlePreislistenAenderungen();
                        }
                        if (!Zaltetix.TesteSystemAufShutdown())
                        {
                            HandleArtikel();
                        }
                    }
                    catch (Exception fehler)
                    {
                        // Any exception ends the remaining stages of this run; it is logged and
                        // not rethrown, so the worker completes normally and the next tick starts
                        // a fresh run.
                        SimpleLog.Log(fehler);
                    }
                    finally
                    {
                        // The collected messages are sent before the connections close, so
                        // problems found in this run reach the group even when a stage failed part
                        // way.
                        SendeLogWennNotwendig();
                        connectionMain.Close();
                        connectionTools.Close();
                    }
                }
                finally
                {
                    // Released in its own finally block so the lock is freed even when sending the
                    // message or closing a connection throws.
                    Monitor.Exit(SDTools.Semaphore.WorkerArtikel);
                }
            }
        }
        /// <summary>
        /// Looks for warehouses whose check_systemdienst lags behind check_daten; a single such row
        /// flags every article for recalculation, after which all warehouse markers are synced in
        /// one statement.
        /// </summary>
        private void HandleLagerAenderungen()
        {
            // In SQL, "!=" against NULL yields unknown, so a row is counted when the markers
            // differ or check_systemdienst is NULL, but not when only check_daten is NULL.
            using (var sh = new NpgsqlCommand("select count(*) from std.lager where check_systemdienst != check_daten or check_systemdienst IS NULL", connectionMain))
            {
                if (Convert.ToInt32(sh.ExecuteScalar()) > 0)
                {
                    // If marking the articles fails, the error is passed on and the warehouse
                    // markers stay as they are, so the next run tries again.
                    SetzeArtikelAufNeuBerechnen();
                    // Updates every warehouse row, not only the out-of-sync ones; rows already in
                    // sync just get the same value again.
                    using (var shu = new NpgsqlCommand("update std.lager set check_systemdienst = check_daten", connectionMain))
                    {
                        shu.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern as HandleLagerAenderungen for price lists: a failure while flagging
        /// articles propagates before the markers are synced, so the price lists stay out of sync
        /// and the next run tries again.
        /// </summary>
        private void HandlePreislistenAenderungen()
        {
            using (var sh = new NpgsqlCommand("select count(*) from std.preislisten where check_systemdienst != check_daten or check_systemdienst IS NULL", connectionMain))
            {
                if (Convert.ToInt32(sh.ExecuteScalar()) > 0)
                {
                    SetzeArtikelAufNeuBerechnen();
                    using (var shu = new NpgsqlCommand("update std.preislisten set check_systemdienst = check_daten", connectionMain))
                    {
                        shu.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Sets check_systemdienst to 'neu_berechnen' on every article that does not already carry
        /// it, in batches of id lists, using its own connection; errors are logged and passed on to
        /// the caller.
        /// </summary>
        private void SetzeArtikelAufNeuBerechnen()
        {
            try
            {
                // A separate connection, so these updates do not depend on the state of
                // connectionMain, which the calling stage is still using.
                using (var con = new NpgsqlConnection(DB.ConnectionString))
                {
                    con.Open();
                    // Rows whose check_systemdienst is NULL fail the "!=" test and are not flagged
                    // here, but the article pass still selects them through its IS NULL condition.
                    var ids = con.Query<long>("SELECT id FROM std.artikel WHERE check_systemdienst != 'neu_berechnen'").AsList();
                    int i = 0;
                    string s = "";
                    // Batch size of the id lists; the counter check below fires before the current
                    // id is appended, so the first batch holds 999 ids and later ones 1000, e.g.
                    // 2500 ids go out as 999, 1000 and 501.
                    int blockGroesse = 1000;
                    foreach (var id in ids)
                    {
                        i++;
                        if ((i % blockGroesse) == 0)
                        {
                            // The ids are long values, so the inlined list holds only digits and
                            // commas; the where clause repeats the filter so an article flagged
                            // meanwhile by another process is not written again.
                            using (var sbu = new NpgsqlCommand("UPDATE std.artikel SET check_systemdienst = 'neu_berechnen' where (check_systemdienst != 'neu_berechnen') AND (id in (" + s + "))", con))
                            {
                                sbu.ExecuteNonQuery();
                            }
                            s = "";
                        }
                        if (!String.IsNullOrEmpty(s))
                            s += ",";
                        s += id;
                    }
                    // Sends the ids left after the last full batch; with no matching articles s
                    // stays empty and no update is issued.
                    if (!String.IsNullOrEmpty(s))
                    {
                        using (var sbu = new NpgsqlCommand("UPDATE std.artikel SET check_systemdienst = 'neu_berechnen' where (check_systemdienst != 'neu_berechnen') AND (id in (" + s + "))", con))
                        {
                            sbu.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown after logging so HandleLagerAenderungen or HandlePreislistenAenderungen
                // skip syncing their markers and the next run repeats the whole check.
                SimpleLog.Log(ex);
                throw;
            }
        }
        /// <summary>
        /// CSScript.Evaluator.LoadCode compiles the source and returns an instance of the first
        /// class defined in it; because the cache is keyed by the full source text, warehouses or
        /// price lists with identical scripts share one instance, which works because callers set
        /// every property right before each call. A failed compilation throws and leaves nothing in
        /// the cache, so the next run compiles again.
        /// </summary>
        private dynamic LadeSkript(string code)
        {
            if (!uebersetzteSkripte.TryGetValue(code, out dynamic skript))
            {
                skript = CSScript.Evaluator.LoadCode(code);
                uebersetzteSkripte[code] = skript;
            }
            return skript;
        }
        /// <summary>
        /// Handles one slice of out-of-sync articles: compiles the scripts when the first row
        /// arrives, then for each article loads its stored stock, prices and discounts, lets the
        /// scripts recompute them until stable, writes back the differences and syncs the article
        /// marker.
        /// </summary>
        private void HandleArtikel()
        {
            try
            {
                // Script instances by warehouse id and by price list id; they are filled when the
                // first article row is read and reused for all later rows of this run.
                Dictionary<long, dynamic> scripterLager = new Dictionary<long, dynamic>();
                Dictionary<long, dynamic> scripterPreislisten = new Dictionary<long, dynamic>();
                // The distinct break quantities of the current article, taken from its price rows
                // and discounts, sorted ascending; each automatic price list script is evaluated
                // once per entry.
                List<decimal> AnzahlList = new List<decimal>();
                // Preise and Referenzpreise keep the stored values for comparison; the _Neu
                // dictionaries are the working copies handed to the scripts. Each list gets its
                // own SortedDictionary in both, so script changes never reach the originals.
                Dictionary<long, SortedDictionary<decimal, decimal?>> Preise = new Dictionary<long, SortedDictionary<decimal, decimal?>>();
                Dictionary<long, SortedDictionary<decimal, decimal?>> Preise_Neu = new Dictionary<long, SortedDictionary<decimal, decimal?>>();
                Dictionary<long, SortedDictionary<decimal, decimal?>> Referenzpreise = new Dictionary<long, SortedDictionary<decimal, decimal?>>();
                Dictionary<long, SortedDictionary<decimal, decimal?>> Referenzpreise_Neu = new Dictionary<long, SortedDictionary<decimal, decimal?>>();
                // Stored and working stock per warehouse id; null means the article has no row in
                // that warehouse, which is different from a stock of 0.
                Dictionary<long, decimal?> Bestaende = new Dictionary<long, decimal?>();
                Dictionary<long, decimal?> bestaende_Neu = new Dictionary<long, decimal?>();
                // Loaded once per run through connectionTools, so a price list or warehouse added
                // during a run is first seen by the next run.
                var listPreisliste = Dapper.SimpleCRUD.GetList<Preisliste>(connectionTools);
                // Per price list, the stored price row for each quantity of the current article;
                // rebuilt for every article like the other per-article collections.
                Dictionary<long, Dictionary<decimal, ArtikelPreislisteR>> ArtikelPreisR = new Dictionary<long, Dictionary<decimal, ArtikelPreislisteR>>();
                var listLager = Dapper.SimpleCRUD.GetList<Lager>(connectionTools);
                // The stored stock row per warehouse, or null when none exists; the write-back
                // step uses it to choose between insert, update and delete.
                Dictionary<long, ArtikelLagerR> ArtikelLagerR = new Dictionary<long, ArtikelLagerR>();
                // Total quantity of this article on order positions with in_wws_verarbeitet = 0;
                // it is handed to the scripts as Bestellungen.
                decimal offeneBestellungen = 0;
                // Selects the compiler before any LadeSkript call in this method, since the
                // scripts are compiled only when the first article row is read below.
                CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;
                // Counts the rows read: 1 triggers the script compilation, and a value above zero
                // at the end shortens the next timer interval to one second.
                int limiter = 0;
                // Picks the same rows as the change checks in the other stages, at most
                // ARTIKELHAPPEN of them; check_daten is read here so the marker written at the end
                // is the value seen at selection time.
                using (var sql = new NpgsqlCommand("select id, check_daten from std.artikel where check_systemdienst != check_daten or check_systemdienst IS NULL LIMIT " + ARTIKELHAPPEN.ToString(), connectionMain))
                {
                    using (var sqlReader = sql.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            limiter++;
                            #region Abbruch klemmt System
                            // On shutdown the timer is stopped so no further runs are scheduled,
                            // and the return leaves this and the remaining articles unsynced, so
                            // they are selected again after a restart.
                            if (Zaltetix.TesteSystemAufShutdown())
                            {
                                timerWorker.Stop();
                                return;
                            }
                            Zaltetix.BeachteCPULeistung(1);
                            #endregion
                            #region Compilation der Scripte für die Automatiklager
                            // Compiling only when the first row arrives means a run without
                            // out-of-sync articles compiles nothing; thanks to the cache an
                            // unchanged script is compiled only once for the process.
                            if (limiter == 1)
                            {
                                // Nur beim ersten aufruf
                                foreach (var l in listLager)
                                {
                                    try
                                    {
                                        // Only warehouses with HatAutomatik == 1 get a compiled
                                        // script.
                                        if (l.HatAutomatik == 1)
                                        {
                                            // Wraps the warehouse script in BerechneBestand, where
                                            // bestand starts as null, so a script that assigns
                                            // nothing removes the article from the warehouse. Its
                                            // helpers read the properties set before each call;
                                            // Preis(id, anzahl) returns the value of the highest
                                            // break quantity not above anzahl, e.g. breaks {1:
                                            // 10.00, 10: 9.00, 50: 8.00} give 9.00 for 20 and null
                                            // for 0.5. Rabatt returns a fixed Wert above 0,
                                            // otherwise Prozent of that price, e.g. 5 % of 9.00 is
                                            // 0.45.
                                            scripterLager[l.Id] = LadeSkript(@"
            using System;
            using System.Runtime;
            using System.Collections.Generic;
            using brideTor.Models.Std;

            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public decimal? BerechneBestand(int zaehler, brideTor.Models.Std.Artikel artikel)
                {
                    // Noch ist der Artikel nicht im Lager vorhanden - auch nicht mit Bestand = 0
                    decimal? bestand = null;
" + l.Script + @"
                    return bestand;
                }
                
                public string LogMsg {get;set;}
                public Dictionary<long, SortedDictionary<decimal, decimal?>> Preise { get; set; }
                public Dictionary<long, SortedDictionary<decimal, decimal?>> ReferenzPreise { get; set; }
                public Dictionary<long, decimal?> Bestaende {get; set;}
                public decimal Bestellungen {get; set;}
                public IEnumerable<ArtikelRabatt> Rabatte {get; set;}

                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }

                private decimal? Preis(long preislistenId)
                {
                    /* Den Preis bei 1 Stück zurück geben */     
                    return Preis(preislistenId, 1);
                }

                private decimal? Preis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (Preise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = Preise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }
                    return result;
                }

                private decimal? ReferenzPreis(long preislistenId)
                {
                    /* Den ReferenzPreis bei 1 Stück zurück geben */     
                    return ReferenzPreis(preislistenId, 1);
                }

                private decimal? ReferenzPreis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (ReferenzPreise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = ReferenzPreise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                 */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }
                    return result;
                }

                private decimal Rabatt(long preislistenId, decimal anzahl)
                {
                    decimal result = 0;
                    var preis = Preis(preislistenId, anzahl);
                    /* Nur dann etwas machen, wenn es überhaupt einen Preis gibt) */
                    if (preis != null)
                    {
                        /*
                         * Über alle Rabatt-Einträge dieses Artikels (sind für alle Preislisten gleich)
                         */
                        if (Rabatte != null) {
                            foreach (var r in Rabatte)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var rabattAnzahl = r.Anzahl;
                                // Der gültige Rabatt in %
                                var rabattProzent = Convert.ToDecimal(r.Prozent); // null -> 0
                                // Der gültige Rabatt als fester Wert
                                var rabattWert = Convert.ToDecimal(r.Wert); // null -> 0

                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Rabatt für 1 Stück ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Rabatt für 1 Stück!
                                 */
                                if (rabattAnzahl <= anzahl)
                                {
                                    /*
                                     * Wenn es ein fester Rabatt ist, dann einfach zurück geben.
                                     * Ansonsten den Rabatt anhand der Prozente und dem aktuellen Preis ermitteln
                                     */
                                    if (rabattWert > 0)
                                    {
                                        result = rabattWert;
                                    } else
                                    {
                                        // ACHTUNG! preis ist vom Typ decimal? - result ist vom Typ decimal.
                                        // Um Typ-Fehler zu verhindern müssen wir EXPLIZIT wandeln!
                                        result = Convert.ToDecimal(preis) * (rabattProzent / 100);
                                    }
                                }
                            }
                        }
                    }

                    return result;
                }

                private decimal? LagerBestand(long lagerId, bool allowNull = true)
                {
                    decimal? wert;
                    Bestaende.TryGetValue(lagerId, out wert);
                    if ((wert == null) && (!allowNull)) {
                      wert = 0;
                    }
                    return wert;
                }

                private decimal OffeneBestellungen()
                {
                    return Bestellungen;
                }
    
            }");
                                        }
                                    }
                                    catch
                                    {
                                        // The bare catch takes every failure of this block,
                                        // compile errors included; the group is told once, and the
                                        // flag written next suppresses repeats as long as it no
                                        // longer reads "0".
                                        if (TempDaten.LeseDaten("SystemDienste.AutomatikLager.Fehler", "script_fehlerhaft", "0") == "0")
                                        {
                                            Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem beim Berechnen der Bestände der Automatik-Lager aufgetreten", "Mindestens ein Automatik-Skript ist fehlerhaft.\nBitte gehen Sie in die Lagerverwaltung und bearbeiten Sie es dort.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da die System-Dienste aktuell NICHT in der Lage sind Bestände, Preise usw. anzupassen.Dies wirkt sich auch auf Schnittstellen zu anderen Sytemen aus.");
                                            TempDaten.SchreibeDaten("SystemDienste.AutomatikLager.Fehler", "script_fehlerhaft", "1", 60);
                                        }
                                        // Leaves the whole article pass without processing any
                                        // article and without touching the timer interval; since
                                        // nothing was cached, the next run compiles the scripts
                                        // again.
                                        return;
                                    }
                                }
                                foreach (var pl in listPreisliste)
                                {
                                    try
                                    {
                                        // As with warehouses, only price lists with HatAutomatik
                                        // == 1 are compiled.
                                        if (pl.HatAutomatik == 1)
                                        {
                                            // The price list script becomes the body of
                                            // BerechnePreis; C# demands that every out parameter
                                            // is assigned before the method returns, so a script
                                            // that does not set both preis and referenzPreis fails
                                            // to compile. The helper methods match those of the
                                            // warehouse wrapper.
                                            scripterPreislisten[pl.Id] = LadeSkript(@"
            using System;
            using System.Runtime;
            using System.Collections.Generic;
            using brideTor.Models.Std;

            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public void BerechnePreis(int zaehler, decimal anzahl, out decimal? preis, out decimal? referenzPreis, brideTor.Models.Std.Artikel artikel)
                {
" + pl.Script + @"
                }
                
                public string LogMsg {get;set;}
                public Dictionary<long, SortedDictionary<decimal, decimal?>> Preise { get; set; }
                public Dictionary<long, SortedDictionary<decimal, decimal?>> ReferenzPreise { get; set; }
                public Dictionary<long, decimal?> Bestaende {get; set;}
                public decimal Bestellungen {get; set;}
                public IEnumerable<ArtikelRabatt> Rabatte {get; set;}

                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }

                private decimal? Preis(long preislistenId)
                {
                    /* Den Preis bei 1 Stück zurück geben */     
                    return Preis(preislistenId, 1);
                }

                private decimal? Preis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (Preise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = Preise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                 */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }
                    return result;
                }

                private decimal? ReferenzPreis(long preislistenId)
                {
                    /* Den ReferenzPreis bei 1 Stück zurück geben */     
                    return ReferenzPreis(preislistenId, 1);
                }

                private decimal? ReferenzPreis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (ReferenzPreise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = ReferenzPreise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                 */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }

                    return result;
                }

                private decimal Rabatt(long preislistenId, decimal anzahl)
                {
                    decimal result = 0;
                    var preis = Preis(preislistenId, anzahl);
                    /* Nur dann etwas machen, wenn es überhaupt einen Preis gibt) */
                    if (preis != null)
                    {
                        /*
                         * Über alle Rabatt-Einträge dieses Artikels (sind für alle Preislisten gleich)
                         */
                        if (Rabatte != null) {
                            foreach (var r in Rabatte)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var rabattAnzahl = r.Anzahl;
                                // Der gültige Rabatt in %
                                var rabattProzent = Convert.ToDecimal(r.Prozent); // null -> 0
                                // Der gültige Rabatt als fester Wert
                                var rabattWert = Convert.ToDecimal(r.Wert); // null -> 0

                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Rabatt für 1 Stück ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Rabatt für 1 Stück!
                                 */
                                if (rabattAnzahl <= anzahl)
                                {
                                    /*
                                    * Wenn es ein fester Rabatt ist, dann einfach zurück geben.
                                    * Ansonsten den Rabatt anhand der Prozente und dem aktuellen Preis ermitteln
                                    */
                                    if (rabattWert > 0)
                                    {
                                        result = rabattWert;
                                    } else
                                    {
                                        // ACHTUNG! preis ist vom Typ decimal? - result ist vom Typ decimal.
                                        // Um Typ-Fehler zu verhindern müssen wir EXPLIZIT wandeln!
                                        result = Convert.ToDecimal(preis) * (rabattProzent / 100);
                                    }
                                }
                            }
                        }
                    }
                    return result;
                }


                private decimal? LagerBestand(long lagerId, bool allowNull = true)
                {
                    decimal? wert;
                    Bestaende.TryGetValue(lagerId, out wert);
                    if ((wert == null) && (!allowNull)) {
                      wert = 0;
                    }
                    return wert;
                }

                private decimal OffeneBestellungen()
                {
                    return Bestellungen;
                }
    
            }");
                                        }
                                    }
                                    catch (csscript.CompilerException)
                                    {
                                        // Only CompilerException is handled here; any other
                                        // exception from compiling a price list script reaches the
                                        // outer catch of this method, which logs it and also ends
                                        // the pass.
                                        if (TempDaten.LeseDaten("SystemDienste.AutomatikPreisliste.Fehler", "script_fehlerhaft", "0") == "0")
                                        {
                                            Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem beim Berechnen der Preise der Automatik-Preislisten aufgetreten", "Mindestens ein Automatik-Skript ist fehlerhaft.\nBitte gehen Sie in die Preislistenverwaltung und bearbeiten Sie es dort.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da die System-Dienste aktuell NICHT in der Lage sind Bestände, Preise usw. anzupassen.Dies wirkt sich auch auf Schnittstellen zu anderen Sytemen aus.");
                                            TempDaten.SchreibeDaten("SystemDienste.AutomatikPreisliste.Fehler", "script_fehlerhaft", "1", 60);
                                        }
                                        // Same outcome as a warehouse script error: no article is
                                        // processed in this run and the interval stays as it was.
                                        return;
                                    }
                                }
                            }
                            #endregion
                            #region Berechnung
                            // Loaded in full because the scripts receive the whole Artikel object
                            // as their last argument.
                            Artikel artikel = Dapper.SimpleCRUD.Get<Artikel>(connectionTools, sqlReader["id"]);
                            AnzahlList.Clear();
                            Bestaende.Clear();
                            bestaende_Neu.Clear();
                            ArtikelLagerR.Clear();
                            // Every known warehouse starts as null, meaning no row; rows found
                            // next overwrite this, so warehouses without a row keep null in both
                            // Bestaende and bestaende_Neu.
                            foreach (var lager in listLager)
                            {
                                bestaende_Neu[lager.Id] = null;
                                Bestaende[lager.Id] = null;
                                ArtikelLagerR[lager.Id] = null;
                            }
                            // Both stock dictionaries start out equal, so only values changed by a
                            // script show up in the comparison before writing back.
                            foreach (var r in Dapper.SimpleCRUD.GetList<ArtikelLagerR>(connectionTools, new { idArtikel = artikel.Id }))
                            {
                                bestaende_Neu[r.IdLager] = r.Bestand;
                                Bestaende[r.IdLager] = r.Bestand;
                                ArtikelLagerR[r.IdLager] = r;
                            }
                            Preise_Neu.Clear();
                            Referenzpreise_Neu.Clear();
                            Preise.Clear();
                            Referenzpreise.Clear();
                            ArtikelPreisR.Clear();
                            // Every known price list gets a null entry, so the indexers below and
                            // in the script loops find a key for each listed price list.
                            foreach (var preisliste in listPreisliste)
                            {
                                Preise_Neu[preisliste.Id] = null;
                                Referenzpreise_Neu[preisliste.Id] = null;
                                Preise[preisliste.Id] = null;
                                Referenzpreise[preisliste.Id] = null;
                                ArtikelPreisR[preisliste.Id] = null;
                            }
                            // The query orders by price list and quantity. A row whose
                            // IdPreisliste is missing from listPreisliste makes the indexer throw
                            // KeyNotFoundException, and a quantity repeated within one list makes
                            // Add throw ArgumentException; both end the article pass through the
                            // outer catch.
                            foreach (var r in Dapper.SimpleCRUD.GetList<ArtikelPreislisteR>(connectionTools, "where id_artikel = @id_artikel order by id_preisliste, anzahl asc", new { id_artikel = artikel.Id }))
                            {
                                // Each of the four dictionaries gets its own instance here, which
                                // keeps the stored values apart from the working copies the
                                // scripts may change.
                                if (Preise_Neu[r.IdPreisliste] == null)
                                {
                                    Preise_Neu[r.IdPreisliste] = new SortedDictionary<decimal, decimal?>() { { r.Anzahl, r.Preis } };
                                }
                                else
                                {
                                    Preise_Neu[r.IdPreisliste].Add(r.Anzahl, r.Preis);
                                }
                                if (Referenzpreise_Neu[r.IdPreisliste] == null)
                                {
                                    Referenzpreise_Neu[r.IdPreisliste] = new SortedDictionary<decimal, decimal?>() { { r.Anzahl, r.ReferenzPreis } };
                                }
                                else
                                {
                                    Referenzpreise_Neu[r.IdPreisliste].Add(r.Anzahl, r.ReferenzPreis);
                                }

                                if (Preise[r.IdPreisliste] == null)
                                {
                                    Preise[r.IdPreisliste] = new SortedDictionary<decimal, decimal?>() { { r.Anzahl, r.Preis } };
                                }
                                else
                                {
                                    Preise[r.IdPreisliste].Add(r.Anzahl, r.Preis);
                                }
                                if (Referenzpreise[r.IdPreisliste] == null)
                                {
                                    Referenzpreise[r.IdPreisliste] = new SortedDictionary<decimal, decimal?>() { { r.Anzahl, r.ReferenzPreis } };
                                }
                                else
                                {
                                    Referenzpreise[r.IdPreisliste].Add(r.Anzahl, r.ReferenzPreis);
                                }
                                // Keyed by quantity like the price dictionaries; a duplicate
                                // quantity would already have failed in the Add calls above.
                                if (ArtikelPreisR[r.IdPreisliste] == null)
                                {
                                    ArtikelPreisR[r.IdPreisliste] = new Dictionary<decimal, ArtikelPreislisteR>() { { r.Anzahl, r } };
                                }
                                else
                                {
                                    ArtikelPreisR[r.IdPreisliste].Add(r.Anzahl, r);
                                }
                                // Collects each quantity only once across all price lists.
                                if (!AnzahlList.Contains(r.Anzahl))
                                {
                                    AnzahlList.Add(r.Anzahl);
                                }
                            }


                            // Discount break quantities join the list too, so a price script is
                            // also evaluated where only a discount changes.
                            var Rabatte = Dapper.SimpleCRUD.GetList<ArtikelRabatt>(connectionTools, new { idArtikel = sqlReader["id"] });
                            foreach (var r in Rabatte)
                            {
                                if (!AnzahlList.Contains(r.Anzahl))
                                {
                                    AnzahlList.Add(r.Anzahl);
                                }
                            }
                            // E.g. list A with breaks 1 and 10, list B with 1 and 5 and a discount
                            // from 20 give [1, 5, 10, 20].
                            AnzahlList.Sort();
                            // Sums the open order positions of this article through
                            // connectionTools while the article reader still holds connectionMain.
                            using (var sqlI = new NpgsqlCommand("SELECT sum(anzahl) FROM std.bestellpositionen where id_artikel = @ida AND in_wws_verarbeitet = 0", connectionTools))
                            {
                                sqlI.Parameters.AddWithValue("@ida", artikel.Id);
                                offeneBestellungen = 0;
                                try
                                {
                                    // With no matching rows, SUM yields NULL, which arrives as
                                    // DBNull; Convert.ToDecimal throws on it, the empty catch
                                    // swallows that and the value stays 0.
                                    offeneBestellungen = Convert.ToDecimal(sqlI.ExecuteScalar());
                                }
                                catch
                                {
                                }
                            }
                            // Wenn ein Script von einem anderen Script abhängt, dann kann es sein,
                            // dass der Skript-Code sich mehrmals aktualisieren muss.
                            // Deshalb ist undefiniert, wie oft, wann und in welcher Reihenfolge
                            // das hier passiert. Darum muss das etwas "chaotisch" implementiert sein.

                            // Zuerst Skript für Lagerbestände ausführen
                            // Dies aber so oft, bis sich das gewünschte Ergebnis ab einem gewissen Limit,
                            // nicht mehr ändert.
                            int limiterLoop = 0;
                            // Set by any stock or price change within one outer pass. Example: a
                            // warehouse script that returns 5 where 3 is stored changes the value
                            // in the first inner pass, the second inner pass sees 5 again and
                            // stops, and because geaendert is true a second outer pass runs; with
                            // no change there, the loop ends and the results are written.
                            bool geaendert = false;
                            do
                            {
                                geaendert = false;
                                int limiter2 = 0;
                                bool bestaendeGeaendert = false;
                                // Repeats all warehouse scripts until one full pass changes
                                // nothing, at most TIMERINTERVAL + 1 passes; scripts read
                                // bestaende_Neu directly, so a warehouse evaluated later in the
                                // same pass already sees the new values of earlier ones.
                                do
                                {
                                    // Gegen Endlossschleife
                                    bestaendeGeaendert = false;
                                    foreach (var l in listLager)
                                    {
                                        if ((l.HatAutomatik != 0) && (!String.IsNullOrWhiteSpace(l.Script)))
                                        {
                                            try
                                            {
                                                // All properties are set before every call because
                                                // the cached instance may be shared with other
                                                // warehouses whose scripts have the same text.
                                                scripterLager[l.Id].LogMsg = LogMsg;
                                                scripterLager[l.Id].Bestaende = bestaende_Neu;
                                                scripterLager[l.Id].Preise = Preise_Neu;
                                                scripterLager[l.Id].ReferenzPreise = Referenzpreise_Neu;
                                                scripterLager[l.Id].Rabatte = Rabatte;
                                                scripterLager[l.Id].Bestellungen = offeneBestellungen;
                                                // zaehler is the outer pass counter, so a script
                                                // sees the same value in every inner pass of one
                                                // outer pass.
                                                var neuerBestand = scripterLager[l.Id].BerechneBestand(limiterLoop, artikel);
                                                // Wenn sich der Bestand geändert hat, dann muss das Skript noch mal neu berechnet werden
                                                if (neuerBestand != bestaende_Neu[l.Id])
                                                {
                                                    // Der neue Bestand wird bei der nächsten Loop auch hier gelesen
                                                    // und greift auch für Artikel, die von diesem Artikel abhängig sind!
                                                    bestaende_Neu[l.Id] = neuerBestand;
                                                    geaendert = true;
                                                    bestaendeGeaendert = true;
                                                }
                                                // Das LogMsg liegt im Scripter und muss von uns wieder mit zurück genommen werden
                                                LogMsg = scripterLager[l.Id].LogMsg;
                                            }
                                            catch (Exception ex)
                                            {
                                                // A runtime error leaves this warehouse's value as
                                                // it was for this pass and adds a message; the other
                                                // warehouses still run.
                                                Log("Das Automatik-Skript zum Berechnen der Automatik-Lager hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen der Lagerverwaltung und bearbeiten Sie es dort.");
                                            }
                                        }
                                    }
                                    // With TIMERINTERVAL = 10 the inner loop stops after 11 passes
                                    // even if values still change.
                                    limiter2++;
                                } while ((limiter2 <= TIMERINTERVAL) && (bestaendeGeaendert));
                                // Stock still changing after the pass limit: the price stage is
                                // skipped in this outer pass, and since geaendert is also true the
                                // outer loop tries again until its own limit.
                                if (bestaendeGeaendert)
                                {
                                    Log("Das Automatik-Skript zum Berechnen der Automatik-Lager hat eine Rekursion erkannt.\n\nBitte gehen Sie in die Einstellungen der Lagerverwaltung und entfernen Sie diese.");
                                }
                                else
                                {
                                    // Dann für Preislisten
                                    int limiter1 = 0;
                                    // Same bounded repetition as for the warehouses, run only
                                    // after the stock values have settled.
                                    bool preiseGeaendert = false;
                                    do
                                    {
                                        // Gegen Endlossschleife
                                        preiseGeaendert = false;
                                        foreach (var l in listPreisliste)
                                        {
                                            if ((l.HatAutomatik != 0) && (!String.IsNullOrWhiteSpace(l.Script)))
                                            {
                                                try
                                                {
                                                    // Each script is called once per break quantity in
                                                    // AnzahlList, ascending; the properties are set
                                                    // again for every call because the instance may be
                                                    // shared.
                                                    foreach (var anzahl in AnzahlList)
                                                    {
                                                        scripterPreislisten[l.Id].LogMsg = LogMsg;
                                                        scripterPreislisten[l.Id].Preise = Preise_Neu;
                                                        scripterPreislisten[l.Id].ReferenzPreise = Referenzpreise_Neu;
                                                        scripterPreislisten[l.Id].Bestaende = bestaende_Neu;
                                                        scripterPreislisten[l.Id].Rabatte = Rabatte;
                                                        scripterPreislisten[l.Id].Bestellungen = offeneBestellungen;
                                                        // The current working values at this quantity, or
                                                        // null when the list or the quantity is absent, are
                                                        // what the script's result is compared with.
                                                        decimal? pr = null;
                                                        // Preis aus dem Preis-Dictionary holen, DAMIT wir vergleichen können, ob sich der Preis geändert hat!
                                                        if ((Preise_Neu[l.Id] != null) && (Preise_Neu[l.Id].ContainsKey(anzahl)))
                                                        {
                                                            pr = Preise_Neu[l.Id][anzahl];
                                                        }
                                                        decimal? rpr = null;
                                                        // ReferenzPreis aus dem Preis-Dictionary holen, DAMIT wir vergleichen können, ob sich der Preis geändert hat!
                                                        if ((Referenzpreise_Neu[l.Id] != null) && (Referenzpreise_Neu[l.Id].ContainsKey(anzahl)))
                                                        {
                                                            rpr = Referenzpreise_Neu[l.Id][anzahl];
                                                        }
                                                        decimal? neuerPreis;
                                                        decimal? neuerReferenzPreis;
                                                        // The script returns both values through its out
                                                        // parameters; the outer pass counter is passed as
                                                        // zaehler.
                                                        scripterPreislisten[l.Id].BerechnePreis(limiterLoop, anzahl, out neuerPreis, out neuerReferenzPreis, artikel);
                                                        // Non-null results are rounded to two decimals;
                                                        // Math.Round uses banker's rounding by default, so
                                                        // 12.345 becomes 12.34 and 12.355 becomes 12.36.
                                                        if ((neuerPreis != null) && (neuerPreis != (decimal?)0))
                                                        {
                                                            neuerPreis = Math.Round((decimal)neuerPreis, 2);
                                                        }
                                                        if ((neuerReferenzPreis != null) && (neuerReferenzPreis != (decimal?)0))
                                                        {
                                                            neuerReferenzPreis = Math.Round((decimal)neuerReferenzPreis, 2);
                                                        }

                                                        // Der neue Preis wird bei der nächsten Loop auch hier gelesen
                                                        // und greift auch für Artikel, die von diesem Artikel abhängig sind!

                                                        // Diese Abfrage verhindert eine Rekursion
                                                        if ((neuerPreis != pr) || (neuerReferenzPreis != rpr))
                                                        {
                                                            // When either value differs, both are stored at this
                                                            // quantity, creating the list's dictionaries if
                                                            // needed, so the price and reference dictionaries of
                                                            // a list always hold the same keys. A script that
                                                            // returns null for both at a quantity that does not
                                                            // exist yet adds nothing.
                                                            if (Preise_Neu[l.Id] == null)
                                                            {
                                                                Preise_Neu[l.Id] = new SortedDictionary<decimal, decimal?>();
                                                            }
                                                            if (Preise_Neu[l.Id].ContainsKey(anzahl))
                                                            {
                                                                Preise_Neu[l.Id][anzahl] = neuerPreis;
                                                            }
                                                            else
                                                            {
                                                                Preise_Neu[l.Id].Add(anzahl, neuerPreis);
                                                            }
                                                            if (Referenzpreise_Neu[l.Id] == null)
                                                            {
                                                                Referenzpreise_Neu[l.Id] = new SortedDictionary<decimal, decimal?>();
                                                            }
                                                            if (Referenzpreise_Neu[l.Id].ContainsKey(anzahl))
                                                            {
                                                                Referenzpreise_Neu[l.Id][anzahl] = neuerReferenzPreis;
                                                            }
                                                            else
                                                            {
                                                                Referenzpreise_Neu[l.Id].Add(anzahl, neuerReferenzPreis);
                                                            }
                                                            // Marks both loops for another pass so other scripts
                                                            // can react to the new value.
                                                            geaendert = true;
                                                            preiseGeaendert = true;
                                                        }
                                                        // Taken back after each call because the script
                                                        // appends to its own copy of the text.
                                                        LogMsg = scripterPreislisten[l.Id].LogMsg;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The try wraps the loop over all quantities, so an
                                                    // error at one quantity skips the remaining
                                                    // quantities of this price list for the current
                                                    // pass.
                                                    Log("Das Automatik-Skript zum Berechnen der Automatik-Preislisten hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen der Preislistenverwaltung und bearbeiten Sie es dort.");
                                                }
                                            }
                                        }
                                        // Bounded like the warehouse loop, at most TIMERINTERVAL +
                                        // 1 passes.
                                        limiter1++;
                                    } while ((limiter1 <= TIMERINTERVAL) && (preiseGeaendert));
                                    if (preiseGeaendert)
                                    {
                                        Log("Das Automatik-Skript zum Berechnen der Automatik-Preislisten hat eine Rekursion erkannt.\n\nBitte gehen Sie in die Einstellungen der Preislistenverwaltung und entfernen Sie diese.");
                                    }
                                }
                                // limiterLoop counts every outer pass (also one that ends in a
                                // recursion), so the outer loop ends after TIMERINTERVAL + 1
                                // passes. It is passed to the scripts as zaehler, so scripts see
                                // the same counter value across inner passes.
                                limiterLoop++;
                            } while ((limiterLoop <= TIMERINTERVAL) && (geaendert));

                            // Still changing after the outer limit: nothing is written and
                            // check_systemdienst stays out of sync, so the article is selected and
                            // recalculated again in the next run.
                            if (geaendert)
                            {
                                Log("Das Automatik-Skript zum Berechnen der Automatik-Lager hat eine Rekursion erkannt.\n\nBitte gehen Sie in die Einstellungen der Lagerverwaltung und entfernen Sie diese.");
                            }
                            else
                            {
                                // Jetzt die berechneten Bestände mit den tatsächlichen Beständen vergleichen
                                // und dementsprechend aus der Tabelle löschen oder ändern oder einfügen
                                // Lagerbestände vergleichen und aktualisieren
                                bool bestandsAenderung = false;
                                // Compares working and stored stock for each known warehouse: a
                                // new value with no existing row inserts, null with an existing
                                // row deletes, and any other difference updates the row.
                                // Warehouses without automation are left unchanged by the scripts
                                // and so are never written.
                                foreach (var l in listLager)
                                {
                                    if (bestaende_Neu[l.Id] != Bestaende[l.Id])
                                    {
                                        if (bestaende_Neu[l.Id] != null)
                                        {
                                            // No row yet but the script produced a value: a row is
                                            // created with that value.
                                            if (ArtikelLagerR[l.Id] == null)
                                            {
                                                var neuesArtikelLagerR = new ArtikelLagerR() { IdArtikel = artikel.Id, IdLager = l.Id, Bestand = (decimal)bestaende_Neu[l.Id] };
                                                Dapper.SimpleCRUD.Insert<ArtikelLagerR>(connectionTools, neuesArtikelLagerR);
                                                bestandsAenderung = true;
                                                continue;
                                            }
                                        }
                                        else if (ArtikelLagerR[l.Id] != null)
                                        {
                                            // The script returned null for a warehouse where the
                                            // article has a row, so the row is removed.
                                            Dapper.SimpleCRUD.Delete<ArtikelLagerR>(connectionTools, ArtikelLagerR[l.Id]);
                                            bestandsAenderung = true;
                                            continue;
                                        }
                                        // Reached only when the new value is non-null and a row
                                        // exists, because a null value with no row would equal the
                                        // stored null and not differ.
                                        var artikelLagerR = ArtikelLagerR[l.Id];
                                        artikelLagerR.Bestand = (decimal)bestaende_Neu[l.Id];
                                        Dapper.SimpleCRUD.Update<ArtikelLagerR>(connectionTools, artikelLagerR);
                                        bestandsAenderung = true;
                                    }
                                }
                                // Preise vergleichen und aktualisieren

                                foreach (var pl in listPreisliste)
                                {
                                    // Compacts the prices of automatic lists: walking the
                                    // quantities in ascending order, an entry is kept only when
                                    // its price differs from the last kept one. E.g. {1: 10, 5:
                                    // 10, 10: 9, 20: 9} becomes {1: 10, 10: 9}.
                                    if ((Preise_Neu[pl.Id] != null) && (pl.HatAutomatik == 1))
                                    {
                                        SortedDictionary<decimal, decimal?> Dic = new SortedDictionary<decimal, decimal?>();
                                        // Starts as null, so leading entries with a null price are
                                        // dropped too, e.g. {1: null, 5: 10} becomes {5: 10}.
                                        decimal? vorIt = null;
                                        foreach (var it in Preise_Neu[pl.Id])
                                        {
                                            if (vorIt != it.Value)
                                            {
                                                Dic.Add(it.Key, it.Value);
                                                vorIt = it.Value;
                                            }
                                            else
                                            {
                                                // The reference price at a dropped quantity is
                                                // removed as well, so only kept quantities carry a
                                                // reference price.
                                                Referenzpreise_Neu[pl.Id].Remove(it.Key);
                                            }
                                        }
                                        Preise_Neu[pl.Id] = Dic;
                                    }
                                }
                                // Checks every price list, not only the automatic ones; after the
                                // compaction, stored rows with repeated prices also differ and are
                                // rewritten in compacted form.
                                foreach (var pl in listPreisliste)
                                {
                                    if (!Tools.SindDictionariesGleich(Preise_Neu[pl.Id], Preise[pl.Id]) || !Tools.SindDictionariesGleich(Referenzpreise_Neu[pl.Id], Referenzpreise[pl.Id]))
                                    {
                                        // Replaces all rows of this article and price list inside
                                        // one transaction; if an insert throws before Commit,
                                        // disposing the transaction rolls the delete back.
                                        using (var t = connectionTools.BeginTransaction())
                                        {
                                            Dapper.SimpleCRUD.DeleteList<ArtikelPreislisteR>(connectionTools, new { idArtikel = artikel.Id, idPreisliste = pl.Id }, t);
                                            if (Preise_Neu[pl.Id] != null)
                                            {
                                                foreach (var kp in Preise_Neu[pl.Id])
                                                {
                                                    var artikelPreisListenR = new ArtikelPreislisteR() { IdArtikel = artikel.Id, IdPreisliste = pl.Id, Preis = kp.Value, Anzahl = kp.Key };
                                                    // A reference price is written only where its
                                                    // dictionary has this quantity; otherwise the row
                                                    // keeps the default of ReferenzPreis.
                                                    if (Referenzpreise_Neu[pl.Id].ContainsKey(kp.Key))
                                                    {
                                                        artikelPreisListenR.ReferenzPreis = Referenzpreise_Neu[pl.Id][kp.Key];
                                                    }
                                                    Dapper.SimpleCRUD.Insert<ArtikelPreislisteR>(connectionTools, artikelPreisListenR, t);
                                                }
                                            }
                                            t.Commit();
                                        }
                                        // Also set for price changes, so stand_daten moves
                                        // whenever any stock or price row of the article was
                                        // written.
                                        bestandsAenderung = true;
                                    }
                                }

                                // Bei einem Service-Dienst muss der Bestands-Zeitstempel (=letzte TAN) nun aktualisiert werden
                                // weil u. U. nur ein Servicedienst-Check dazu führte, diese Zeile jetzt zu bearbeiten.
                                // Aktuell ist es aber so, dass von jeder Preis- und Lagertabelle (die ggf. in die TAN mit einfliessen) 
                                // nur die oberste Reihe bei der TAN-Ermittelung genutzt wird

                                // Theoretisch ist es möglich, dass wir hier nichts geändert haben, da sich ja der Check_Daten und der Check_Systemdienst 
                                // auf die Artikel-Tabelle bezieht. Da Preise ja eher als Vermerk als stand_daten vorhanden sind, muss der trotzdem
                                // bei $this->database->transaktionsnummerAnhebenRekursiv im System-Dienst nachziehen, der bei der Reports-Überprüfung
                                // aber NICHT nachzieht. Daher muss der Check_Daten einmalig auch in die Tabelle geschrieben werden.
                                // (Es darf aber nicht der Check_Daten aus der Preisliste gesetzt werden, sondern der aus der Artikel-Tabelle.
                                // Sonst landet der Systemdienst in einer Endlos-Schleife!)
                                string sqlUpdate = "update std.artikel set check_systemdienst = @check_daten where id = @id";
                                // check_systemdienst always gets the check_daten read when the
                                // article was selected; if the article changed meanwhile, the
                                // markers still differ and it is picked up again in a later run.
                                if (bestandsAenderung)
                                {
                                    sqlUpdate = "update std.artikel set check_systemdienst = @check_daten, stand_daten = y42.utc_now() where id = @id";
                                }
                                using (var sqlU = new NpgsqlCommand(sqlUpdate, connectionTools))
                                {
                                    sqlU.Parameters.AddWithValue("@id", artikel.Id);
                                    // The value comes from the open reader on connectionMain,
                                    // while the update itself goes through connectionTools.
                                    sqlU.Parameters.AddWithValue("@check_daten", sqlReader["check_daten"]);
                                    sqlU.ExecuteNonQuery();
                                    // Written for every article whose marker is synced, with or
                                    // without a change of data.
                                    SimpleLog.Warning("ArtikelDienst stand_daten bei id = " + artikel.Id.ToString(), true);
                                }
                            }

                        }
                        #endregion


                    }
                }
                // One second while articles were found, so a backlog is worked off slice by slice,
                // back to TIMERINTERVAL seconds once a run reads nothing. The early returns above
                // skip this step.
                if (limiter > 0)
                {
                    timerWorker.Interval = new TimeSpan(0, 0, 1);
                }
                else
                {
                    timerWorker.Interval = new TimeSpan(0, 0, TIMERINTERVAL);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure ends the pass for this run without rethrowing, so
                // Worker_DoWork still sends the collected messages and closes the connections.
                SimpleLog.Log(ex);
            }
        }
        /// <summary>
        /// Entries are separated by a blank line, the same format the scripts' own Log helper uses.
        /// </summary>
        private void Log(string text)
        {
            LogMsg = LogMsg + text + "\n\n";
        }
        /// <summary>
        /// Sends all messages of the current run as one group message and then empties the buffer;
        /// with nothing collected or only whitespace, nothing is sent.
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem beim Berechnen der Bestände der Automatik-Lager aufgetreten", "Beim Versuch, die Artikelbestände der Automatik-Lager neu zu berechnen, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                lock (LogMsg)
                {
                    // Emptied after sending so the next run starts without the texts already
                    // reported.
                    LogMsg = "";
                }
            }
        }
    }
}
