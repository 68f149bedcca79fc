/*
 * Polls a shop's REST API on a timer and copies new orders from the last 30 days into the local
 * database as an order header, addresses and order positions. A DispatcherTimer ticks every five
 * seconds and starts a BackgroundWorker when it is idle. The worker takes a process-wide monitor,
 * checks a stored last-import time against the configured interval, tests the shop connection, and
 * only then opens both database connections. Each new order is written in one transaction on
 * connectionMain, while lookups run on connectionTools. Per-item problems are gathered in LogMsg
 * and sent as one message when the run ends.
 */
using Dapper;
using Npgsql;
using ShopwareConnector.ShopwareApi.v5;
using ShopwareConnector.SCTools;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using brideTor;
using brideTor.Models.Std;

namespace ShopwareConnector.Worker
{
    class ImportBestellungen
    {
        /// <summary>
        /// Ticks on the dispatcher of the thread that builds this instance. It is stopped for good
        /// once a shutdown is detected during a run.
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();
        /// <summary>
        /// Runs the import away from the timer's thread. The IsBusy check in the tick handler keeps
        /// at most one run of this worker going at a time.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        /// <summary>
        /// connectionMain carries the insert transaction for each order. Both connections are
        /// opened at the start of every run and closed in the run's finally block.
        /// </summary>
        private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// connectionTools does the reads: the duplicate check, the matching, the article and the
        /// brand. These reads are therefore not part of the transaction on connectionMain.
        /// </summary>
        private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);

        /// <summary>
        /// A single client serves the version probe, the order list, the order details and the
        /// article and variant lookups for every run.
        /// </summary>
        private readonly ApiClient apiClientMain = new ApiClient(SCSettings.Settings.ShopURL, SCSettings.Settings.BenutzerName, SCSettings.Settings.Token);

        /// <summary>
        /// Collects one line per problem during a run. It is reset before the order loop and sent,
        /// then cleared, by SendeLogWennNotwendig.
        /// </summary>
        private string LogMsg { get; set; } = "";

        public ImportBestellungen()
        {
            // Sets the ".BestellungenImport.Start" option to "0" at construction. The interval
            // check in the worker reads a different key, ".ImportBestellungen.LetzterImport".
            Option.SchreibeOption(SCSettings.Settings.ModulKennungOptionen + ".BestellungenImport.Start", "0");
            // Probes the shop once. Any failure is swallowed, so an unreachable shop does not stop
            // construction; the worker probes again on every run.
            try { apiClientMain.GetVersionResource().Get(); } catch { }

            timerWorker.Tick += DispatcherTimer_Tick;
            // The five seconds only set how often a run is attempted. The real import spacing
            // comes from TimerImportBestellungen, which is checked inside the worker.
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();

            Worker.DoWork += Worker_DoWorkAsync;
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws InvalidOperationException if the worker is already busy, so a
            // tick during a long import is simply skipped.
            if (Worker.IsBusy == false)
            {
                Worker.RunWorkerAsync();
            }
        }

