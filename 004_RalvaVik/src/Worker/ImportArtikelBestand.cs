/*
 * Periodically copies stock levels from a remote CSV export into links between articles and a
 * warehouse in a PostgreSQL database. A five-second DispatcherTimer starts a BackgroundWorker. The
 * worker takes a shared lock, enforces a minimum interval between imports, downloads the export by
 * HTTP POST into a temporary file, and compiles a configurable script that computes the stock for
 * each row. Each CSV row is matched to a database article by GTIN, and its link to a dedicated
 * supplier warehouse is created or updated and stamped with one run timestamp; links not stamped
 * in this run are deleted afterwards. Problems are collected in LogMsg and sent as one
 * notification when the run ends, and run statistics are written to options.
 */
using Dapper;
using RalvaVik.WELRAVIOSettings;
using RalvaVik.WELRAVIOTools;
using RalvaVik.Models;
using Npgsql;
using RestSharp;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using brideTor;
using brideTor.Models.Std;

namespace RalvaVik.Worker
{
    /// <summary>
    /// Diese Klasse übernimmt alle Bestands-Änderungen von DraneRo
    /// </summary>
    public class ImportArtikelBestand
    { 

        #region F e l d e r

        /// <summary>
        /// Ticks on the dispatcher thread that created this object; it only triggers the worker, so
        /// the import itself does not run on that thread.
        /// </summary>
        readonly DispatcherTimer timerWorker = new DispatcherTimer();
        /// <summary>
        /// Runs Worker_DoWork on a thread-pool thread; its IsBusy flag keeps runs of this instance
        /// from overlapping.
        /// </summary>
        BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Used for the article lookup by GTIN and for deleting stale links; it is opened and
        /// closed once per import run.
        /// </summary>
        readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Second connection for warehouse and link reads and writes; it is opened and closed
        /// together with connectionMain.
        /// </summary>
        readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);

        #endregion F e l d e r

        #region p r o p e r t i e s

        /// <summary>
        /// Logging
        /// </summary>
        private string LogMsg { get; set; } = "";

        /// <summary>
        /// Die Anzahl aktualisierter Artikel dieses Durchlaufs
        /// </summary>
        private int ArtikelGeaendert { get; set; }

        #endregion properties

        #region K o n s t r u k t o r

