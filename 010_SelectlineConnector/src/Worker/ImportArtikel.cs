/*
 * Pulls articles from a SQL Server database named "SL_M" plus the mandate and mirrors them into
 * std tables in PostgreSQL, together with suppliers, brands, price tiers, discount tiers, stock
 * and JPEG thumbnails. A 5-second DispatcherTimer starts a BackgroundWorker. Its DoWork is
 * throttled by a stored last-start time, serialized through a shared lock object, and opens the
 * two Npgsql connections that all helpers use. ImportiereSelectlineArtikel compiles a user C#
 * script with CS-Script, passes each source article through it, and upserts the results keyed by
 * import_kennung and import_id. Every row written or confirmed in a run gets the same datenStand
 * timestamp, and DelDaten then deletes this import's rows that carry any other timestamp. Problems
 * are collected in LogMsg and sent as one message after the run.
 */
using Dapper;
using Npgsql;
using SelectlineConnector.Models;
using SelectlineConnector.SCSettings;
using SelectlineConnector.SCTools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using brideTor;
using brideTor.Models.Std;
using static brideTor.TempDaten;

namespace SelectlineConnector.Worker
{
    /// <summary>
    /// Keeps per-run state in fields, so one instance must not run two imports at the same time.
    /// The IsBusy check in the tick handler and the shared monitor in Worker_DoWork keep runs
    /// sequential.
    /// </summary>
    class ImportArtikel
    {
        /// <summary>
        /// Ticks every 5 seconds on the dispatcher thread and only starts the worker. The real
        /// spacing between imports comes from Settings.TimerImportArtikel, checked in
        /// Worker_DoWork.
        /// </summary>
        DispatcherTimer timerWorker = new DispatcherTimer();
        /// <summary>
        /// Runs Worker_DoWork on a thread-pool thread, off the dispatcher thread, so database and
        /// image work happen in the background.
        /// </summary>
        BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Opened and closed once per run in Worker_DoWork. It carries the article lookups and
        /// writes, the parent-article lookup, the reads of stored price and discount tiers, and the
        /// import_stand updates for unchanged tiers.
        /// </summary>
        NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Second connection, opened and closed together with connectionMain. Every transaction in
        /// this class and every helper that touches PostgreSQL (warehouse, price list, supplier,
        /// brand, links, stock, cleanup) uses it.
        /// </summary>
        NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Collects problem texts for the current run. Log appends to it, the user script receives
        /// it and hands it back, and SendeLogWennNotwendig sends it and then empties it.
        /// </summary>
        string LogMsg { get; set; } = "";
        /// <summary>
        /// Maps a supplier number to the supplier record saved in this run, so each supplier is
        /// written once per run.
        /// </summary>
        Dictionary<string, brideTor.Models.Std.Lieferant> LieferantenCache { get; set; } = new Dictionary<string, brideTor.Models.Std.Lieferant>();
        /// <summary>
        /// Looked up by manufacturer number in HandleHersteller before any database access.
        /// </summary>
        Dictionary<string, long> MarkenCache { get; set; } = new Dictionary<string, long>();
        Dictionary<int, int> BestellStatusCache { get; set; } = new Dictionary<int, int>();

        /// <summary>
        /// Supplies the SQL Server instance name (SQLServer) that goes into the source connection
        /// string.
        /// </summary>
        XFakt.AppClass Fakt = new XFakt.AppClass();

        /// <summary>
        /// Copied from Settings at the start of each run, so a settings change takes effect on the
        /// next run. VerknuepfeArtikelMitLager reads it to decide whether open order lines reduce
        /// the stock.
        /// </summary>
        private bool OffeneBestellungenBeachten { get; set; }

        /// <summary>
        /// Resets both start options to "0", then starts the timer and wires the worker. The first
        /// tick arrives only after 5 seconds, by which point DoWork is already attached.
        /// </summary>
        public ImportArtikel()
        {
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelImport.Komplett", "start", "0");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelImport.Update", "start", "0");

            // The tick handler only triggers the worker; all import logic runs in Worker_DoWork.
            this.timerWorker.Tick += this.DispatcherTimer_Tick;
            this.timerWorker.Interval = new TimeSpan(0, 0, 5);
            this.timerWorker.Start();

            this.Worker.DoWork += this.Worker_DoWork;
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick while a previous run is still executing, because RunWorkerAsync
            // throws InvalidOperationException on a busy BackgroundWorker.
            if (!this.Worker.IsBusy) this.Worker.RunWorkerAsync();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // TryEnter does not wait. If another worker holds the shared lock object, this tick
            // does nothing and a later tick tries again.
            if (Monitor.TryEnter(SCTools.Semaphore.WorkerImportArtikel))
            {
                try
                {
                    try
                    {
                        // Throttle check: the stored start time plus TimerImportArtikel seconds
                        // must lie in the past. Example: with an interval of 3600, any tick less
                        // than an hour after the stored time returns at once. The new time is
                        // stored before the import begins, so even a run that fails waits a full
                        // interval before the next one. The value is written with
                        // DateTime.ToString and read back with DateTime.Parse, both using the
                        // current culture.
                        var letzterImport = DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ImportArtikel.LetzterImport", "31-12-1970 00:00:00"));
                        if (letzterImport.AddSeconds(Settings.TimerImportArtikel) > DateTime.UtcNow)
                            return;
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ImportArtikel.LetzterImport", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        // Any failure while reading, parsing or storing the timestamp ends the
                        // tick silently. No connections are opened and no log is sent.
                        return;
                    }

                    SimpleLog.Info("Starte Worker_DoWork", true);

                    try
                    {
                        // Both connections stay open for the whole run. The helper methods assume
                        // they are open and never open them themselves.
                        connectionMain.Open();
                        connectionTools.Open();

                        OffeneBestellungenBeachten = Settings.OffeneBestellungenBeachten;

                        LogMsg = "";
                        // Exceptions from the import are not caught here. The finally block still
                        // sends the collected log and closes the connections, and the
                        // BackgroundWorker then reports the exception as the run's error.
                        ImportiereSelectlineArtikel(Settings.Mandant);
                        // LogMsg is cleared at the start of each run; the collected messages are
                        // sent in the finally block.
                        if (!AktualisiereBestellStatus()) return;
                    }
                    finally
                    {
                        SendeLogWennNotwendig();

                        // Closing here releases both connections even when the import threw; the
                        // next run opens them again.
                        connectionMain.Close();
                        connectionTools.Close();
                    }
                }
                finally
                {
                    // Released in the outer finally, so the lock is freed even when the throttle
                    // check returns early.
                    Monitor.Exit(SCTools.Semaphore.WorkerImportArtikel);
                }
            }
        }

        /// <summary>
        /// Returns false only when Tools.IsFileLocked reports the path in letzteZeile as locked; an
        /// empty path returns true at once. A false result makes Worker_DoWork return, and its
        /// finally blocks still run.
        /// </summary>
        private bool AktualisiereBestellStatus()
        {
            var letzteZeile = "";

            if (letzteZeile == "") return true;

            if (Tools.IsFileLocked(letzteZeile)) return false;

            return true;
        }