        private void Worker_DoWorkAsync(object sender, DoWorkEventArgs e)
        {
            // Does not wait: if the monitor is already held, this run ends without doing anything.
            // The outer finally releases the monitor on every path once it has been taken,
            // including the early returns.
            if (Monitor.TryEnter(Semaphore.WorkerImportBestellungen))
            {
                try
                {
                    try
                    {
                        // Throttle check. With a last import of 10:00:00 and
                        // TimerImportBestellungen = 300, any tick before 10:05:00 UTC returns
                        // here. When no option is stored, the default date lies far in the past,
                        // so the first run proceeds. If parsing throws, the catch below skips the
                        // run.
                        if (DateTime.Parse(Option.LeseOption(SCSettings.Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", "31-12-1970 00:00:00")).AddSeconds(SCSettings.Settings.TimerImportBestellungen) > DateTime.UtcNow) { return; }
                        // The timestamp is stored before any work is done, so a run that later
                        // fails still counts as done for the interval. It is written with
                        // ToString() and read back with DateTime.Parse.
                        Option.SchreibeOption(SCSettings.Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", DateTime.UtcNow.ToString());
                    }
                    catch { return; }

                    SimpleLog.Info("Import Bestellungen: Worker_DoWorkAsync - anfang", true);

                    // Connectivity test on every run before the database is touched. On failure
                    // the run returns without opening connections or sending LogMsg.
                    try { apiClientMain.GetVersionResource().Get(); }
                    catch (Exception ex)
                    {
                        // The alert goes out only while the temp value under
                        // ".Worker.Fehler.Client" reads "0". Writing "1" with 60 as the third
                        // argument suppresses repeat alerts while that value stays set.
                        if (TempDaten.LeseDaten(SCSettings.Settings.ModulKennungOptionen + ".Worker.Fehler.Client", "0") == "0")
                        {
                            Nachricht.SendeNachrichtAnGruppe(default, "Connector für Shopware 5", "ad", "Problem beim Übertragen der Daten zum Shop aufgetreten",
                                "Die Verbindung zum Shop ist gestört.\n\n" +
                                "Bitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Shopware5 aktuell NICHT in der Lage ist, Artikel mit Ihrem Shopware-Shop zu synchronisieren.\n\n" +
                                "Fehler:\n" + ex.Message + "\n\n" +
                                "Wichtiger Hinweis:\nSollte der Fehler \"Invalid or missing auth\" lauten, so schließen Sie bitte das Kontrollzentrum an diesem Computer und starten Sie es danach erneut. Im darauf folgenden Dialog können Sie die neuen Zugangsdaten eingeben.", true);
                            TempDaten.SchreibeDaten(SCSettings.Settings.ModulKennungOptionen + ".Worker.Fehler.Client", "1", 60);
                        }
                        return;
                    }

                    SimpleLog.Info("Import Bestellungen: Worker_DoWorkAsync - init DB", true);
                    try
                    {
                        // Both connections are opened inside the try, so an open failure is logged
                        // into LogMsg and still reaches the finally block.
                        connectionMain.Open();
                        connectionTools.Open();

                        // A shutdown stops the timer permanently for this instance. The finally
                        // block still sends any log and closes the connections.
                        if (Zaltetix.TesteSystemAufShutdown()) { timerWorker.Stop(); return; }

                        LogMsg = "";
                        var marktplatz = Tools.ShopConnectorMarktplatz();

                        // SimpleCRUD's table name resolver is static, so from here on the
                        // marketplace id feeds table-name resolution for every SimpleCRUD call,
                        // including the Get, GetList and Insert calls below.
                        SimpleCRUD.SetTableNameResolver(new SimpleCrudResolver(marktplatz.Id));

                        SimpleLog.Info("Import Bestellungen: Hole Bestellungen der letzten 30 Tage vom Server", true);
                        // The window is 30 days back from local time. Orders already imported come
                        // back on every run and are filtered out by the existence check.
                        foreach (var bestellung in apiClientMain.GetOrderResource().GetAllAfterOrderDateTime(DateTime.Now.AddDays(-30)))
                        {
                            if (Zaltetix.TesteSystemAufShutdown()) { timerWorker.Stop(); return; }

                            SimpleLog.Info("Import Bestellungen: Suche Bestellung " + bestellung.number, true);

                            // An order counts as present when a row with this marketplace id and
                            // shop order number exists. Present orders are never updated, even if
                            // they changed in the shop.
                            if (connectionTools.GetList<Bestellung>("where id_marktplatz = @idm and marktplatz_bestellnummer = @mpnr", new { idm = marktplatz.Id, mpnr = bestellung.number }).FirstOrDefault() == null)
                            {
                                SimpleLog.Info("Import Bestellungen: Bestellung " + bestellung.number + " ist neu.", true);

                                SimpleLog.Info("Import Bestellungen: Hole Details für Bestellung " + bestellung.number, true);
                                ShopwareApi.v5.Models.Shopware.Order.Order sWBestellung;
                                // If the detail fetch fails, the order is skipped without a log
                                // entry. Nothing has been written, so the next run tries it again.
                                try { sWBestellung = apiClientMain.GetOrderResource().Get(Convert.ToInt32(bestellung.id)); }
                                catch { continue; }

                                // Everything for one order, including the header, the addresses
                                // and the positions, is committed or rolled back together.
                                var transaction = connectionMain.BeginTransaction();

                                try
                                {
                                    SimpleLog.Info("Import Bestellungen: Erstelle Header für Bestellung " + bestellung.number, true);
                                    // One timestamp is used for the header's status change time.
                                    var zeit = DateTime.UtcNow;
                                    // Both status fields start at 0. Example: marketplace id 3 and
                                    // shop number 20001 give ZaltetixBestellnummer "SW3-20001".
                                    // ImportStand and MarktplatzBestelltAm both take the shop's
                                    // order time.
                                    var yBestellung = new Bestellung()
                                    {
                                        ImportKennung = SCSettings.Settings.ModulKennungOptionen,
                                        ImportId = sWBestellung.id.ToString(),
                                        ImportStand = Convert.ToDateTime(sWBestellung.orderTime),
                                        IdMarktplatz = marktplatz.Id,
                                        Status_MP = 0,
                                        Status_MP_geaendertAm = zeit,
                                        Status_WWS = 0,
                                        MarktplatzIdKunde = sWBestellung.customerId.ToString(),
                                        MarktplatzKundennummer = null,
                                        MarktplatzBestelltAm = Convert.ToDateTime(sWBestellung.orderTime),
                                        MarktplatzBestellnummer = sWBestellung.number,
                                        ZaltetixBestellnummer = "SW" + marktplatz.Id.ToString() + "-" + sWBestellung.number,
                                        Waehrung = sWBestellung.currency,
                                        ZahlungKennung = sWBestellung.payment.name,
                                        ZahlungText = sWBestellung.payment.description,
                                        ZahlungZusatz = sWBestellung.payment.additionalDescription,
                                        ZahlungTransaktionskennung = sWBestellung.transactionId,
                                        Kommentar = sWBestellung.comment,
                                        Portokosten = Convert.ToDecimal(sWBestellung.invoiceShipping),
                                        Versandart = ""
                                    };

                                    // The billing address is inserted first so its new id can be
                                    // set on the header before the header itself is inserted.
                                    var rechnungsadresse = new Adresse
                                    {
                                        Anrede = Anrede(sWBestellung.billing.salutation),
                                        Vorname = sWBestellung.billing.firstName,
                                        Nachname = sWBestellung.billing.lastName,
                                        EMail = sWBestellung.customer.email,
                                        Telefon = sWBestellung.billing.phone,
                                        Firma = sWBestellung.billing.company,
                                        Zusatz = sWBestellung.billing.department,
                                        Strasse = sWBestellung.billing.street,
                                        Hausnummer = "",
                                        Plz = sWBestellung.billing.zipCode,
                                        Stadt = sWBestellung.billing.city,
                                        Land = sWBestellung.billing.country.name,
                                        LandIso3 = sWBestellung.billing.country.iso3
                                    };
                                    // Insert returns the generated key, which is converted to int
                                    // and written back onto the address object.
                                    rechnungsadresse.Id = Convert.ToInt32(connectionMain.Insert(rechnungsadresse, transaction));
                                    yBestellung.IdRechnungsadresse = rechnungsadresse.Id;

                                    // The shipping address gets no phone number. Its e-mail comes
                                    // from the customer, the same source as the billing address.
                                    var lieferadresse = new Adresse
                                    {
                                        Anrede = Anrede(sWBestellung.shipping.salutation),
                                        Vorname = sWBestellung.shipping.firstName,
                                        Nachname = sWBestellung.shipping.lastName,
                                        EMail = sWBestellung.customer.email,
                                        Firma = sWBestellung.shipping.company,
                                        Zusatz = sWBestellung.shipping.department,
                                        Strasse = sWBestellung.shipping.street,
                                        Hausnummer = "",
                                        Plz = sWBestellung.shipping.zipCode,
                                        Stadt = sWBestellung.shipping.city,
                                        Land = sWBestellung.shipping.country.name,
                                        LandIso3 = sWBestellung.shipping.country.iso3
                                    };
                                    // A separate shipping row is stored only when a compared field
                                    // differs; otherwise IdLieferadresse keeps its default.
                                    // Hausnummer is "" on both sides, and EMail and Telefon are
                                    // not compared. Example: the same name and street with a
                                    // different Plz gives a second address row.
                                    if (lieferadresse.Anrede != rechnungsadresse.Anrede
                                        || lieferadresse.Vorname != rechnungsadresse.Vorname
                                        || lieferadresse.Nachname != rechnungsadresse.Nachname
                                        || lieferadresse.Firma != rechnungsadresse.Firma
                                        || lieferadresse.Zusatz != rechnungsadresse.Zusatz
                                        || lieferadresse.Strasse != rechnungsadresse.Strasse
                                        || lieferadresse.Hausnummer != rechnungsadresse.Hausnummer
                                        || lieferadresse.Plz != rechnungsadresse.Plz
                                        || lieferadresse.Stadt != rechnungsadresse.Stadt
                                        || lieferadresse.Land != rechnungsadresse.Land
                                        || lieferadresse.LandIso3 != rechnungsadresse.LandIso3)
                                    {
                                        lieferadresse.Id = Convert.ToInt32(connectionMain.Insert(lieferadresse, transaction));
                                        yBestellung.IdLieferadresse = lieferadresse.Id;
                                    }

                                    // The header is inserted after the addresses so both address
                                    // ids are set, and before the positions, which need its id.
                                    yBestellung.Id = Convert.ToInt32(connectionMain.Insert(yBestellung, transaction));

                                    foreach (var position in sWBestellung.details)
                                    {
                                        SimpleLog.Info("Import Bestellungen: Bearbeite Artikel " + position.articleName + " für Bestellung " + bestellung.number, true);

                                        // Every position costs two API calls by article number. An
                                        // exception from either call lands in the order's catch
                                        // and rolls back the whole order.
                                        var artikel = apiClientMain.GetArticleResource().GetByOrdernumber(position.articleNumber);
                                        var variante = apiClientMain.GetVariantResource().GetByOrdernumber(position.articleNumber);
                                        string swId = null;
                                        string typ = null;

                                        // When the ordered variant is the article's main detail,
                                        // the match key is the article id with type "artikel";
                                        // otherwise it is the variant id with type "variante".
                                        // Example: main detail 17 and variant 17 give "artikel";
                                        // variant 18 gives "variante" with swId "18".
                                        if (artikel.mainDetail.id == variante.id)
                                        {
                                            typ = "artikel";
                                            swId = position.articleId.ToString();
                                        }
                                        else
                                        {
                                            typ = "variante";
                                            swId = variante.id.ToString();
                                        }

                                        // The mapping is looked up by marketplace, local type and
                                        // shop id. Only the first match is used.
                                        var matching = connectionTools.GetList<MarktplatzMatching>("where (id_marktplatz = @id_marktplatz) and (zaltetix_typ = @y42_typ) and (marktplatz_id = @ida)", new { id_marktplatz = marktplatz.Id, ida = swId, y42_typ = typ }).FirstOrDefault();
                                        if (matching == null)
                                        {
                                            Log("Zum Marktplatz-Artikel " + position.articleNumber + " " + position.articleName + " konnte keine passende Zuordnung in unser zaltetix-Systemgefunden werden. Dieser Artikel wird übergangen.");
                                            // A position with no mapping is logged and left out,
                                            // but the order is still committed without it.
                                            continue;
                                        }

                                        // The local article is loaded by the id taken from the
                                        // mapping. A stale mapping leads to the skip below.
                                        var artikelModel = connectionTools.Get<Artikel>(matching.ZaltetixId);
                                        if (artikelModel == null)
                                        {
                                            Log("Zum Marktplatz-Artikel " + position.articleNumber + " " + position.articleName + " konnte keine passender Artikel in unserem zaltetix-Systemgefunden werden. Dieser Artikel wird übergangen.");
                                            continue;
                                        }

                                        SimpleLog.Info("Import Bestellungen: Suche Marke für Artikel " + position.articleName + " für Bestellung " + bestellung.number, true);
                                        // The brand is optional; a missing brand gives an empty
                                        // ArtikelMarke.
                                        var marke = connectionTools.Get<Marke>(artikelModel.MarkeId);

                                        string an = "";
                                        if (marke != null) an = marke.Name;

                                        // The number, name and tax key come from the local
                                        // article, while quantity, price and rate come from the
                                        // shop. Example: taxRate 19 is stored as MwSatz 0.19.
                                        var yBestellposition = new Bestellposition()
                                        {
                                            IdBestellung = yBestellung.Id,
                                            IdArtikel = artikelModel.Id,
                                            ArtikelImportKennung = artikelModel.ImportKennung,
                                            ArtikelImportId = artikelModel.ImportId,
                                            ArtikelMarke = an,
                                            ArtikelNummer = artikelModel.Artikelnummer,
                                            ArtikelBezeichnung = artikelModel.Bezeichnung,
                                            Anzahl = position.quantity,
                                            Preis = Convert.ToDecimal(position.price),
                                            MwStId = artikelModel.SteuersatzKennung,
                                            MwSatz = Convert.ToDecimal(position.taxRate / 100d),
                                            InWWSExportiertAm = null,
                                            InWWsVerarbeitet = 0
                                        };
                                        connectionMain.Insert(yBestellposition, transaction);
                                    }

                                    SimpleLog.Info("Import Bestellungen: Schreibe Bestellung " + bestellung.number + " in DB", true);
                                    // The commit happens only after the header, the addresses and
                                    // all mapped positions were inserted without error.
                                    transaction.Commit();
                                }
                                catch (Exception ex)
                                {
                                    // On any error in this order the transaction is rolled back
                                    // and the message is logged. Because nothing stays stored, the
                                    // order is still new on the next run and is tried again.
                                    Log(ex.Message);
                                    transaction.Rollback();
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log(ex.Message); }
                    finally
                    {
                        // This runs after a normal finish, a caught error or a shutdown return,
                        // but not after the connectivity return above.
                        SimpleLog.Info("Import Bestellungen: Schließe Bestellungs-Import ab", true);
                        // Sent before the connections close, so everything collected in this run
                        // goes out in one message.
                        SendeLogWennNotwendig();
                        connectionMain.Close(); connectionTools.Close();
                    }
                }
                catch (Exception ex) { SimpleLog.Error("Bestellungen: Worker_DoWorkAsync " + ex.Message, true); throw new Exception(ex.Message); }
                finally { Monitor.Exit(Semaphore.WorkerImportBestellungen); }
            }
        }

        /// <summary>
        /// Matches "mr" and "ms" in any letter case; every other value maps to "". A null
        /// salutation throws in ToLower; the error is logged and rethrown, which rolls back that
        /// order.
        /// </summary>
        private string Anrede(string swAnrede)
        {
            try
            {
                if (swAnrede.ToLower() == "mr") return "Herr";
                if (swAnrede.ToLower() == "ms") return "Frau";
                return "";
            }
            catch (Exception ex) { SimpleLog.Error("Bestellungen: Anrede " + ex.Message, true); throw new Exception(ex.Message); }
        }

        private void Log(string text)
        {
            // Each entry ends with a newline, so the sent message lists one problem per line. A
            // failure is logged and rethrown to the caller.
            try { lock (LogMsg) { LogMsg += text + "\n"; } }
            catch (Exception ex) { SimpleLog.Error("Bestellungen: Log " + ex.Message, true); throw new Exception(ex.Message); }
        }

        private void SendeLogWennNotwendig()
        {
            try
            {
                // Sends only when something was collected, to the recipients set in
                // EmpfaengerBenachrichtigungen, and then clears the buffer for the next run.
                if (string.IsNullOrWhiteSpace(LogMsg) == false)
                {
                    Nachricht.SendeNachrichtAnGruppe(default, "Connector für Shopware 5", SCSettings.Settings.EmpfaengerBenachrichtigungen, "Problem beim Import der Bestellungen aufgetreten", "Beim Versuch, die Bestellungen zu importieren, sind folgende Probleme aufgetreten:\n\n" + LogMsg, true);
                    lock (LogMsg) { LogMsg = ""; }
                }
            }
            catch (Exception ex) { SimpleLog.Error("Bestellungen: SendeLogWennNotwendig " + ex.Message, true); throw new Exception(ex.Message); }
        }
    }
}