        public ImportArtikelBestand()
        {
            // Resets the "start" and "geaendert" counters for this session, while "gesamt" is left
            // alone and keeps counting across restarts.
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "start", "0");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "geaendert", "0");
                    
            timerWorker.Tick += DispatcherTimer_Tick;
            // The timer starts at once, so the first attempt comes about five seconds after
            // construction.
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();

            Worker.DoWork += Worker_DoWork;

        }

        #endregion K o n s t r u k t o r

        #region T i m e r - E v e n t s

        /// <summary>
        /// Alle fünf Sekunden wird der Worker gestartet, sofern er nicht bereits läuft.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {

            // A tick that arrives while a run is still busy is dropped, so ticks never queue up.
            if (Worker.IsBusy == false)
            {
                Worker.RunWorkerAsync();
            }
        }

        #endregion T i m e r - E v e n t s

        #region p r i v a t e  M e t h o d e n

        /// <summary>
        /// Holt die Daten von DraneRo in eine CSV-Datei, liest diese aus und synchronisiert
        ///  den Bestand der Artikel mit dem DraneRo-Lager
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
              
            // TryEnter returns at once if the shared lock object is held elsewhere, so this tick
            // is skipped instead of blocking; Exit in the outer finally runs only when the lock
            // was taken.
            if (Monitor.TryEnter(WELRAVIOTools.Semaphore.WorkerImportBestand))
            {
                try
                {
                    /*
                    * Aus diesem Worker wird __AUCH__ direkt nach dem Hochfahren gerufen,
                    * um direkt beim Start gleich die aktuellen Artikel von DraneRo anzuzeigen
                    * Es darf aber nur jede bestimmte Zeitspanne Artikel von DraneRo geholt werden.
                    * Daher ist hier nun diese Prüfung * angebracht.
                    */
                    try
                    {
                        // The timestamp is written with DateTime.ToString and read back with
                        // DateTime.Parse, both in the current culture; any exception here ends the
                        // run without importing.
                        DateTime letzterImport = DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ImportArtikelBestand.LetzterImport", "31-12-1970 00:00:00"));
                        // Example: with TimerImportArtikel at 3600 and a last import at 10:00 UTC,
                        // every run before 11:00 UTC returns here.
                        if(letzterImport.AddSeconds( Settings.TimerImportArtikel) > DateTime.UtcNow)
                        {
                            // es ist noch zu früh für einen neuen Import
                            return;
                        }
                        // The timestamp is saved before the download, so a failed or aborted
                        // import still waits the full interval before the next attempt.
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ImportArtikelBestand.LetzterImport", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        return;
                    }
                    /*
                     * Prüfung Ende
                     */

                    try
                    {

                    #region H o l e n  d e r  D a t e n

                    // Both connections stay open for the whole run and are closed in the inner
                    // finally, which also runs after each early return below.
                    connectionMain.Open();
                    connectionTools.Open();

                    /*
                     * Die Daten von DraneRo holen und in einer CSV-Temp-Datei speichern
                     */
                    string tmp = Path.GetTempPath() + "fenvitec_G2BC_" + Guid.NewGuid().ToString() + ".csv";

                    // A new client and request are built on every run; ID, token, password and the
                    // file selector "alle" are sent as POST parameters.
                    var client = new RestClient(Settings.DraneRoUrl);
                    /*
                     * Die URL für die Anfrage lautet:
                     * http://www.dranero.de/_download/stamm.php
                     */
                    var request = new RestRequest("/_download/stamm.php", Method.POST);
                    request.AddParameter("ID", Settings.WELRAVIOId);
                    request.AddParameter("Token", Settings.WELRAVIOToken);
                    request.AddParameter("Password", Settings.WELRAVIOPwd);
                    request.AddParameter("File", "alle");

                    string fehlerMeldung = "";
                    try
                    {
                        // Each check below overwrites fehlerMeldung, so the last matching
                        // condition sets the message: empty content wins over the size check,
                        // which wins over transport and status errors.
                        IRestResponse response = client.Execute(request);

                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            fehlerMeldung = response.StatusDescription;
                        }

                        if (response.ErrorException != null)
                        {
                            fehlerMeldung = response.ErrorMessage;
                        }

                        // A response shorter than 2,097,152 characters is treated as a broken
                        // export, even when the status is OK.
                        if (response.Content.Length < 2097152) // 2 MB
                        {
                            fehlerMeldung = "Die empfangenen Daten sind leider fehlerhaft (zu wenig Daten)";
                        }

                        if (string.IsNullOrWhiteSpace(response.Content))
                        {
                            fehlerMeldung = "Es konnten keine Daten empfangen werden. Sind Ihre Zugangsdaten korrekt?";
                        }

                        if (string.IsNullOrWhiteSpace(fehlerMeldung))
                        {
                            // The file is written only when every check passed, so the CSV reader
                            // never sees a rejected response.
                            File.WriteAllText(tmp, response.Content);
                        }
                    }
                    catch
                    {
                        fehlerMeldung = "Es konnten keine Daten empfangen werden. Sind Ihre Zugangsdaten korrekt?";
                    }



                    if (string.IsNullOrWhiteSpace(fehlerMeldung) == false)
                    {

                    
                        
                        // The TempDaten flag "daten_holen" limits notifications: the message is
                        // sent only while the flag reads "0", and the flag is then set to "1" with
                        // 60 as the last argument, so repeated failures in that period stay
                        // silent.
                        if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ImportiereArtikelBestand.Fehler", "daten_holen", "0") == "0")
                        {
                            Nachricht.SendeNachrichtAnGruppe(
                                null,
                                "Connector für DraneRo",
                                Settings.EmpfaengerBenachrichtigungen,
                                "Problem beim Holen der Bestands-Daten von DraneRo aufgetreten",
                                "Beim Versuch, die Bestands-Daten von DraneRo zu ermitteln ist ein Fehler aufgetreten.\n\n" +
                                fehlerMeldung , true
                            );
                            TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ImportiereArtikelBestand.Fehler", "daten_holen", "1", 60);
                        }

                        // Returning here skips the CSV loop and the stale-link deletion, so
                        // existing links and their stock stay as they were.
                        return;
                    }


                    #endregion H o l e n  d e r  D a t e n

                    /*
                     * Nach dem Holen der Daten wird nun ein Script ausgeführt, welches für einen 
                     * Artikel den Bestand berechnen soll
                     */
                    CSScriptLibrary.CSScript.EvaluatorConfig.Engine = CSScriptLibrary.EvaluatorEngine.CodeDom;
                    // Declared dynamic because the Script class exists only after compilation, so
                    // its members are bound at run time.
                    dynamic art;
                    try
                    {
                        // The configured script text is pasted into the body of BerechneBestand.
                        // It must assign to the local bestand, may read zaehler, csvDaten and
                        // y42Artikel, and may call Log to append to the script's own LogMsg; if it
                        // assigns nothing, the result is 0.
                        art = CSScriptLibrary.CSScript.Evaluator
                            .LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public decimal BerechneBestand(int zaehler, RalvaVik.Models.CsvArtikel csvDaten, brideTor.Models.Std.Artikel y42Artikel)
                {
                    decimal bestand = 0;
" + Settings.ScriptDraneroBestand + @"
                    return bestand;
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
                        // Uses the same once-per-period notification scheme as the download
                        // failure, with its own flag "bestands_script_fehlerhaft".
                        if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ImportiereArtikelBestand.Fehler", "bestands_script_fehlerhaft", "0") == "0")
                        {
                            Nachricht.SendeNachrichtAnGruppe(
                                null,
                                "Connector für DraneRo",
                                Settings.EmpfaengerBenachrichtigungen,
                                "Problem beim Import der Artikel,Lieferanten und Marken aufgetreten",
                                "Das CSV-Daten Skript ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des Connectors für DraneRo und bearbeiten Sie es dort.\n\n",
                                true
                            );
                            TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ImportiereArtikelBestand.Fehler", "bestands_script_fehlerhaft", "1", 60);
                        }
                        // The downloaded file exists at this point, so it is deleted before
                        // returning; the stale-link deletion is skipped too.
                        File.Delete(tmp);
                        return;
                    }


                    /*
                     * Nun gehen wir die CSV-Datei zeilenweise durch
                     * Für jeden Artikel wird (ggf.) die Verknüpfung mit dem Lager angelegt.
                     *
                     * Anhand der GTIN wird der Artikel dann in fenvitec im Lager vorhanden gekennzeichnet 
                     */
                    long idLager = DraneRoLagerId();
                    // One timestamp for the whole run: every link touched in the loop receives it,
                    // and the delete after the loop removes this import's links whose stamp
                    // differs, that is, articles absent from this CSV.
                    DateTime dbDatenStand = DateTime.UtcNow;

                    // Reset on each run so that the "geaendert" option reports only this run's
                    // stock changes.
                    ArtikelGeaendert = 0;
                    using (StreamReader sr = new StreamReader(tmp, Encoding.UTF8))
                    using (CsvHelper.CsvReader csv = new CsvHelper.CsvReader(sr, CultureInfo.InvariantCulture))
                    {
                        #region C S V - D a t e n   s c h l e i f e n
                        csv.Configuration.Delimiter = ";";
                        // Setting MissingFieldFound to null turns off the error for rows that have
                        // fewer fields than the header.
                        csv.Configuration.MissingFieldFound = null;
                        // The first row is read as the header, so FuelleArtikel can address fields
                        // by column name.
                        csv.Read();
                        // zunächst die erste Zeile lesen und dann den Header einlesen
                        csv.ReadHeader();

                        // Starts at 1 and grows only for rows matched to a database article, so
                        // the script sees 1, 2, 3… for matched rows only.
                        int zaehlerArtikel = 1;
                        while (csv.Read())
                        {
                            // On shutdown the timer is stopped and the run ends before the
                            // stale-link deletion, so a partial read does not remove links for
                            // rows not yet reached.
                            if (Zaltetix.TesteSystemAufShutdown())
                            {
                                timerWorker.Stop();
                                return;
                            }

                            Zaltetix.BeachteCPULeistung(1);

                            SimpleLog.Info("Lese Artikel aus CSV-Datei", true);
                            CsvArtikel csvArtikel = FuelleArtikel(csv);
                            // den passenden Artikel in fenvitec holen
                            Artikel dbArtikel = connectionMain.GetList<Artikel>(new { gtin = csvArtikel.GTIN }).FirstOrDefault();
                            // Only the first article with this GTIN is used; rows with no matching
                            // article create no link, so an existing link for them would be
                            // removed as stale.
                            if (dbArtikel != null)
                            {
                                decimal bestand = 0;
                                try
                                {
                                    // LogMsg is handed to the script and read back, so the
                                    // script's messages build up across rows together with this
                                    // class's own Log entries.
                                    art.LogMsg = LogMsg;
                                    bestand = art.BerechneBestand(zaehlerArtikel, csvArtikel, dbArtikel);
                                    LogMsg = art.LogMsg;
                                }
                                catch(Exception ex)
                                {
                                    // A runtime error leaves bestand at 0, and the article is
                                    // still linked with that stock below; one entry is logged for
                                    // each failing row.
                                    Log(
                                        "Das CSV-Artikel Skript hat einen Laufzeitfehler verursacht.\n\n" 
                                        + ex.Message + "\n\n" +
                                        "Bitte gehen Sie in die Einstellungen des Connectors für DraneRo und bearbeiten Sie es dort.");
                                }


                                VerknuepfeArtikelMitLager(bestand, dbArtikel, idLager, dbDatenStand);

                                Zaltetix.TesteSystemAufShutdown();
                                zaehlerArtikel++;
                            }
                        }
                        #endregion C S V - D a t e n   s c h l e i f e n
                    }


                    // die temporäre Datei löschen
                    File.Delete(tmp);

                    /*
                     * Nun alle ArtikelLagerR löschen, die nicht aktuell sind
                     * Damit sind dann alle Artikel in fenvitec entfernt, die zuvor im WELRAVIO-Lager 
                     * gestanden haben, aber nicht mehr mit Bestand vorhanden sind.
                     */
                    using (NpgsqlCommand delete = new NpgsqlCommand("delete from std.artikel_lager_r where import_kennung = @ik and import_stand != @is", connectionMain))
                    {
                        // Only links carrying this module's import_kennung are affected, so
                        // entries created by other imports remain.
                        delete.Parameters.AddWithValue("@is", dbDatenStand);
                        delete.Parameters.AddWithValue("@ik", Settings.ModulKennungOptionen);
                        delete.ExecuteNonQuery();
                    }

                    // "gesamt" counts completed runs over all sessions, and "start" counts them
                    // only since the constructor reset it; Convert.ToInt32 throws if the stored
                    // value is not numeric.
                    int zaehlerLaeufe = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "gesamt", "0"));
                    zaehlerLaeufe++;
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "gesamt", zaehlerLaeufe.ToString());

                    int zaehlerStart = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "start", "0"));
                    zaehlerStart++;
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "start", zaehlerStart.ToString());

                    // The time is stored as dd.MM.yyyy HH:mm:ss and is in UTC, since dbDatenStand
                    // comes from UtcNow.
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "zeit", dbDatenStand.ToString("dd.MM.yyyy HH:mm:ss"));
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "geaendert", ArtikelGeaendert.ToString());
                    
                    
                    }
                    finally
                    {
                        // Runs on every path past the interval check, including early returns, so
                        // collected problems are reported even for aborted runs.
                        SendeLogWennNotwendig();
                        connectionMain.Close();
                        connectionTools.Close();
                    }
                }
                finally
                {
                    Monitor.Exit(WELRAVIOTools.Semaphore.WorkerImportBestand);
                }

            }

        }


        /// <summary>
        /// Füllt die Daten für einen Artikel aus der CSV-Zeile
        /// </summary>
        private CsvArtikel FuelleArtikel(CsvHelper.CsvReader csv)
        {
            // Column names must match the CSV header exactly, including "EAN / UPC" for the GTIN
            // used in matching; all values stay strings and are trimmed.
            return new CsvArtikel()
            {
                Hersteller = CsvTrim(csv.GetField("Hersteller")),
                HerstellerArtNr = CsvTrim(csv.GetField("Hersteller Art-Nr")),
                DraneRoArtNr = CsvTrim(csv.GetField("DraneRo Art-Nr")),
                Massstab = CsvTrim(csv.GetField("Maßstab")),
                Bezeichnung = CsvTrim(csv.GetField("Bezeichnung")),
                GTIN = CsvTrim(csv.GetField("EAN / UPC")),
                EKNetto = CsvTrim(csv.GetField("EK (netto)")),
                AngebotsPreis = CsvTrim(csv.GetField("Angebotspreis")),
                UVP = CsvTrim(csv.GetField("UVP")),
                USt = CsvTrim(csv.GetField("USt")),
                Verkaufseinheit = CsvTrim(csv.GetField("Verkaufseinheit")),
                Hinweis = CsvTrim(csv.GetField("Hinweis")),
                Erscheinungsdatum = CsvTrim(csv.GetField("Erscheinungsdatum")),
                AufLager = CsvTrim(csv.GetField("Auf Lager")),
                StandVom = CsvTrim(csv.GetField("Stand vom"))
            };
        }


        /// <summary>
        /// Finds the warehouse identified by this module's import_kennung and import_id "master"
        /// and creates it if missing, so a deleted warehouse comes back on the next run.
        /// HatAutomatik is forced to 0, and the record is written only when it is new or that flag
        /// had to be reset, so user edits to the name and remark are kept.
        /// </summary>
        private long DraneRoLagerId()
        {
            bool lagerSpeichern = false;
            Lager lg = connectionTools.GetList<Lager>(new { import_kennung = Settings.ModulKennungOptionen, import_id = "master" }).FirstOrDefault();
            if (lg == null)
            {
                lagerSpeichern = true;
                lg = new Lager()
                {
                    HatAutomatik = 0,
                    ImportKennung = Settings.ModulKennungOptionen,
                    ImportId = "master",
                    Name = "DraneRo Lieferantenlager",
                    Bemerkung = "Dieses Lager wurde vom Connector für DraneRo angelegt. Der Warenbestand, den DraneRo übermittelt, wird mit diesem Lager synchronisiert. Sie dürfen dieses Lager frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie es löschen, wird es automatisch wieder neu angelegt."
                };
            }

            if (lg.HatAutomatik == 1)
            {
                lagerSpeichern = true;
                lg.HatAutomatik = 0;
            }

            if (lagerSpeichern)
            {
                // Id 0 marks a record not yet in the database; Insert returns the new key, which
                // the links then use.
                if (lg.Id == 0)
                {
                    lg.Id = connectionTools.Insert(lg).Value;
                }
                else
                {
                    connectionTools.Update(lg);
                }
            }

            return lg.Id;
            
        }


        /// <summary>
        /// Creates or updates the single link between an article and the warehouse. Because
        /// datenStand is new on every run, an existing link has an older ImportStand and is
        /// rewritten each run, while ArtikelGeaendert counts only real stock changes. New links get
        /// ImportId "&lt;article id&gt;~&lt;warehouse id&gt;", for example "42~7" for article 42 in
        /// warehouse 7.
        /// </summary>
        private void VerknuepfeArtikelMitLager(decimal bestand, Artikel dbArtikel, long idLager, DateTime datenStand)
        {
            // Wenn es diesen Eintrag noch nicht gibt, dann anlegen
            ArtikelLagerR lr = connectionTools.GetList<ArtikelLagerR>(new { id_artikel = dbArtikel.Id, id_lager =  idLager }).FirstOrDefault();
            if (lr == null)
            {
                lr = new ArtikelLagerR()
                {
                    IdArtikel = dbArtikel.Id,
                    IdLager = idLager,
                    ImportKennung = Settings.ModulKennungOptionen,
                    ImportId = dbArtikel.Id +"~" + idLager
                };
            }

            // nur ändern, wenn notwendig
            if (lr.ImportStand != datenStand || lr.Bestand != bestand)
            {
                if(lr.Bestand != bestand)
                {
                    ArtikelGeaendert++;
                }
                lr.ImportStand = datenStand;
                lr.Bestand = bestand;
                if (lr.Id == 0)
                {
                    lr.Id = connectionTools.Insert(lr).Value;
                }
                else
                {
                    connectionTools.Update(lr);
                }
            }
        }


        /// <summary>
        /// Behandelt einen Wert aus der CSV, um ihn für DB verwendbar zu machen
        /// </summary>
        private string CsvTrim(string s)
        {
            // Null becomes "", so callers never receive null; for example, " abc " becomes "abc".
            if(s == null)
            {
                return "";
            }
            return s.Trim();
        }

 

        #region L o g g i n g / S e n d e n  v o n  A l e r t s

        /// <summary>
        /// Log-String zum Senden zusammenbauen...
        /// </summary>
        private void Log(string text)
        {
            // Entries are separated by a blank line; SendeLogWennNotwendig sends the collected
            // text at the end of the run.
            LogMsg += text + "\n\n";
        }

        /// <summary>
        /// Der Log-Eintrag wird nur dann versandt, wenn er nicht leer ist.
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            // A log that holds only whitespace counts as empty; after sending, the log is cleared
            // so the next run starts a new report.
            if (string.IsNullOrWhiteSpace(LogMsg) == false)
            {
                Nachricht.SendeNachrichtAnGruppe(
                    null,
                    "Connector für DraneRo",
                    Settings.EmpfaengerBenachrichtigungen,
                    "Problem beim Abgleich der Bestände aufgetreten",
                    "Beim Versuch, die Bestände abzugleichen, sind folgende Probleme aufgetreten:\n\n" +
                    LogMsg, true
                );
                // aussenden vorbei, Merker löschen
                lock (LogMsg)
                {
                    LogMsg = "";
                }

            }
        }

        #endregion L o g g i n g / S e n d e n  v o n  A l e r t s

        #endregion p r i v a t e  M e t h o d e n

    }

}
