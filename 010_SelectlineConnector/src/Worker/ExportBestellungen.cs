/*
 * Periodically exports marketplace orders held in PostgreSQL into a SQL Server database, and into
 * documents created through AppClass. A DispatcherTimer starts a BackgroundWorker. The work method
 * takes a shared monitor lock, enforces a minimum interval stored as an option, and compiles a
 * user-configured C# script that may rewrite each order. For each order with unexported positions
 * under this module key, it loads the addresses and positions, runs the script, finds or creates a
 * customer in KUNDEN by the configured matching fields, builds a document with one position per
 * order position, stores any delivery address, and marks the positions exported. Messages
 * collected in LogMsg are sent as one group message when the run ends.
 */
using CSScriptLibrary;
using Dapper;
using Npgsql;
using SelectlineConnector.Models;
using SelectlineConnector.SCSettings;
using SelectlineConnector.SCTools;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using brideTor;
using brideTor.Models.Std;
using XFakt;
using System.Data.SqlClient;

namespace SelectlineConnector.Worker
{
    /// <summary>
    /// Owns its timer, worker, connections and AppClass instance; constructing it starts the
    /// polling, so one instance means one export loop.
    /// </summary>
    class ExportBestellungen
    {
        /// <summary>
        /// The timer only triggers the worker; all database work runs on the BackgroundWorker
        /// thread.
        /// </summary>
        readonly DispatcherTimer timerWorker = new DispatcherTimer();
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// connectionMain carries the open reader over order ids for the whole loop, while
        /// connectionTools serves every Get, GetList and Update in between, because an Npgsql
        /// connection cannot run a second command while a reader is open on it.
        /// </summary>
        private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Collects problem text for one run from Log and from the script; it is reset after the
        /// interval check and sent by SendeLogWennNotwendig.
        /// </summary>
        private string LogMsg { get; set; } = "";

        /// <summary>
        /// Supplies the SQL Server host name for the connection string and creates the documents
        /// through NeuerBelegAuto.
        /// </summary>
        readonly AppClass Fakt = new AppClass();