        /// <summary>
        /// Runs one full import for the mandate: compile the script, load all source articles,
        /// process them one by one, then delete stale rows. An exception that is not caught per
        /// article aborts the loop, for example from the stock, tax or manufacturer QuerySingle or
        /// from a duplicate price quantity. The cleanup at the end is then skipped too, so a
        /// partial run deletes nothing.
        /// </summary>
        private void ImportiereSelectlineArtikel(string mandant)
        {
            // Recreated every run. A cached supplier is only written in the run that cached it, so
            // reusing the cache in a later run would leave the supplier with an old import_stand,
            // and DelDaten would remove it.
            LieferantenCache = new Dictionary<string, brideTor.Models.Std.Lieferant>();

            // Selects the CodeDom compiler for the CS-Script evaluator before LoadCode compiles
            // the script below.
            CSScriptLibrary.CSScript.EvaluatorConfig.Engine =
                CSScriptLibrary.EvaluatorEngine.CodeDom;

            // Declared dynamic because the script class exists only after compilation; calls on it
            // are bound at run time.
            dynamic artDat;
            try
            {
                // Das C#-Script für die Artikel-Daten wird mit Hilfe des CSScriptLibrary-Pakets für das .NET-Framework zur Laufzeit "kompiliert" und protokolliert (LogMsg)
                artDat = CSScriptLibrary.CSScript.Evaluator.LoadCode(
                        @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public SelectlineConnector.Models.Artikel BearbeiteDaten(int zaehler, SelectlineConnector.Models.Artikel artikelDaten, SelectlineConnector.Models.ArtikelZusatzinfos artikelZusatzinfos, brideTor.Models.Std.Artikel y42Artikel)
                {
" + Settings.ScriptArtikelSL + @"
                    return artikelDaten;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }"
                    );

            }
            catch (csscript.CompilerException)
            {
                // A compile error in the user script ends the import before any source data is
                // read. The notice is sent only while the stored sl_script_fehlerhaft flag reads
                // "0"; the flag is then set to "1" (with the extra argument 60), so repeated
                // failing runs do not resend it while the flag is stored.
                if (LeseDaten(Settings.ModulKennungOptionen + ".ImportiereArtikel.Fehler", "sl_script_fehlerhaft", "0") == "0")
                {
                    Nachricht.SendeNachrichtAnGruppe(null, "zaltetix für SelectLine", Settings.EmpfaengerBenachrichtigungen, "Problem beim Import der Artikel,Lieferanten und Marken aufgetreten", "Das Artikel-Daten Skript ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des Connectors für SelectLine und bearbeiten Sie es dort.\n\n", true);
                    SchreibeDaten(Settings.ModulKennungOptionen + ".ImportiereArtikel.Fehler", "sl_script_fehlerhaft", "1", 60);
                }
                return;
            }

            // Verbindung zur Selectline-Datenbank öffnen
            SqlConnection mssqlcon;

            // The database name is "SL_M" plus the mandate, e.g. mandate "001" gives SL_M001.
            // Windows authentication adds Trusted_Connection and MARS; otherwise the user and
            // password from Settings are placed in the string.
            if (Settings.SqlWindowsAuth == true)
            {
                mssqlcon = new SqlConnection(("SERVER=" + Fakt.SQLServer + ";Database=SL_M" + mandant + ";Trusted_Connection=True;MultipleActiveResultSets=True"));
            }
            else
            {
                mssqlcon = new SqlConnection(("SERVER=" + Fakt.SQLServer + ";Database=SL_M" + mandant + ";User Id=" + Settings.SqlBenutzer + ";Password=" + Settings.SqlKennwort + ";"));
            }
            // SQLServer-Verbindung öffnen
            mssqlcon.Open();

            // Artikel mit allen Preisen, Rabatten, Lagerbestand, Langtext, Steuer, Hersteller einlesen
            string strQuery = @"SELECT ART.ART_ID, ART.Artikelnummer, ART.Artikelgruppe, ART.EANNummer, ART.SSVerkauf, ART.Bezeichnung, ART.Zusatz, ART.Matchcode, ART.Mengeneinheit, ART.Preismengeneinheit, ART.Preismengenfaktor, ART.Preisverweis, ART.Preiseinheit,Hersteller.Anzeigename as Herstellername, ART.Hersteller as Herstellernummer, Lieferant.Anzeigename as Lieferantenname, ART.Lieferant as Lieferantennummer, ART.HstArtikelnummer, ART.Lieferant, ART.FreierText1, ART.FreierText2, ART.FreieZahl1, ART.FreieZahl2, ART.FreieZahl3, ART.FreieZahl4, ART.FreiesDatum1, ART.FreiesDatum2, ART.FreiesKennzeichen1, ART.FreiesKennzeichen2, ART.FreiesKennzeichen3, ART.FreiesKennzeichen4, ART.ShopAktiv, ART.Rabattfaehig, ART.Inaktiv, Langtext.TEXT as Langtext FROM ART LEFT JOIN Liefer Lieferant ON ART.Lieferant=Lieferant.Nummer LEFT JOIN Liefer Hersteller ON ART.Hersteller=Hersteller.Nummer LEFT JOIN TEXT Langtext ON 'AI' + ART.Artikelnummer=Langtext.BLOBKEY";

            // Dapper's Query buffers by default, so every article and price row is in memory
            // before the connection closes below. The loop then reopens the same SqlConnection as
            // needed.
            var artikelEnum = mssqlcon.Query<Models.Artikel>(strQuery);
            var preise = mssqlcon.Query<Preisdaten>("SELECT Artikelnummer, Preistyp, TypNummer, Menge, BisDatum, Preis, Mengenstaffel, Kalkulationswert FROM ARPREIS");
            mssqlcon.Close();
            DateTime datenStand;
            // One timestamp for the whole run. Every row written or confirmed gets it, and
            // DelDaten later deletes this import's rows with any other value, so it must be taken
            // once, before the loop.
            datenStand = DateTime.UtcNow;
            // Counter passed to the script. It starts at 1 and rises only after an article with an
            // Artikelgruppe has been written completely, so skipped or failed articles reuse the
            // same number.
            int zaehler = 1;
            foreach (var artikel in artikelEnum)
            {
                var localArtikel = artikel;
                // Selectline-Artikel wurde bereits früher importiert?
                var dbArt = connectionMain.GetList<brideTor.Models.Std.Artikel>(new { import_kennung = Settings.ModulKennungOptionen, import_id = localArtikel.ART_ID.ToString() });
                // Both variables come from the same lookup. When no stored article exists they
                // become two separate new instances; the script receives skriptArtikel, while only
                // y42Artikel is filled and saved below.
                brideTor.Models.Std.Artikel skriptArtikel = dbArt.FirstOrDefault();
                brideTor.Models.Std.Artikel y42Artikel = dbArt.FirstOrDefault();

                if (skriptArtikel == null)
                {
                    skriptArtikel = new brideTor.Models.Std.Artikel();
                    y42Artikel = new brideTor.Models.Std.Artikel();
                }
                // The connection is opened and closed around each block of source queries. Every
                // path through the loop must leave it closed, because Open on an already open
                // SqlConnection throws.
                mssqlcon.Open();
                // Optional extra SQL from the options. It receives @ArtikelId and must return
                // exactly one row, since QuerySingle throws on zero or several rows. On error the
                // default ArtikelZusatzinfos is kept and the message goes to the log.
                var zusatzQuery = Option.LeseOption(Settings.ModulKennungOptionen + ".ZusatzfelderSql", "");
                var artZusatzInfos = new ArtikelZusatzinfos();
                if (!String.IsNullOrWhiteSpace(zusatzQuery))
                {
                    try
                    {
                        artZusatzInfos = mssqlcon.QuerySingle<ArtikelZusatzinfos>(zusatzQuery, new { ArtikelId = localArtikel.ART_ID });
                    }
                    catch (Exception e)
                    {
                        Log("Die Selectline-Artikel Zusatzinfo SQL-Abfrage hat einen Laufzeitfehler verursacht.\n\n" + e.Message + "\n\nBitte gehen Sie in die Einstellungen des SelectlineConnectors und bearbeiten Sie es dort.");
                    }
                }
                mssqlcon.Close();
                // C#-Anwenderskript-Ausführung in gesichertem Bereich (try-catch)
                try
                {
                    // Globale Variable wird in das Script reingegeben
                    artDat.LogMsg = LogMsg;

                    // Die Artikeldaten + Zusatzinfo + Zählervariable wird an den Anwender übergeben und das Objekt wird verändert zurückgegeben.
                    // Das Script kann Artikelpreise, Bestand anpassen und verändern. Der Artikel könnte auch gelöscht werden!
                    localArtikel = artDat.BearbeiteDaten(zaehler, localArtikel, artZusatzInfos, skriptArtikel);

                    // Variable mit Global Scope Log wird aus dem Script ausgelesen und gefüllt
                    LogMsg = artDat.LogMsg;

                }
                catch (Exception e)
                {
                    // If the script throws, localArtikel keeps the unmodified source article,
                    // which is still imported. The LogMsg read-back is skipped as well, so
                    // anything the script logged during this call is lost and this message is
                    // logged instead.
                    Log("Das Selectline-Artikel Skript hat einen Laufzeitfehler verursacht.\n\n" + e.Message + "\n\nBitte gehen Sie in die Einstellungen des SelectlineConnectors und bearbeiten Sie es dort.");
                }
                // A null result from the script drops the article from this run. It is not saved,
                // keeps its old import_stand, and DelDaten removes a previously imported copy at
                // the end.
                if (localArtikel != null)
                {
                    // Varianten/übergeordneter Artikel
                    var QueryVarianten = @"SELECT Variantenartikel FROM ART WHERE ART_ID = @ArtikelId";

                    // SelectLine-Artikelpreise
                    mssqlcon.Open();

                    // Lagerbestand des Artikels
                    var artikelBestand = mssqlcon.QuerySingle<ArtikelBestand>("SELECT SUM([Bestand]) as Bestand FROM SL_vLagerbestand WHERE Artikelnummer = @Artikelnummer", new { Artikelnummer = localArtikel.Artikelnummer });

                    string parentArticle = null;

                    try
                    {
                        // Reads ART.Variantenartikel. A NULL column yields null, meaning the
                        // article is not a variant. When a value is set, prices and discounts are
                        // looked up under the parent's article number.
                        parentArticle = mssqlcon.QuerySingle<string>(QueryVarianten, new { ArtikelId = localArtikel.ART_ID });
                    }
                    catch (Exception e)
                    {
                        Log("Der SQL Query für den übergeordneten Artikel hat einen Laufzeitfehler verursacht.\n\n" + e.Message + "\n\nBitte gehen Sie in die Einstellungen des SelectlineConnectors und bearbeiten Sie es dort.");
                    }
                    var PreisArtikelNummer = localArtikel.Artikelnummer;
                    if (parentArticle != null)
                        PreisArtikelNummer = parentArticle;

                    // For each quantity (Menge), keeps the rows with the latest VonDatum, compared
                    // to the minute, and builds a quantity → price map. Example: (1, 9.99, older),
                    // (1, 8.99, newer) and (10, 8.50) give {1: 8.99, 10: 8.50}. If two different
                    // prices remain for one quantity, ToDictionary throws and the run ends.
                    var artikelPreise = mssqlcon.Query<Models.ArtikelPreis>(@"SELECT DISTINCT ap1.Menge as mengeBis, ap1.Preis, ap1.VonDatum FROM ARPREIS ap1 WHERE ap1.Artikelnummer = @Artikelnummer AND FORMAT(CAST(ap1.VonDatum as datetime), 'yyyy-MM-dd hh:mm') = (SELECT FORMAT(CAST(MAX(ap2.VonDatum) as datetime), 'yyyy-MM-dd hh:mm') FROM ARPReis ap2 WHERE ap2.Artikelnummer = @Artikelnummer AND ap1.Menge = ap2.Menge) ORDER BY ap1.VonDatum", new { Artikelnummer = PreisArtikelNummer }).ToDictionary(pair => pair.mengeBis, pair => pair.preis);
                    // Sorted by quantity so it can be compared with the stored tiers by
                    // Tools.SindDictionariesGleich and inserted in ascending order.
                    var preislistenLieferant = new SortedDictionary<float, float>(artikelPreise);

                    // SelectLine-Artikelrabatte
                    var artikelRabatte = new Dictionary<float, Tuple<float, float>>();

                    // Discounts are read only when the option holds a discount group id and the
                    // article is discountable; Convert.ToInt32 throws on a non-numeric id. A row
                    // matches either a group discount (Rabattyp 2, by Artikelgruppe) or an article
                    // discount (Rabattyp 1, by number). Each tier becomes AbMenge → (0, Rabatt),
                    // and Item2 is later passed as the percent argument of
                    // VerknuepfeRabattStaffel.
                    var rabattstaffelId = Option.LeseOption(Settings.ModulKennungOptionen + ".Preisliste1.RabattstaffelId");
                    if (rabattstaffelId != null && localArtikel.Rabattfaehig == true)
                    {
                        int id = Convert.ToInt32(rabattstaffelId);
                        artikelRabatte = mssqlcon.Query<Models.ArtikelRabatt>(@"SELECT AbMenge, m.Rabatt as wert FROM MENGRABP m JOIN RABGRUP r ON r.Mengenrabatt = m.Mengenrabatt WHERE (( r.Rabattyp = 2 AND r.Nummer = @artikelgruppe ) OR ( r.Rabattyp = 1 AND r.Nummer = @artikelnummer )) AND Rabattgruppe = @rabattgruppe", new { artikelnummer = PreisArtikelNummer, artikelgruppe = localArtikel.Artikelgruppe, rabattgruppe = id }).ToDictionary(pair => pair.abMenge, pair => new Tuple<float, float>(0, pair.wert));
                    }

                    var rabattstaffelnLieferant = new SortedDictionary<float, Tuple<float, float>>(artikelRabatte);

                    // SelectLine-Artikelbild einlesen

                    var artikelBilder = mssqlcon.Query<byte[]>(@"SELECT Bild FROM BILD WHERE Blobkey = @artikelnummer", new { artikelnummer = "AR" + localArtikel.Artikelnummer });

                    // Artikel ohne Steuerschlüssel werden NICHT von zaltetix angelegt, sondern ignoriert
                    if (localArtikel.SSVerkauf == null || localArtikel.SSVerkauf == "")
                    {
                        // Closing before continue leaves the connection closed for the next
                        // iteration's Open. An article without a tax code that was imported
                        // earlier keeps its old import_stand and is deleted by DelDaten.
                        mssqlcon.Close();
                        continue;
                    }


                    // Reads the tax rate valid today for the code. QuerySingle throws if no row or
                    // more than one row matches, which aborts the whole run.
                    float selectlineMwst = mssqlcon.QuerySingle<float>(@"SELECT Steuer FROM USDETAIL WHERE GueltigBis > GETDATE() AND GueltigAb <= GETDATE() AND Steuercode = @Steuercode", new { Steuercode = localArtikel.SSVerkauf });

                    // Artikel ohne Preise in Selectline werden NICHT von zaltetix angelegt, sondern ignoriert
                    if (preislistenLieferant?.Count() == 0)
                    {
                        // Same closing rule as above. An article without price tiers that was
                        // imported earlier is deleted by DelDaten at the end.
                        mssqlcon.Close();
                        continue;
                    }

                    // Falls es einen übergeordneten Artikel (Variantenbildung) in Selectline gibt, müssen wir den zaltetix-aktuellen Artikel in zaltetix als Variante anlegen. Also bestimmten wir hier den Varianten-Artikel im zaltetix-System

                    if (parentArticle != null)
                    {
                        try
                        {
                            // The parent must already exist in the target with this
                            // import_kennung. QuerySingle throws when it is missing or duplicated,
                            // and the empty catch then leaves VarianteVonId unchanged, so a parent
                            // written later is only linked on a following run.
                            var parentArtikel = connectionMain.QuerySingle<brideTor.Models.Std.Artikel>("SELECT * FROM std.artikel WHERE artikelnummer = @Artikelnummer AND import_kennung = @Kennung", new { Artikelnummer = parentArticle, Kennung = Settings.ModulKennungOptionen });

                            y42Artikel.VarianteVonId = parentArtikel.Id;
                        }
                        catch
                        {
                            // Übergeordneter Artikel nicht vorhanden
                        }
                    }

                    // Variantenmerkmale im Selectline-Artikel ermitteln und ins zaltetix übertragen (String Array mit Merkmals-Auspr. wird als String mit Pipe | separiert und in zaltetix übertragen

                    if (parentArticle != null)
                    {
                        // For a variant, takes the value names (Typ 'A') of its features, sorted
                        // by feature name and joined with '|'; for example, values Rot and XL give
                        // "Rot|XL". No rows leave Varianten unchanged.
                        var QueryMerkmale = @"SELECT a.Bezeichnung FROM ARTVARI v JOIN MERKMAL m ON m.MERKMAL_ID = IdMerkmal JOIN MERKMALD a ON v.IdAuspraegung = a.MERKMALD_ID WHERE Artikelnummer = @Artikelnummer AND Typ = 'A' ORDER BY m.Bezeichnung asc";

                        var VarianteAusMerkmal = mssqlcon.Query<SelectlineConnector.Models.MerkmalOption>(QueryMerkmale, new { Artikelnummer = localArtikel.Artikelnummer });
                        bool first = true;
                        string merkmale = "";
                        foreach (var merkmal in VarianteAusMerkmal)
                        {
                            if (!first) merkmale += "|";
                            merkmale += merkmal.Bezeichnung;
                            first = false;
                        }
                        if (merkmale != "")
                            y42Artikel.Varianten = merkmale;
                    }
                    else
                    {
                        // For a non-variant, takes the distinct feature names (Typ 'S') in
                        // alphabetical order and joins them the same way, e.g. "Farbe|Größe".
                        var QueryMerkWert = @"SELECT Bezeichnung FROM ARTVARI JOIN MERKMAL ON IdMerkmal = MERKMAL_ID WHERE Artikelnummer = @Artikelnummer AND Typ = 'S' group by Bezeichnung order by Bezeichnung asc";
                        var VarianteAusMerkWert = mssqlcon.Query<SelectlineConnector.Models.Merkmal>(QueryMerkWert, new { Artikelnummer = localArtikel.Artikelnummer });
                        bool first = true;
                        string merkWerte = "";
                        foreach (var merkWert in VarianteAusMerkWert)
                        {
                            if (!first) merkWerte += "|";
                            merkWerte += merkWert.Bezeichnung;
                            first = false;
                        }
                        if (merkWerte != "")
                            y42Artikel.Varianten = merkWerte;
                    }

                    // Must be closed here, because HandleHersteller opens the same connection
                    // itself when it queries a manufacturer.
                    mssqlcon.Close();
                    // Standard-Werte in DB-Artikel schreiben
                    y42Artikel.ImportKennung = Settings.ModulKennungOptionen;
                    y42Artikel.ImportId = localArtikel.ART_ID.ToString();
                    // Kennung, id and datenStand mark the article as part of this import and this
                    // run. They are set again below, just before saving.
                    y42Artikel.ImportStand = datenStand;

                    // Marke-Importdatensatz anlegen
                    y42Artikel.MarkeId = HandleHersteller(localArtikel.Herstellernummer, datenStand, mssqlcon);

                    // Lieferant-Importdatensatz anlegen
                    brideTor.Models.Std.Lieferant y42Lieferant;
                    // Resolves the supplier, and the supplier's own brand, after the manufacturer
                    // brand. The Kennung of the returned supplier also names the image subfolder
                    // below.
                    y42Lieferant = SpeichereLieferantUndMarke(localArtikel, datenStand);

                    // Artikel-Lieferant-Verknüpfung im zaltetix-System anlegen
                    y42Artikel.HauptlieferantId = y42Lieferant.Id;

                    y42Artikel.Artikelnummer = localArtikel.Artikelnummer;
                    y42Artikel.ArtikelnummerHersteller = localArtikel.HstArtikelnummer;
                    // Keeps a null EAN as null, keeps a valid GTIN, and replaces an invalid one
                    // with an empty string.
                    y42Artikel.Gtin = (localArtikel.EANNummer == null || Tools.IstGTINKorrekt(localArtikel.EANNummer)) ? localArtikel.EANNummer : "";
                    y42Artikel.Bezeichnung = localArtikel.Bezeichnung;
                    y42Artikel.Zusatz = localArtikel.Zusatz;
                    y42Artikel.Langtext = localArtikel.Langtext;
                    y42Artikel.Preiseinheit = Convert.ToDecimal(localArtikel.Preiseinheit);

                    // Maps the tax rate to a code: 0 gives 0, below 15 gives 2, anything else
                    // gives 1. For example, 7 gives 2 and 19 gives 1.
                    if (selectlineMwst == 0)
                    {
                        y42Artikel.SteuersatzKennung = 0;
                    }
                    else if (selectlineMwst < 15)
                    {
                        y42Artikel.SteuersatzKennung = 2;
                    }
                    else
                    {
                        y42Artikel.SteuersatzKennung = 1;
                    }
                    y42Artikel.Gewicht = Convert.ToDecimal(localArtikel.Gewicht);

                    // Minimum stock comes from the optional extra query; without a value it is 0.
                    if (artZusatzInfos.mindestbestand != null)
                    {
                        y42Artikel.Mindestbestand = Convert.ToDecimal(artZusatzInfos.mindestbestand);
                    }
                    else
                    {
                        y42Artikel.Mindestbestand = Convert.ToDecimal(0);
                    }

                    // Nur Artikel mit Artikelgruppe werden mit Freifeldern, Bildern, Preisen, Rabatten und Bestand übernommen.
                    if (localArtikel.Artikelgruppe != null)
                    {
                        // Articles with a null Artikelgruppe are never saved, so an earlier
                        // imported copy keeps its old import_stand and is deleted at the end of
                        // the run. Their manufacturer brand, supplier and supplier brand were
                        // already saved above.
                        y42Artikel.ArtikelgruppeKennung = localArtikel.Artikelgruppe;

                        y42Artikel.Info_1 = localArtikel.info1;
                        y42Artikel.Info_2 = localArtikel.info2;
                        y42Artikel.Info_3 = localArtikel.info3;
                        y42Artikel.Info_4 = localArtikel.info4;
                        y42Artikel.Info_5 = localArtikel.info5;
                        y42Artikel.Info_6 = localArtikel.info6;
                        y42Artikel.Info_7 = localArtikel.info7;
                        y42Artikel.Info_8 = localArtikel.info8;
                        y42Artikel.Info_9 = localArtikel.info9;
                        y42Artikel.Info_10 = localArtikel.info10;
                        y42Artikel.Info_11 = localArtikel.info11;
                        y42Artikel.Info_12 = localArtikel.info12;
                        y42Artikel.Info_13 = localArtikel.info13;
                        y42Artikel.Info_14 = localArtikel.info14;
                        y42Artikel.Info_15 = localArtikel.info15;
                        y42Artikel.Info_16 = localArtikel.info16;
                        y42Artikel.Info_17 = localArtikel.info17;
                        y42Artikel.Info_18 = localArtikel.info18;
                        y42Artikel.Info_19 = localArtikel.info19;
                        y42Artikel.Info_20 = localArtikel.info20;

                        var id = y42Artikel.Id;
                        var check = y42Artikel.CheckSystemdienst;

                        y42Artikel.Id = id;
                        y42Artikel.ImportKennung = Settings.ModulKennungOptionen;
                        y42Artikel.ImportStand = datenStand;
                        y42Artikel.CheckSystemdienst = check;

                        try
                        {
                            // Id > 0 means the article came from the lookup and is updated.
                            // Otherwise Insert returns the new key, which the supplier, price,
                            // discount and stock links below need.
                            if (y42Artikel.Id > 0)
                            {
                                connectionMain.Update(y42Artikel);
                            }
                            else
                            {
                                y42Artikel.Id = (long)connectionMain.Insert(y42Artikel);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed write skips images, links and the counter for this article.
                            // The SqlConnection is already closed at this point, so continue keeps
                            // the loop's open/close rule.
                            Log("Beim Versuch, den Artikel " + y42Artikel.Artikelnummer + " " + y42Artikel.Bezeichnung + " in die DB zu schreiben ist folgender Fehler aufgetreten:\n\n" + e.Message + "\n\n");
                            continue;
                        }
                        // Anlegen / Überschreiben der JPEG-Bilder im Dateisystem im Unterverzeichnis "BildverzeichnisLieferant\Kennung" des Bildverzeichnisses

                        int bildId = 0;
                        foreach (var artikelBild in artikelBilder)
                        {
                            // Images are written only when the image root option is set. bildId
                            // numbers them 1, 2, ... per article, in query order.
                            if (!String.IsNullOrWhiteSpace(Option.LeseOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", "")))
                            {
                                bildId++;

                                var image = Image.FromStream(new MemoryStream(artikelBild), true);

                                // Scales the image to fit 535 × 278 with the aspect ratio kept;
                                // small images are scaled up too. Example 1070 × 400: faktor is 2,
                                // height 200 ≤ 278, result 535 × 200. Example 800 × 800:
                                // width-based height 535 exceeds 278, so faktor = 800/278 ≈ 2.88
                                // and the result is 278 × 278.
                                float originalHoehe = image.Height;
                                float originalBreite = image.Width;

                                // Ziel-Thumbnails passen in 535 x 278, das Seitenverhältnis bleibt erhalten
                                // Wir nehmen zunächst die Breite 535 an und verkleinern weiter, falls die Höhe dann 278 übersteigt
                                float faktor = originalBreite / 535;
                                if (originalHoehe / faktor > 278)
                                {
                                    faktor = originalHoehe / 278;
                                }
                                float thumbnailHoehe = originalHoehe / faktor;
                                float thumbnailBreite = originalBreite / faktor;

                                // The sizes are truncated to int before the thumbnail is made;
                                // e.g. 200 × 100 becomes 535 × 267.
                                byte[] artikelBildThumbnail = CreateImageThumbnail(artikelBild, (int)thumbnailBreite, (int)thumbnailHoehe);

                                if (!System.IO.Directory.Exists(Option.LeseOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", "") + "\\" + y42Lieferant.Kennung))
                                {
                                    System.IO.Directory.CreateDirectory(Option.LeseOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", "") + "\\" + y42Lieferant.Kennung);
                                }

                                // Path is root\supplier Kennung\cleaned article number_n.jpg. For
                                // example, article "A/1" of supplier "70001" with its first image
                                // gives root\70001\A_1_1.jpg.
                                string filename = (Option.LeseOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", "") + "\\" + y42Lieferant.Kennung + "\\" + BereinigeDateinamen(y42Artikel.Artikelnummer) + "_" + bildId + ".jpg");

                                // Bild nur neu schreiben, wenn es noch nicht vorhanden ist oder sich vom vorhandenen unterscheidet
                                bool bildneuErzeugen = true;
                                if (File.Exists(filename))
                                {
                                    // The existing file is decoded and re-encoded as JPEG, and
                                    // those bytes are compared with the new thumbnail bytes. The
                                    // file is rewritten only if they differ.
                                    using (Image prevImage = Image.FromFile(filename))
                                    {
                                        byte[] oldImage;
                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            prevImage.Save(ms, ImageFormat.Jpeg);
                                            oldImage = ms.ToArray();
                                        }
                                        // Falls oldimage und artikelbildthumbnail identisch sind, nicht neu erzeugen.
                                        if (oldImage.SequenceEqual(artikelBildThumbnail))
                                        {
                                            bildneuErzeugen = false;
                                        }
                                    }
                                }
                                if (bildneuErzeugen ) {
                                // Decodes the thumbnail bytes and saves them as JPEG under
                                // filename, replacing any existing file.
                                var img = Image.FromStream(new MemoryStream(artikelBildThumbnail), true);
                                img.Save(filename, ImageFormat.Jpeg);
                                
                                }
                            }
                        }

                        // Verknüpfung Artikel-Lieferant im zaltetix-System
                        VerknuepfeArtikelMitLieferant(localArtikel, y42Artikel, y42Lieferant, datenStand);

                        // Verknüpfung Artikel-Preisliste im zaltetix-System
                        var preisFromDb =
                            connectionMain.Query<brideTor.Models.Std.ArtikelPreislisteR>(@"SELECT preis.* FROM std.artikel_preislisten_r preis JOIN std.artikel ON artikel.id = preis.id_artikel WHERE artikel.artikelnummer = @Artikelnummer AND id_preisliste = @Preislisteid", new { Artikelnummer = localArtikel.Artikelnummer, Preislisteid = SelectlinePreislisteId() }).ToDictionary(pair => Convert.ToSingle(pair.Anzahl), pair => Convert.ToSingle(pair.Preis));
                        // Holds the stored tiers for this article number in the master price list
                        // as quantity → price, sorted like the source tiers so the two can be
                        // compared.
                        var derFromDb = new SortedDictionary<float, float>(preisFromDb);

                        // Unchanged tiers only get the new import_stand, which keeps them through
                        // DelDaten. Changed tiers are deleted and reinserted from the source in
                        // one transaction on connectionTools, so a failure leaves the old set in
                        // place.
                        if (Tools.SindDictionariesGleich(preislistenLieferant, derFromDb))
                        {
                            connectionMain.Query(@"UPDATE std.artikel_preislisten_r SET import_stand = @Datenstand WHERE id_artikel = @ArtikelId AND id_preisliste = @PreislistenId AND import_kennung = @Importkennung", new { Datenstand = datenStand, ArtikelId = y42Artikel.Id, PreislistenId = SelectlinePreislisteId(), Importkennung = Settings.ModulKennungOptionen });
                        }
                        else
                        {
                            using (var tr = connectionTools.BeginTransaction())
                            {
                                connectionTools.DeleteList<brideTor.Models.Std.ArtikelPreislisteR>(new { IdArtikel = y42Artikel.Id, IdPreisliste = SelectlinePreislisteId() }, tr);
                                foreach (var anzahlPreisPair in preislistenLieferant)
                                {
                                    VerknuepfeArtikelMitPreisListe(anzahlPreisPair.Key, anzahlPreisPair.Value, y42Artikel, SelectlinePreislisteId(), datenStand, tr);
                                }
                                tr.Commit();
                            }
                        }

                        // Verknüpfung Artikel-Rabattstaffel im zaltetix-System
                        var rabattFromDb =
                            connectionMain.Query<brideTor.Models.Std.ArtikelRabatt>(@"SELECT rabatt.* FROM std.artikel_rabatte rabatt JOIN std.artikel ON artikel.id = rabatt.id_artikel WHERE artikel.artikelnummer = @artikelnummer", new { artikelnummer = localArtikel.Artikelnummer }).ToDictionary(pair => Convert.ToSingle(pair.Anzahl), pair => new Tuple<float, float>(Convert.ToSingle(pair.Wert), 0));
                        // Stored discounts map quantity → (Wert, 0), while the source side maps
                        // quantity → (0, discount). SindDictionariesGleich decides between
                        // refreshing import_stand and rebuilding the tiers.
                        var derRabFromDb = new SortedDictionary<float, Tuple<float, float>>(rabattFromDb);

                        if (Tools.SindDictionariesGleich(rabattstaffelnLieferant, derRabFromDb))
                        {
                            connectionMain.Query(@"UPDATE std.artikel_rabatte SET import_stand = @Datenstand WHERE id_artikel = @ArtikelId AND id_preisliste = @PreislistenId AND import_kennung = @Importkennung", new { Datenstand = datenStand, ArtikelId = y42Artikel.Id, PreislistenId = SelectlinePreislisteId(), Importkennung = Settings.ModulKennungOptionen });
                        }
                        else
                        {
                            using (var tr = connectionTools.BeginTransaction())
                            {
                                // The delete removes every discount row of the article, without
                                // filtering by price list, before the tiers are inserted again.
                                // VerknuepfeRabattStaffel skips tiers whose two values are both
                                // zero.
                                connectionTools.DeleteList<brideTor.Models.Std.ArtikelRabatt>(new { IdArtikel = y42Artikel.Id }, tr);
                                foreach (var anzahlPreisPair in rabattstaffelnLieferant)
                                {
                                    VerknuepfeRabattStaffel(anzahlPreisPair.Key, anzahlPreisPair.Value.Item2, anzahlPreisPair.Value.Item1, y42Artikel, SelectlinePreislisteId(), datenStand, tr);
                                }
                                tr.Commit();
                            }
                        }

                        // Verknüpfung Artikel-Lager im zaltetix-System
                        VerknuepfeArtikelMitLager(artikelBestand, y42Artikel, SelectlineLagerId(), datenStand);

                        // Reached only after the article and its links were written; this is the
                        // single place the script counter advances.
                        zaehler++;
                    }
                }
            }

            // Entfernen von nicht (mehr) aktuellen Artikel/Marken/Lieferant-Daten im zaltetix-System
            DelDaten("marken", datenStand);
            // Brands and suppliers count as current once any article saved them this run, even if
            // that article was later skipped for a missing Artikelgruppe.
            DelDaten("lieferanten", datenStand);
            DelDaten("artikel", datenStand);
            DelDaten("artikel_lieferanten_r", datenStand);
            DelDaten("artikel_lager_r", datenStand);
            // The cleanup runs only when the article loop finished without an exception. Discount
            // rows are not part of this list.
            DelDaten("artikel_preislisten_r", datenStand);
        }
        /// <summary>
        /// Ersetzt alle in Dateinamen ungültigen Zeichen durch einen Unterstrich
        /// </summary>
        /// <param name="dateiname"></param>
        /// <returns></returns>
        public string BereinigeDateinamen(string dateiname)
        {
            // Example: "A/B:1?" becomes "A_B_1_". A null name throws on the first Replace.
            dateiname = dateiname.Replace('/', '_');
            dateiname = dateiname.Replace('\\', '_');
            dateiname = dateiname.Replace(':', '_');
            dateiname = dateiname.Replace('*', '_');
            dateiname = dateiname.Replace('?', '_');
            dateiname = dateiname.Replace('"', '_');
            dateiname = dateiname.Replace('<', '_');
            dateiname = dateiname.Replace('>', '_');
            dateiname = dateiname.Replace('|', '_');
            return dateiname;
        }


        /// <summary>
        /// Fits the image into a maxWidth × maxHeight bitmap with its aspect ratio kept and centres
        /// it, leaving the rest of the bitmap unpainted. Example: 1000 × 500 into 535 × 278 gives
        /// ratios 0.535 and 0.556, so 0.535 is used and the image is drawn at 535 × 267, at x 0, y
        /// 6.
        /// </summary>
        public Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            var ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            var newImage = new Bitmap(maxWidth, maxHeight);

            using (var graphics = Graphics.FromImage(newImage))
            {
                int y = (maxHeight / 2) - (newHeight / 2);
                int x = (maxWidth / 2) - (newWidth / 2);
                graphics.DrawImage(image, x, y, newWidth, newHeight);
            }

            return newImage;
        }

        /// <summary>
        /// Produces a JPEG of exactly width × height without adjusting the aspect ratio, so callers
        /// pass proportional sizes as ImportiereSelectlineArtikel does. The abort callback always
        /// returns false because GetThumbnailImage requires a delegate.
        /// </summary>
        public byte[] CreateImageThumbnail(byte[] image, int width = 50, int height = 50)
        {
            using (var ms = new MemoryStream(image))
            {
                Image thumb = Image.FromStream(ms).GetThumbnailImage(width, height, () => false, IntPtr.Zero);

                using (var thumbMs = new MemoryStream())
                {
                    thumb.Save(thumbMs, ImageFormat.Jpeg);
                    return thumbMs.GetBuffer();
                }
            }
        }
        /// <summary>
        /// Die einzige Lagereinheit, die in zaltetix vorgesehen ist, ist das Lager mit der Nummer "master" wie Master-Lager
        /// </summary>
        /// <returns>Die Lager-ID des Master-Lagers wird mit dem Import synchronisiert, der anderen Lager bleiben als Sperrlager vollkommen unberührt vom Import.</returns>
        private long SelectlineLagerId()
        {
            // Finds or creates the warehouse with import_id "master" for this import and saves it
            // only when something changed: a new record, or HatAutomatik switched from 1 to 0. It
            // gets no ImportStand, and its table is not in the cleanup list.
            var lagerSpeichern = false;
            var lager = connectionTools.GetList<brideTor.Models.Std.Lager>(new { import_kennung = Settings.ModulKennungOptionen, import_id = "master" }).FirstOrDefault();

            if (lager == null)
            {
                lagerSpeichern = true;
                lager = new brideTor.Models.Std.Lager()
                {
                    ImportKennung = Settings.ModulKennungOptionen,
                    ImportId = "master",
                    Name = "Selectline Warenwirtschaft",
                    Bemerkung = @"Dieses Lager wurde von zaltetix für SelectLine angelegt. Der Warenbestand, den Selectline übermittelt, wird mit diesem Lager synchronisiert. Sie dürfen dieses Lager frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie es löschen, wird es automatisch wieder neu angelegt."
                };
            }
            // An automatic flag of 1 is reset to 0 and written back on each call.
            if (lager.HatAutomatik == 1)
            {
                lagerSpeichern = true;
                lager.HatAutomatik = 0;
            }
            if (lagerSpeichern)
            {
                if (lager.Id == 0)
                {
                    lager.Id = (long)connectionTools.Insert(lager);
                }
                else
                {
                    connectionTools.Update(lager);
                }
            }
            return lager.Id;
        }


        /// <summary>
        /// Die einzige Preisliste, die in zaltetix vorgesehen ist, ist die Preisliste mit der Nummer "master" wie Master-Liste
        /// </summary>
        /// <returns> Die Preislisten-ID des Master-Preisliste wird mit dem Import synchronisiert, der anderen Preislisten bleiben als Sperrlisten vollkommen unberührt vom Import.</returns>
        private long SelectlinePreislisteId()
        {
            // Same find-or-create for the master price list. It is called several times per
            // article, each call does a lookup, and only a call that finds no list inserts one.
            var liste = connectionTools.GetList<brideTor.Models.Std.Preisliste>(new { import_kennung = Settings.ModulKennungOptionen, import_id = "master" }).FirstOrDefault();

            if (liste == null)
            {
                liste = new brideTor.Models.Std.Preisliste()
                {
                    ImportKennung = Settings.ModulKennungOptionen,
                    ImportId = "master",
                    Name = "Selectline Warenwirtschaft",
                    Bemerkung = @"Diese Preisliste wurde von brarevex für SelectLine angelegt. Der Preis, den SelectLine übermittelt, wird mit dieser Preisliste synchronisiert. Sie dürfen diese Preisliste frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie sie löschen, wird sie automatisch wieder neu angelegt."
                };
                liste.Id = (long)connectionTools.Insert(liste);
            }
            return liste.Id;
        }
        /// <summary>
        /// Verknüpft den SelectLine-Artikel mit seinem Lieferanten im zaltetix-System
        /// </summary>
        /// <param name="artikel"></param>
        /// <param name="dbArt"></param>
        /// <param name="dbLief"></param>
        /// <param name="datenStand"></param>
        private void VerknuepfeArtikelMitLieferant(
           SelectlineConnector.Models.Artikel artikel, 
            brideTor.Models.Std.Artikel dbArt,
             brideTor.Models.Std.Lieferant dbLief, 
            DateTime datenStand)
        {
            // A supplier link is saved when it is new, or refreshed when it already belongs to
            // this import. A link between the same article and supplier owned by another import is
            // left unchanged and is not touched by this import's cleanup.
            var speichern = false;
            var neuerArtikelLieferantZusammenhang =
            connectionTools.GetList<brideTor.Models.Std.ArtikelLieferantR>(new { IdArtikel = dbArt.Id, IdLieferant = dbLief.Id }).FirstOrDefault();
            if (neuerArtikelLieferantZusammenhang == null)
            {
                // ImportId joins the article and supplier ids, e.g. "42~7".
                neuerArtikelLieferantZusammenhang = new ArtikelLieferantR()
                {
                    ImportKennung = Settings.ModulKennungOptionen,
                    ImportId = (dbArt.Id).ToString() + @"~" + (dbLief.Id).ToString(),
                    ImportStand = datenStand,
                    IdArtikel = dbArt.Id,
                    IdLieferant = dbLief.Id,
                    ArtikelNummerLieferant = artikel.Artikelnummer,
                };
                speichern = true;
            }
            else if (neuerArtikelLieferantZusammenhang.ImportKennung == Settings.ModulKennungOptionen)
            {
                speichern = true;
                neuerArtikelLieferantZusammenhang.ImportStand = datenStand;
            }
            if (speichern)
            {
                if (neuerArtikelLieferantZusammenhang.Id == 0)
                {
                    try
                    {
                        // Insert errors are ignored, so a failed link only shows up as a missing
                        // row.
                        neuerArtikelLieferantZusammenhang.Id = (long)connectionTools.Insert(neuerArtikelLieferantZusammenhang);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    connectionTools.Update(neuerArtikelLieferantZusammenhang);
                }
            }
        }

        /// <summary>
        /// Legt die Marke zum Hersteller des SelectLine-Artikels im zaltetix-System an bzw. aktualisiert sie
        /// </summary>
        /// <param name="herstellernummer"></param>
        /// <param name="datenStand"></param>
        /// <param name="mssqlcon"></param>
        /// <returns></returns>
        private long HandleHersteller(string herstellernummer, DateTime datenStand, SqlConnection mssqlcon)
        {
            // An empty manufacturer number becomes "1", which stands for the brand named
            // Eigenmarke and needs no source lookup.
            if (herstellernummer == null || herstellernummer.Trim() == "")
            {
                herstellernummer = "1";
            }

            // Markenname ist in der aktuellen Stamm-Übermittlung enthalten?
            if (MarkenCache.TryGetValue(herstellernummer, out long markenId)) return markenId;

            // Marke bereits früher von zaltetix importiert?
            var dbMarke = connectionTools.GetList<brideTor.Models.Std.Marke>(new { import_kennung = Settings.ModulKennungOptionen, import_id = herstellernummer }).FirstOrDefault();

            SelectlineConnector.Models.Lieferant selectlineLieferant;
            if (herstellernummer == "1")
            {
                selectlineLieferant = new Models.Lieferant()
                {
                    Herstellernummer = "1",
                    Name = "Eigenmarke"
                };
            }
            else
            {
                // The caller keeps the SqlConnection closed at this point, and this method opens
                // and closes it itself. QuerySingle throws unless exactly one Liefer row matches,
                // which aborts the import.
                mssqlcon.Open();
                // Der Selectline-Hersteller ist in der Tabelle "Liefer" gespeichert
                var strQueryM = @"SELECT Nummer as Herstellernummer, Firma as Name FROM Liefer WHERE Nummer = @herstellernummer";
                selectlineLieferant = mssqlcon.QuerySingle<SelectlineConnector.Models.Lieferant>(strQueryM, new { herstellernummer = herstellernummer });
                mssqlcon.Close();
            }
            if (dbMarke == null)
            {
                dbMarke = new brideTor.Models.Std.Marke();
            }
            // The brand's import_id is the plain manufacturer number, e.g. "70001".
            // SpeichereLieferantUndMarke uses the "~#~" form instead, so both kinds of brand can
            // exist for one number.
            dbMarke.ImportKennung = Settings.ModulKennungOptionen;
            dbMarke.ImportId = selectlineLieferant.Herstellernummer;
            dbMarke.ImportStand = datenStand;
            dbMarke.Name = selectlineLieferant.Name;
            // Id 0 means a new brand. Insert returns the key that becomes the article's MarkeId.
            if (dbMarke.Id == 0)
            {
                dbMarke.Id = (long)connectionTools.Insert(dbMarke);
            }
            else
            {
                connectionTools.Update(dbMarke);
            }

            return dbMarke.Id;

        }

        /// <summary>
        /// Wir übergeben den Lieferanten bad-boy-mäßig ins zaltetix-System
        /// </summary>
        /// <param name="artikel"></param>
        /// <param name="datenStand"></param>
        /// <returns></returns>
        private brideTor.Models.Std.Lieferant SpeichereLieferantUndMarke(SelectlineConnector.Models.Artikel artikel, DateTime datenStand)
        {
            string selectlineLieferantennummer;
            string selectlineLieferantenname;
            // The supplier number and name come from the article's supplier, otherwise from its
            // manufacturer, otherwise from the fixed "eigenmarke"/"Eigenmarke".
            if (artikel.Lieferantennummer != null && artikel.Lieferantennummer.Length > 0)
            {
                selectlineLieferantennummer = artikel.Lieferantennummer;
                selectlineLieferantenname = artikel.Lieferantenname;
            }
            else
            {
                selectlineLieferantennummer = artikel.Herstellernummer;
                selectlineLieferantenname = artikel.Herstellername;
            }
            // setzt "Eigenmarke" als Lieferant, wenn weder Lieferanten- noch Herstellernummer vorhanden ist.
            if (selectlineLieferantennummer == null || selectlineLieferantennummer.Trim() == "")
            {
                selectlineLieferantennummer = "eigenmarke";
                selectlineLieferantenname = "Eigenmarke";
            }

            // Lieferant bereits im Cache?
            if (LieferantenCache.TryGetValue(selectlineLieferantennummer, out brideTor.Models.Std.Lieferant lieferant)) return lieferant;

            // Lieferant bereits früher importiert?
            var dbLieferant = connectionTools.GetList<brideTor.Models.Std.Lieferant>(new { import_kennung = Settings.ModulKennungOptionen, import_id = selectlineLieferantennummer }).FirstOrDefault();
            // Reached only for the first article of a supplier in this run. Later articles get the
            // cached record from the lookup above, so the supplier's data and main brand come from
            // that first article.
            if (dbLieferant == null)
            {
                dbLieferant = new brideTor.Models.Std.Lieferant();
            }
            dbLieferant.ImportKennung = Settings.ModulKennungOptionen;
            dbLieferant.ImportId = selectlineLieferantennummer;
            dbLieferant.ImportStand = datenStand;
            // Kennung equals the supplier number and is also used as the image subfolder name.
            dbLieferant.Kennung = selectlineLieferantennummer;
            dbLieferant.Name = selectlineLieferantenname;
            dbLieferant.Bemerkung = "Vom Selectline Connector angelegter Lieferant";

            // Ohne Herstellernummer wird die Eigenmarke (ID 1) als Marke genommen
            string marke = artikel.Herstellernummer;
            string markeName = artikel.Herstellername;
            // Without a manufacturer number, the brand key is "1" with a fixed name.
            if (marke == null || marke.Trim() == "")
            {
                marke = "1";
                markeName = "LORLALIN";
            }

            // Bestimmung der Marken-ID für die spezifische Lieferantenmarke.
            var dbMarke = connectionTools.GetList<brideTor.Models.Std.Marke>(new { import_kennung = Settings.ModulKennungOptionen, import_id = "~#~" + marke + "~#~" }).FirstOrDefault();
            // The wrapped key "~#~" + number + "~#~", e.g. "~#~1~#~", keeps these supplier brands
            // apart from the manufacturer brands saved by HandleHersteller.
            if (dbMarke == null)
            {
                dbMarke = new brideTor.Models.Std.Marke();
            }

            dbMarke.Bemerkung = "Vom Selectline Connector angelegte Marke des Lieferanten " + artikel.Lieferantenname;
            dbMarke.ImportId = "~#~" + marke + "~#~";
            dbMarke.ImportKennung = Settings.ModulKennungOptionen;
            dbMarke.ImportStand = datenStand;
            dbMarke.Name = markeName;

            if (dbMarke.Id == 0)
            {
                dbMarke.Id = (long)connectionTools.Insert(dbMarke);
            }
            else
            {
                connectionTools.Update(dbMarke);
            }
            // Hauptmarke des Lieferanten
            dbLieferant.HauptmarkeId = dbMarke.Id;

            // Saved after the brand so that HauptmarkeId holds the brand's key, then cached under
            // the supplier number.
            if (dbLieferant.Id == 0)
            {
                dbLieferant.Id = (long)connectionTools.Insert(dbLieferant);
            }
            else
            {
                connectionTools.Update(dbLieferant);
            }
            LieferantenCache[selectlineLieferantennummer] = dbLieferant;
            return dbLieferant;
        }
        /// <summary>
        /// Löscht alle Datensätze dieses Imports, die nicht zum aktuellen Importstand gehören
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="standImportDaten"></param>
        private void DelDaten(string tabelle, DateTime standImportDaten)
        {
            // Deletes this import's rows whose import_stand differs from the run's timestamp; for
            // example, a row stamped by the previous run and not refreshed in this one is removed.
            // The table name is concatenated into the SQL and only fixed names are passed here,
            // while the Kennung and timestamp go in as parameters.
            using (var command = new NpgsqlCommand("delete from std." + tabelle + " where import_kennung = @ik and import_stand != @is", connectionTools))
            {
                command.Parameters.AddWithValue("@is", standImportDaten);
                command.Parameters.AddWithValue("@ik", Settings.ModulKennungOptionen);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Anlegen eines Preises für Artikel in Abhängigkeit von der Preislistenstaffel (z.B. ab 2 Stück für 2,49 ,ab 5 Stück für 2,39 etc,.) und Übertragung ins zaltetix-System.
        /// </summary>
        /// <param name="anzahl"></param>
        /// <param name="preis"></param>
        /// <param name="dbArtikel"></param>
        /// <param name="idPreisliste"></param>
        /// <param name="datenStand"></param>
        /// <param name="sqlTrans"></param>
        private void VerknuepfeArtikelMitPreisListe(
            float anzahl,
            float preis,
            brideTor.Models.Std.Artikel dbArtikel,
            long idPreisliste,
            DateTime datenStand,
            NpgsqlTransaction sqlTrans)
        {
            // Creates one row per quantity tier. All tiers of an article share the ImportId
            // articleId~listId, e.g. "42~3". The insert uses the caller's transaction, so it
            // commits or rolls back together with the delete that precedes it.
            var verknpf = new ArtikelPreislisteR
            {
                IdArtikel = dbArtikel.Id,
                IdPreisliste = idPreisliste,
                Anzahl = Convert.ToDecimal(anzahl),
                ImportKennung = Settings.ModulKennungOptionen,
                ImportId = (dbArtikel.Id).ToString() + @"~" + (idPreisliste).ToString(),
                ImportStand = datenStand

            };
            verknpf.Preis = Convert.ToDecimal(preis);
            verknpf.ReferenzPreis = null;
            verknpf.Id = (long)connectionTools.Insert(verknpf, sqlTrans);
        }

        /// <summary>
        /// Verknüpft je nach Abnahmemenge den Rabatt mit dem Artikel. Ohne Prozent- und Wertangabe wird nichts angelegt.
        /// </summary>
        /// <param name="anzahl"></param>
        /// <param name="prozent"></param>
        /// <param name="wert"></param>
        /// <param name="dbArtikel"></param>
        /// <param name="idPreisliste"></param>
        /// <param name="datenStand"></param>
        /// <param name="sqlTrans"></param>
        private void VerknuepfeRabattStaffel(
            float anzahl,
            float prozent,
            float wert,
            brideTor.Models.Std.Artikel dbArtikel,
            long idPreisliste,
            DateTime datenStand,
            NpgsqlTransaction sqlTrans)
        {
            var verknpf = new brideTor.Models.Std.ArtikelRabatt
            {
                IdArtikel = dbArtikel.Id,
                Anzahl = Convert.ToDecimal(anzahl),
                ImportKennung = Settings.ModulKennungOptionen,
                ImportId = (dbArtikel.Id).ToString() + @"~" + (idPreisliste).ToString(),
                ImportStand = datenStand,
                IdPreisliste = idPreisliste
            };
            // Percent takes precedence over value, and with both zero nothing is inserted.
            // Example: prozent 5 and wert 0 give Prozent 5.
            if (prozent != 0f)
                verknpf.Prozent = Convert.ToDecimal(prozent);
            else if (wert != 0f)
                verknpf.Wert = Convert.ToDecimal(wert);
            else
                return;

            verknpf.Id = (long)connectionTools.Insert(verknpf, sqlTrans);
        }
        /// <summary>
        /// Überträgt den Lagerbestand des Selectline-Artikels in das Master-Lager im zaltetix-System.
        /// Falls gewünscht, werden noch nicht verarbeitete Bestellpositionen vom Bestand abgezogen.
        /// </summary>
        /// <param name="artikelBestand"></param>
        /// <param name="dbArtikel"></param>
        /// <param name="idLager"></param>
        /// <param name="datenStand"></param>
        private void VerknuepfeArtikelMitLager(SelectlineConnector.Models.ArtikelBestand artikelBestand, brideTor.Models.Std.Artikel dbArtikel, long idLager, DateTime datenStand)
        {
            // Finds or creates the article's row in the master warehouse and sets its stock to the
            // source sum.
            var verknpf = connectionTools.GetList<brideTor.Models.Std.ArtikelLagerR>(new { IdArtikel = dbArtikel.Id, IdLager = idLager }).FirstOrDefault();
            if (verknpf == null)
            {
                verknpf = new ArtikelLagerR()
                {
                    IdArtikel = dbArtikel.Id,
                    IdLager = idLager
                };
            }
            verknpf.ImportKennung = Settings.ModulKennungOptionen;
            verknpf.ImportId = (dbArtikel.Id).ToString() + @"~" + (idLager).ToString();
            verknpf.ImportStand = datenStand;
            verknpf.Bestand = Convert.ToDecimal(artikelBestand.Bestand);

            // The upsert and the optional subtraction share one transaction on connectionTools and
            // are committed together.
            var ta = connectionTools.BeginTransaction();

            if (verknpf.Id == 0)
            {
                verknpf.Id = (long)connectionTools.Insert(verknpf, ta);
            }
            else
            {
                connectionTools.Update(verknpf, ta);
            }
            // Artikelbestand um offene Bestellungen berichtigen?

            if (OffeneBestellungenBeachten)
            {
                // Subtracts the summed quantity of this article's order lines not yet processed.
                // SUM over no rows is NULL and comes back as DBNull, so nothing changes. Example:
                // source stock 10 with open lines of 2 and 1 leaves 7. Only positive sums are
                // subtracted.
                using (var command = new NpgsqlCommand("SELECT sum(anzahl) from std.marktplaetze_bestellpositionen where artikel_import_kennung = @ik and id_artikel = @ida and in_wws_verarbeitet = 0", connectionTools, ta))
                {
                    command.Parameters.AddWithValue("@ik", Settings.ModulKennungOptionen);
                    command.Parameters.AddWithValue("@ida", verknpf.IdArtikel);
                    if (command.ExecuteScalar() != DBNull.Value)
                    {
                        var anzahl = Convert.ToDecimal(command.ExecuteScalar());
                        if (anzahl > 0M)
                        {
                            using (var command2 = new NpgsqlCommand("update std.artikel_lager_r set bestand = bestand - @anzahl where id = @id; ", connectionTools, ta))
                            {
                                command2.Parameters.AddWithValue("@anzahl", anzahl);
                                command2.Parameters.AddWithValue("@id", verknpf.Id);
                                command2.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            ta.Commit();
        }

        private void Log(string text)
        {
            // Appends the text followed by a blank line.
            LogMsg += text + "\n\n";
        }

        private void SendeLogWennNotwendig()
        {
            // Sends only when something was logged, then empties LogMsg so the next run starts
            // fresh; a run that logged nothing sends no message.
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "valsaria für SelectLine", Settings.EmpfaengerBenachrichtigungen,
                "Problem beim Import aufgetreten",
                "Beim Versuch, den Import auszuführen, sind folgende Probleme aufgetreten:\n\n" + LogMsg, true);
                lock (LogMsg)
                {
                    LogMsg = "";
                }
            }
        }
    }
}