        public ExportBestellungen()
        {
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenExport", "start", "0");
            timerWorker.Tick += DispatcherTimer_Tick;
            // The five-second tick is only a polling rate; how often an export really runs is
            // decided by Settings.TimerExportBestellungen in Worker_DoWork.
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();
            Worker.DoWork += Worker_DoWork;
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws when the worker is still running, so a tick that comes during
            // a long run is simply dropped.
            if (!Worker.IsBusy)
                Worker.RunWorkerAsync();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // TryEnter without a timeout skips this run instead of waiting when the shared lock
            // object is already held. The outer finally that calls Exit is entered only after the
            // lock was taken.
            if (!Monitor.TryEnter(SCTools.Semaphore.WorkerExportBestellungen))
            {
                return;
            }
            try
            {

                try
                {
                    // The fallback timestamp lets the very first run pass. Example: with an
                    // interval of 300 seconds and a last run at 10:00:00 UTC, a run at 10:04
                    // returns here and one at 10:05:01 proceeds.
                    DateTime letzterExport = DateTime.Parse(brideTor.Option.LeseOption($"{Settings.ModulKennungOptionen}.ExportBestellungen.LetzterImport", "31-12-1970 00:00:00"));
                    if (letzterExport.AddSeconds(Settings.TimerExportBestellungen) > DateTime.UtcNow)
                    {
                        return;
                    }
                    // The new timestamp is written before any export work, so a run that fails
                    // later still counts and the next attempt waits a full interval. It is written
                    // with ToString and read back with Parse, both in the current culture.
                    Option.SchreibeOption($"{Settings.ModulKennungOptionen}.ExportBestellungen.LetzterImport", DateTime.UtcNow.ToString());
                }
                catch
                {
                    // A failure to read, parse or write the option ends the run without a message;
                    // the outer finally still releases the lock.
                    return;
                }
                // Cleared only after the interval check, so skipped runs do not discard text from
                // an earlier run.
                LogMsg = "";
                try
                {
                    // Without a configured Belegkennung nothing is exported; the finally below
                    // still sends any log and closes both connections.
                    String faktKennung = Option.LeseOption(Settings.ModulKennungOptionen + ".Belegkennung", null);
                    if (faktKennung == null)
                    {
                        return;
                    }
                    // Only the first character is used, both as the document kind for
                    // NeuerBelegAuto and inside the delivery address's Adresstyp.
                    faktKennung = faktKennung.SafeSubstring(0, 1);
                    // Both connections stay open for the whole run and are closed in the finally
                    // below.
                    connectionMain.Open();
                    connectionTools.Open();

                    CSScriptLibrary.CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;
                    dynamic script;
                    try
                    {
                        // The configured script text is pasted into the body of
                        // BearbeiteBestellung, where it sees zaehler and bestellung; the appended
                        // return hands back whatever bestellung refers to afterwards. The script
                        // is compiled once per run and reused for every order.
                        script = CSScriptLibrary.CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public SelectlineConnector.Models.SelectlineBestellung BearbeiteBestellung(int zaehler, SelectlineConnector.Models.SelectlineBestellung bestellung)
                {
" + Settings.ScriptBestellung + @"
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
                    catch (csscript.CompilerException)
                    {
                        // The TempDaten flag keeps repeated compile failures from sending a
                        // message each time: only a read of "0" sends one and then writes "1" with
                        // the argument 60.
                        if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ExportiereBestellungen.Fehler", "script_fehlerhaft", "0") == "0")
                        {
                            Nachricht.SendeNachrichtAnGruppe(null, "zaltetix für SelectLine", Settings.EmpfaengerBenachrichtigungen, "Problem beim Export der Bestellungen aufgetreten", $"Das Bestellungen Skript ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des Connectors für SelectLine und bearbeiten Sie es dort.\n\n", true);
                            TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ExportiereBestellungen.Fehler", "script_fehlerhaft", "1", 60);
                        }
                        // A script that does not compile stops the run before any order is read,
                        // so nothing is marked exported.
                        return;
                    }
                    

                    /*
                     * jetzt müssen die Bestellungsoptionen geprüft werden.
                     * 
                     * Es gibt drei Möglichkeiten, wie eine Kundenbestellung oder Rechnung behandelt werden kann.
                     * 
                     * 1. Es wird der Kunde als ein neuer angelegt.
                     * 2. Es werden die vorhandenen Daten überschrieben (bei Kunden).
                     * 3. Der Vorgang wird abgebrochen, die Kundendaten werden nicht importiert.
                     */

                    if (!Settings.BestellungsOptionenNeu && !Settings.BestellungsOptionenUeberschreiben && !Settings.BestellungsOptionenVerwerfen)
                    {
                        // With none of the three options enabled, the run ends before any order is
                        // read.
                        return;
                    }
                    // nur Bestellungen auslesen, bei denen die Positionen dieses Connectors noch nicht exportiert wurden.
                    using (NpgsqlCommand command = new NpgsqlCommand(@"select distinct b.id from std.marktplaetze_bestellungen b, std.marktplaetze_bestellpositionen bp where b.id = bp.id_bestellung and bp.in_wws_exportiert_am IS NULL and bp.artikel_import_kennung = @aik", connectionMain))
                    {
                        command.Parameters.AddWithValue("@aik", Settings.ModulKennungOptionen);

                        string mandant = Settings.Mandant;
                        // This reader stays open on connectionMain until the loop ends; every
                        // other PostgreSQL call in the loop goes through connectionTools.
                        NpgsqlDataReader resultSetml = command.ExecuteReader();
                        int bestellungszaehler = 0;
                        SqlConnection conn;
                        // The catalog name is the fixed prefix followed by the Mandant setting;
                        // the connection string is built once per run and the connection is opened
                        // and closed per order.
                        SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder
                        {
                            DataSource = Fakt.SQLServer ?? "",
                            InitialCatalog = "SL_M" + mandant
                        };
                        // Integrated security also enables MARS; the SQL-login branch sets only
                        // the credentials.
                        if (Settings.SqlWindowsAuth)
                        {
                            connBuilder.IntegratedSecurity = true;
                            connBuilder.MultipleActiveResultSets = true;
                        }
                        else
                        {
                            connBuilder.UserID = Settings.SqlBenutzer ?? "";
                            connBuilder.Password = Settings.SqlKennwort ?? "";
                        }
                        conn = new SqlConnection(connBuilder.ConnectionString);
                        while (resultSetml.Read())
                        {
                            // Checked before each order. On shutdown the timer is stopped so no
                            // further runs start, and the current order is left unmarked.
                            if (Zaltetix.TesteSystemAufShutdown())
                            {
                                timerWorker.Stop();
                                return;
                            }
                            SelectlineBestellung bestellung = connectionTools.Get<SelectlineBestellung>(resultSetml["id"]);
                            // If no invoice address is set, RechnungsAdresse stays null and the
                            // order is skipped below, after the script.
                            if (bestellung.IdRechnungsadresse != null)
                            {
                                bestellung.RechnungsAdresse = connectionTools.Get<Adresse>(bestellung.IdRechnungsadresse);
                            }
                            if (bestellung.IdLieferadresse != null)
                            {
                                bestellung.LieferAdresse = connectionTools.Get<Adresse>(bestellung.IdLieferadresse);
                            }
                            // Only positions imported under this connector's module key are loaded
                            // and later marked as exported, as the query above selects only orders
                            // that have such positions.
                            bestellung.bestellPositionen = connectionTools.GetList<MarktplatzBestellposition>(@"where id_bestellung = @idb and artikel_import_kennung = @aik", new { idb = bestellung.Id, aik = Settings.ModulKennungOptionen }).AsList();
                            // Counts the orders handed to the script, starting at 1 for the first
                            // one.
                            bestellungszaehler++;
                            try
                            {
                                // LogMsg is passed into the script and read back so script
                                // messages accumulate across orders. If the call throws, the
                                // assignment to bestellung does not happen, and the order goes on
                                // unmodified.
                                script.LogMsg = LogMsg;
                                bestellung = script.BearbeiteBestellung(bestellungszaehler, bestellung);
                                LogMsg = script.LogMsg;


                            }
                            catch (Exception ex)
                            {
                                // A runtime error in the script is only logged; the order is still
                                // exported as it was loaded.
                                Log($"Das CSV-Artikel Skript hat einen Laufzeitfehler verursacht.\n\n{ex.Message}\n\nBitte gehen Sie in die Einstellungen des SelectlineConnectors und bearbeiten Sie es dort.");
                            }


                            // Without an invoice address no customer can be looked up or created.
                            // The order stays unmarked and the run goes on with the next one.
                            if (bestellung.RechnungsAdresse == null)
                            {
                                continue;
                            }

                            // Opened per order and closed again at the end of the order, or
                            // earlier when no customer number can be derived.
                            conn.Open();

                            // Kunden suchen
                            int matchingOptionen = 0;
                            // The enabled criteria are joined with AND. Example: with e-mail and
                            // name enabled, the clause reads " email = @Email AND name = @Nachname
                            // AND vorname = @Vorname".
                            string whereStatement = "";
                            if (Settings.MatchingOptionEMailAdresse)
                            {
                                whereStatement += " email = @Email";
                                matchingOptionen++;
                            }
                            if (Settings.MatchingOptionAdresse)
                            {
                                if (matchingOptionen > 0)
                                {
                                    whereStatement += " AND";
                                }
                                whereStatement += " ort = @Ort AND plz = @PLZ AND strasse = @Strasse";
                                matchingOptionen++;
                            }
                            if (Settings.MatchingOptionFirma)
                            {
                                if (matchingOptionen > 0)
                                {
                                    whereStatement += " AND";
                                }
                                whereStatement += " firma = @Firma";
                                matchingOptionen++;
                            }
                            if (Settings.MatchingOptionName)
                            {
                                if (matchingOptionen > 0)
                                {
                                    whereStatement += " AND";
                                }
                                whereStatement += " name = @Nachname AND vorname = @Vorname";
                                matchingOptionen++;
                            }
                            // A missing country defaults to "DE"; a name LandzuLaenderKennung does
                            // not know yields null.
                            string landKennung = null;
                            if (bestellung.RechnungsAdresse.Land == null)
                            {
                                landKennung = "DE";
                            }
                            else
                            {
                                landKennung = LandzuLaenderKennung(bestellung.RechnungsAdresse.Land);
                            }

                            // The parameters are cut to the same lengths that are written into the
                            // customer below, so the match compares the values that would be
                            // stored. All fields are supplied, whichever matching options are on.
                            var stmList = new
                            {
                                Email = bestellung.RechnungsAdresse.EMail.SafeSubstring(0, 80),
                                Ort = bestellung.RechnungsAdresse.Stadt.SafeSubstring(0, 40),
                                PLZ = bestellung.RechnungsAdresse.Plz.SafeSubstring(0, 10),
                                Strasse = $"{bestellung.RechnungsAdresse.Strasse} {bestellung.RechnungsAdresse.Hausnummer}".SafeSubstring(0, 80),
                                Firma = bestellung.RechnungsAdresse.Firma.SafeSubstring(0, 80),
                                Vorname = bestellung.RechnungsAdresse.Vorname.SafeSubstring(0, 40),
                                Nachname = bestellung.RechnungsAdresse.Nachname.SafeSubstring(0, 80)

                            };

                            string queryKunde = @"SELECT * FROM KUNDEN WHERE ";
                            string queryKundenVorhanden = @"SELECT 1 FROM KUNDEN WHERE ";

                            int kundenVorhanden = 0;


                            // SetDialect is a static setting of SimpleCRUD, so it must be switched
                            // to SQL Server before Insert or Update on conn and back to PostgreSQL
                            // before connectionTools.Update, which is done at the end of each
                            // order and on the early exit below.
                            Dapper.SimpleCRUD.SetDialect(Dapper.SimpleCRUD.Dialect.SQLServer);
                            // The query returns 1 when any customer matches; with no row,
                            // QueryFirstOrDefault gives 0.
                            kundenVorhanden = conn.QueryFirstOrDefault<int>(queryKundenVorhanden + whereStatement, param: stmList);
                            SelectlineKunde kunde;
                            if (kundenVorhanden == 1)
                            {
                                // Loads the first matching customer; its stored Nummer is kept
                                // unless the Neu option replaces it below.
                                kunde = conn.QueryFirstOrDefault<SelectlineKunde>(queryKunde + whereStatement, param: stmList);
                            }
                            else
                            {
                                kunde = new SelectlineKunde();
                            }

                            if (kundenVorhanden == 0 || Settings.BestellungsOptionenNeu)
                            {
                                // The numbers are text, so the longest one ranks first and "K10"
                                // comes before "K9". An empty table starts from "0".
                                string maxkuerzelstring = conn.QuerySingleOrDefault<string>("SELECT TOP 1 Nummer FROM KUNDEN ORDER BY LEN(Nummer) DESC, Nummer DESC") ?? "0";
                                string pattern = @"\d+";
                                // Takes the first run of digits. Example: "K1009" gives "1009",
                                // incremented to "1010", and the leading letters "K" make "K1010".
                                // An empty table gives "0" and so "1". Only leading letters are
                                // kept, so "AB-12" becomes "AB13".
                                Match match = Regex.Match(maxkuerzelstring, pattern);
                                if (!match.Success)
                                {
                                    // With no digits in the highest number no new number can be
                                    // derived. The connection is closed and the dialect restored,
                                    // and the order is skipped with its positions unmarked.
                                    conn.Close();
                                    Dapper.SimpleCRUD.SetDialect(Dapper.SimpleCRUD.Dialect.PostgreSQL);
                                    continue;
                                }
                                float maxkuerzelfloat = float.Parse(match.Value);
                                maxkuerzelfloat++;
                                string neuekuerzelmlstring = $"{maxkuerzelfloat}";
                                string pattern2 = @"(^)[a-zA-Z]+";
                                Match match2 = Regex.Match(maxkuerzelstring, pattern2);
                                if (match2.Success && !string.IsNullOrWhiteSpace(match2.Value))
                                {
                                    neuekuerzelmlstring = match2.Value + neuekuerzelmlstring;
                                }
                                kunde.Nummer = neuekuerzelmlstring;
                            }
                            // The invoice address is copied into the customer in every case, but
                            // under the discard option this object is never saved.
                            kunde.Email = bestellung.RechnungsAdresse.EMail.SafeSubstring(0, 80);
                            kunde.Anrede = bestellung.RechnungsAdresse.Anrede.SafeSubstring(0, 30);
                            kunde.Firma = bestellung.RechnungsAdresse.Firma.SafeSubstring(0, 80);
                            kunde.Strasse = $"{bestellung.RechnungsAdresse.Strasse} {bestellung.RechnungsAdresse.Hausnummer}".SafeSubstring(0, 80);
                            kunde.Ort = bestellung.RechnungsAdresse.Stadt.SafeSubstring(0, 40);
                            kunde.PLZ = bestellung.RechnungsAdresse.Plz.SafeSubstring(0, 10);
                            kunde.Titel = bestellung.RechnungsAdresse.Titel.SafeSubstring(0, 30);
                            kunde.Name = bestellung.RechnungsAdresse.Nachname.SafeSubstring(0, 80);
                            kunde.Vorname = bestellung.RechnungsAdresse.Vorname.SafeSubstring(0, 40);
                            kunde.Telefon1 = bestellung.RechnungsAdresse.Telefon.SafeSubstring(0, 30);
                            kunde.Zusatz = bestellung.RechnungsAdresse.Zusatz.SafeSubstring(0, 80);
                            kunde.Land = landKennung;

                            /*
                             * BestellungsOptionen prüfen.
                             */
                            bool nichtImportieren = false;
                            // A customer that was not found is always inserted with the newly
                            // computed number. A customer that was found is inserted again under
                            // Neu, with a newly computed number as well. Under
                            // Ueberschreiben it is updated. Otherwise the stored customer is left
                            // as it is.
                            if (kundenVorhanden == 0)
                            {
                                conn.Insert(kunde);
                            }
                            else if (Settings.BestellungsOptionenNeu)
                            {
                                conn.Insert(kunde);
                            }
                            else if (Settings.BestellungsOptionenUeberschreiben)
                            {
                                conn.Update(kunde);
                            }
                            else
                            {
                                nichtImportieren = true;
                            }

                            // Creates a document of the configured kind and addresses it by
                            // customer number; under the discard option this is the number of the
                            // stored, unchanged customer.
                            IOleBeleg orderRaw = Fakt.NeuerBelegAuto(faktKennung, null);
                            orderRaw.SetAdresse(kunde.Nummer);

                            int j = 0;
                            // j starts at 1 for the first position and rises by one for each
                            // position.
                            foreach (var item in bestellung.bestellPositionen)
                            {
                                j++;
                                OlePos bp = orderRaw.CreatePos("A");                                    // jede Bestellposition ….
                                bp.SetEingabeMenge(item.Anzahl.ToString());
                                bp.SetArtikel(item.ArtikelNummer);                                  // ArtikelNr
                                // Item.Preis is divided by 1 plus the position's tax rate to get
                                // the net unit price; for example a gross 11.90 at 19 becomes 10.00.
                                bp.SetEinzelPreis(Convert.ToDouble(item.Preis) / (1 + Convert.ToDouble(item.MwSatz) / 100));
                                
                                // MwSatz is stored as a percent by the order importers, for
                                // example 19.
                                bp.SetSteuerProzent(Convert.ToDouble(item.MwSatz));                        // MwSt setzen
                                bp.Save(j);                                                // Position im Beleg … jede Bestellposition muss ein anderes Intervall haben, sonst überschreibt es die jeweilige letzte Position.
                            }

                            // Belegnummer is read before Save, and these parameters are used only
                            // by the address update on the saved document below.
                            var stmList2 = new
                            {
                                Email = bestellung.RechnungsAdresse.EMail.SafeSubstring(0, 80),
                                Ort = bestellung.RechnungsAdresse.Stadt.SafeSubstring(0, 40),
                                PLZ = bestellung.RechnungsAdresse.Plz.SafeSubstring(0, 10),
                                Strasse = $"{bestellung.RechnungsAdresse.Strasse} {bestellung.RechnungsAdresse.Hausnummer}".SafeSubstring(0, 80),
                                Firma = bestellung.RechnungsAdresse.Firma.SafeSubstring(0, 80),
                                Vorname = bestellung.RechnungsAdresse.Vorname.SafeSubstring(0, 40),
                                Nachname = bestellung.RechnungsAdresse.Nachname.SafeSubstring(0, 80),
                                Telefon = bestellung.RechnungsAdresse.Telefon.SafeSubstring(0, 30),
                                Zusatz = bestellung.RechnungsAdresse.Zusatz.SafeSubstring(0, 80),
                                Anrede = bestellung.RechnungsAdresse.Anrede.SafeSubstring(0, 30),
                                Titel = bestellung.RechnungsAdresse.Titel.SafeSubstring(0, 30),
                                Belegnummer = orderRaw.GetField("Belegnummer").ToString()
                            };

                            // Saved before the update below, which changes the document's row in
                            // dbo.BELEG by its Belegnummer.
                            orderRaw.Save();      // Speichert die Bestellung selbständig


                            if (nichtImportieren)
                            {
                                // When the stored customer was left unchanged, the document's own
                                // name and address columns are overwritten with this order's
                                // invoice address, so the document shows the order's address while
                                // the customer record stays as it was.
                                conn.Query(@"UPDATE dbo.BELEG SET Name = @Nachname, Firma = @Firma, Anrede = @Anrede, Vorname = @Vorname, Zusatz = @Zusatz, Strasse = @Strasse, Plz = @PLZ, Ort = @Ort WHERE Belegnummer = @Belegnummer", param: stmList2);
                            }

                            /*
                             * Jetzt noch die Lieferadresse, so vorhanden, in die Datenbank eintragen und an den Beleg anfügen
                             */
                            if (bestellung.LieferAdresse != null)
                            {

                                // The delivery address is tied to the document only through
                                // Adresstyp, built from "Q", the document kind letter and the
                                // document number.
                                SelectlineAdresse lieferadresse = new SelectlineAdresse
                                {
                                    Adresstyp = "Q" + faktKennung + orderRaw.GetField("Belegnummer").ToString(),
                                    EMail = bestellung.LieferAdresse.EMail.SafeSubstring(0, 80),
                                    Firma = bestellung.LieferAdresse.Firma.SafeSubstring(0, 80),
                                    Vorname = bestellung.LieferAdresse.Vorname.SafeSubstring(0, 40),
                                    Name = bestellung.LieferAdresse.Nachname.SafeSubstring(0, 80),
                                    Ort = bestellung.LieferAdresse.Stadt.SafeSubstring(0, 40),
                                    PLZ = bestellung.LieferAdresse.Plz.SafeSubstring(0, 10),
                                    Strasse = $"{bestellung.LieferAdresse.Strasse} {bestellung.LieferAdresse.Hausnummer}".SafeSubstring(0, 80),
                                    Zusatz = bestellung.LieferAdresse.Zusatz.SafeSubstring(0, 80),
                                    Telefon = bestellung.LieferAdresse.Telefon.SafeSubstring(0, 30),
                                    Anrede = bestellung.LieferAdresse.Anrede.SafeSubstring(0, 30),
                                    Titel = bestellung.LieferAdresse.Titel.SafeSubstring(0, 30)

                                };

                                // Same country rule as for the invoice address: a missing country
                                // becomes "DE", and unknown names become null.
                                if (bestellung.LieferAdresse.Land == null)
                                {
                                    lieferadresse.Land = "DE";
                                }
                                else
                                {
                                    lieferadresse.Land = LandzuLaenderKennung(bestellung.LieferAdresse.Land);
                                }


                                // Inserted while the SQL Server dialect is still set.
                                conn.Insert(lieferadresse);

                            }

                            // Closed per order; the next order reopens the same connection object.
                            conn.Close();

                            // Must come before connectionTools.Update, which writes to PostgreSQL.
                            Dapper.SimpleCRUD.SetDialect(Dapper.SimpleCRUD.Dialect.PostgreSQL);
                            // Positionen markieren als exportiert

                            foreach (var item in bestellung.bestellPositionen)
                            {
                                // Positions are marked only after all SQL Server work for the
                                // order has run. An exception earlier ends the run with them
                                // unmarked, so the order is selected again in a later run.
                                item.InWWSExportiertAm = DateTime.UtcNow;
                                connectionTools.Update(item);
                            }
                        }
                        // Closed only after the loop ends normally; an early return or an
                        // exception leaves the reader to be closed together with connectionMain in
                        // the finally.
                        resultSetml.Close();
                    }

                }
                finally
                {
                    // Runs however the inner block ends, so messages from the script or from Log
                    // are sent even after an early return.
                    SendeLogWennNotwendig();
                    connectionMain.Close();
                    connectionTools.Close();
                }
            }
            finally
            {
                // Releases the lock taken by TryEnter at the start of the run.
                Monitor.Exit(SCTools.Semaphore.WorkerExportBestellungen);
            }
        }

        /// <summary>
        /// Maps a German country name, compared in lower case, to a two-letter code. Example:
        /// "Österreich" becomes "AT". Any name not listed returns null, and callers must not pass
        /// null, because ToLower would then throw.
        /// </summary>
        private string LandzuLaenderKennung(string land)
        {
            string landKennung = null;
            switch (land.ToLower())
            {
                case "deutschland":
                    landKennung = "DE";
                    break;
                case "belgien":
                    landKennung = "BE";
                    break;
                case "dänemark":
                    landKennung = "DK";
                    break;
                case "england":
                    landKennung = "GB";
                    break;
                case "estland":
                    landKennung = "EE";
                    break;
                case "finnland":
                    landKennung = "FI";
                    break;
                case "frankreich":
                    landKennung = "FR";
                    break;
                case "griechenland":
                    landKennung = "GR";
                    break;
                case "irland":
                    landKennung = "IE";
                    break;
                case "italien":
                    landKennung = "IT";
                    break;
                case "lichtenstein":
                    landKennung = "FL";
                    break;
                case "luxemburg":
                    landKennung = "LU";
                    break;
                case "niederlande":
                    landKennung = "NL";
                    break;
                case "norwegen":
                    landKennung = "NO";
                    break;
                case "österreich":
                    landKennung = "AT";
                    break;
                case "polen":
                    landKennung = "PL";
                    break;
                case "portugal":
                    landKennung = "PT";
                    break;
                case "slowakei":
                    landKennung = "SK";
                    break;
                case "slowenien":
                    landKennung = "SI";
                    break;
                case "schweiz":
                    landKennung = "CH";
                    break;
                case "schweden":
                    landKennung = "SE";
                    break;
                case "spanien":
                    landKennung = "ES";
                    break;
                case "tschechische republik":
                    landKennung = "CZ";
                    break;
                case "zypern":
                    landKennung = "CY";
                    break;
            }
            return landKennung;
        }


        /// <summary>
        /// Appends text followed by a blank line, the same format as the script's own Log method.
        /// </summary>
        private void Log(string text)
        {
            LogMsg += text + "\n\n";
        }

        private void SendeLogWennNotwendig()
        {
            // Sends only when something was logged during the run, and clears the text afterwards
            // so the next run starts empty.
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "zaltetix für SelectLine", Settings.EmpfaengerBenachrichtigungen, "Problem beim Import aufgetreten", $"Beim Versuch, den Import auszuführen, sind folgende Probleme aufgetreten:\n\n{LogMsg}", true);
                lock (LogMsg)
                {
                    LogMsg = "";
                }
            }
        }
    }


}
