/*
 * Imports new orders from a Shopware 6 shop into the local PostgreSQL database on a timer, then
 * advances each imported order's state in the shop. A DispatcherTimer ticks every five seconds and
 * starts a BackgroundWorker. The worker uses a stored timestamp option to decide whether a run is
 * due, pings the shop, and walks the shop's latest orders. For each order not yet stored, it loads
 * the details through ApiClient and writes the addresses, header and line positions in one
 * transaction. Problems are gathered in LogMsg by Log and sent as a single group message by
 * SendeLogWennNotwendig at the end of each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Npgsql;
using ShopwareConnector.ShopwareApi.v6;
using ShopwareConnector.SCSettings;
using ShopwareConnector.SCTools;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Currency;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Order;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderLineItem;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderTransaction;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.PaymentMethod;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Salutation;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Country;
using brideTor;
using Dapper;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.OrderAddress;
using brideTor.Models.Std;
using Marke = brideTor.Models.Std.Marke;
using SimpleLog = brideTor.SimpleLog;

namespace ShopwareConnector.Worker
{
    class ImportBestellungen
    {
        /// <summary>
        /// Only triggers the worker; whether an import actually runs is decided later by the
        /// LetzterImport timestamp and Settings.TimerImportBestellungen.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timerWorker = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Runs the import on a thread-pool thread so the dispatcher thread that owns the timer is
        /// not blocked while the shop and database are queried.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Worker { get; set; } = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Used for every insert, always inside the per-order transaction, so a failing order
        /// leaves no partial rows.
        /// </summary>
        private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Used for lookups outside the transaction (duplicate check, matching, article, brand);
        /// under PostgreSQL it does not see rows the main connection has not yet committed.
        /// </summary>
        private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// The shop URL and credentials are read from Settings once, when this instance is built.
        /// </summary>
        private readonly ApiClient apiClientMain = new ApiClient(Settings.ShopURL, Settings.ClientId, Settings.ClientSecret);

        /// <summary>
        /// Collects the problem texts of the current run, separated by blank lines, until
        /// SendeLogWennNotwendig sends and clears them.
        /// </summary>
        private string LogMsg { get; set; } = "";

        public ImportBestellungen()
        {
            // Writes "0" to the BestellungenImport.Start option each time an instance is built;
            // the scheduling below reads and writes only the ImportBestellungen.LetzterImport key.
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Start", "0");

            // DispatcherTimer raises Tick on the dispatcher of the constructing thread, so the
            // instance should be built on a thread that runs a dispatcher loop.
            this.timerWorker.Tick += new EventHandler(DispatcherTimer_Tick);
            this.timerWorker.Interval = new TimeSpan(0, 0, 5);
            this.timerWorker.Start();

            // The handler is attached once, and every RunWorkerAsync call from the timer reuses
            // it.
            this.Worker.DoWork += Worker_DoWorkAsync;
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is still running,
            // so a tick during a long import is simply dropped.
            if (!this.Worker.IsBusy)
                this.Worker.RunWorkerAsync();
        }


        /// <summary>
        /// Runs one import pass: it checks whether a run is due, pings the shop, opens both
        /// connections, and stores each new order in its own transaction before moving the shop
        /// state forward. Every exit path, including the early returns, closes the connections
        /// (once opened) and releases the monitor.
        /// </summary>
        private void Worker_DoWorkAsync(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            // TryEnter does not wait; if the shared lock object is already held, this run is
            // skipped without any message and the next tick tries again.
            if (System.Threading.Monitor.TryEnter(Semaphore.WorkerImportBestellungen))
            {
                try
                {
                    /* Testen ob Import an der Reihe ist */
                    try
                    {
                        // Example: with a TimerImportBestellungen of 300 and a stored last import
                        // of 10:00:00 UTC, the next start is 10:05:00, and any tick before then
                        // returns. The default value makes the first run due at once.
                        DateTime nextWorkerStart = DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", "31-12-1970 00:00:00")).AddSeconds(Settings.TimerImportBestellungen);
                        if (nextWorkerStart > DateTime.UtcNow)
                            return;

                        // The timestamp is stored before the import, so a run that fails or takes
                        // long still counts, and the next one waits the full interval from its
                        // start.
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        // If reading or parsing the option fails, nothing is written, so the next
                        // tick tries again after five seconds.
                        return;
                    }

                    // Worker startet
                    SimpleLog.Info("Import Bestellungen: Worker_DoWorkAsync - anfang", true);
                    try
                    {
                        // Serves as a connectivity and authentication check before any database
                        // work; a failure here ends the run before the connections are opened.
                        apiClientMain.PingResource.Add();
                    }
                    catch (Exception ex)
                    {
                        // The flag suppresses repeated messages for later failed pings. Once
                        // TempDaten again returns the default "0", the next failure sends a new
                        // message.
                        if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".Worker.Fehler.Client", "0") == "0")
                        {
                            Nachricht.SendeNachrichtAnGruppe(null, "Connector für Shopware 6", "ad", "Problem beim Übertragen der Daten zum Shop aufgetreten", "Die Verbindung zum Shop ist gestört.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Shopware 6 aktuell NICHT in der Lage ist, Artikel mit Ihrem Shopware-Shop zu synchronisieren.\n\nFehler:\n" + ex.Message + "\n\nWichtiger Hinweis:\nSollte der Fehler \"Invalid or missing auth\" lauten, so schließen Sie bitte das Kontrollzentrum an diesem Computer und starten Sie es danach erneut. Im darauf folgenden Dialog können Sie die neuen Zugangsdaten eingeben.");
                            TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".Worker.Fehler.Client", "1", 60);
                        }
                        // Returning inside the outer try still reaches the Monitor.Exit in the
                        // outer finally, and no connection has been opened yet.
                        return;
                    }

                    SimpleLog.Info("Import Bestellungen: Worker_DoWorkAsync - init DB", true);

                    try
                    {
                        // Both connections are opened on every run and closed in the finally block
                        // below, even after an early return.
                        connectionMain.Open();
                        connectionTools.Open();


                        // On shutdown the timer is stopped so no further runs start; the finally
                        // below still sends the log and closes the connections.
                        if (Zaltetix.TesteSystemAufShutdown()) { this.timerWorker.Stop(); return; }
                        LogMsg = "";

                        Marktplatz marktplatz = SCTools.Tools.ShopConnectorMarktplatz();
                        // Table names for all following SimpleCRUD calls are resolved through a
                        // resolver built with this marketplace's id, so it has to be set before
                        // the first GetList, Get or Insert.
                        SimpleCRUD.SetTableNameResolver(new SimpleCrudResolver(marktplatz.Id));

                        SimpleLog.Info("Import Bestellungen: Hole letzte 2000 Bestellungen", true);
                        // The shop returns whole orders here, but only orderNumber, id and the
                        // timestamps are used from them; the full record is fetched again below.
                        foreach (Order order in apiClientMain.OrderResource.GetLastOrders())
                        {
                            if (Zaltetix.TesteSystemAufShutdown())
                            {
                                this.timerWorker.Stop();
                                return;
                            }
                            SimpleLog.Info("Import Bestellungen: Suche Bestellung " + order.orderNumber, true);

                            // Testen ob diese Bestellung schon vorhanden ist.
                            Bestellung thisBestellung = connectionTools.GetList<Bestellung>("where id_marktplatz = @idm and marktplatz_bestellnummer = @mpnr", new { idm = marktplatz.Id, mpnr = order.orderNumber }).FirstOrDefault();
                            if (thisBestellung == null)
                            {
                                // Order ist noch nicht verarbeitet.
                                SimpleLog.Info("Import Bestellungen: Bestellung " + order.orderNumber + " ist neu.", true);
                                SimpleLog.Info("Import Bestellungen: Hole Details für Bestellung " + order.orderNumber, true);

                                Order orderDetail;
                                Currency currency;
                                OrderTransaction thisOrderTransaction;
                                PaymentMethod thisPaymentMethod;
                                OrderAddress thisBillingOrderAddress;
                                OrderAddress thisShippingOrderAddress;
                                Salutation thisBillingSalutation;
                                Salutation thisShippingSalutation;
                                Country thisBillingCountry;
                                Country thisShippingCountry;

                                List<OrderLineItem> orderLineItems;

                                try
                                {
                                    // Any failure while loading the details skips this order
                                    // without a log entry. Nothing has been written yet, so it is
                                    // tried again on a later run as long as the shop still returns
                                    // it. If no transaction exists, FirstOrDefault gives null and
                                    // the next line throws, which leads to the same skip.
                                    orderDetail = apiClientMain.OrderResource.Get(order.id);


                                    currency = apiClientMain.CurrencyResource.Get(orderDetail.currencyId);
                                    thisOrderTransaction = apiClientMain.OrderTransactionResource.GetByOrderId(orderDetail.id).FirstOrDefault();
                                    thisPaymentMethod = apiClientMain.PaymentMethodResource.Get(thisOrderTransaction.paymentMethodId);

                                    thisBillingOrderAddress = apiClientMain.OrderAddressResource.Get(orderDetail.billingAddressId);
                                    thisShippingOrderAddress = apiClientMain.OrderDeliveryResource.GetByOrderId(orderDetail.id).shippingOrderAddress;
                                    thisBillingSalutation = apiClientMain.SalutationResource.Get(thisBillingOrderAddress.salutationId);
                                    // Reuses the billing salutation when both addresses share one
                                    // id, saving an API call; the country below is handled the
                                    // same way.
                                    if (thisShippingOrderAddress.salutationId == thisBillingOrderAddress.salutationId)
                                        thisShippingSalutation = thisBillingSalutation;
                                    else
                                        thisShippingSalutation = apiClientMain.SalutationResource.Get(thisShippingOrderAddress.salutationId);
                                    thisBillingCountry = apiClientMain.CountryResource.Get(thisBillingOrderAddress.countryId);
                                    if (thisShippingOrderAddress.countryId == thisBillingOrderAddress.countryId)
                                        thisShippingCountry = thisBillingCountry;
                                    else
                                        thisShippingCountry = apiClientMain.CountryResource.Get(thisShippingOrderAddress.countryId);

                                    orderLineItems = apiClientMain.OrderLineItemResource.GetByOrderId(orderDetail.id);

                                }
                                catch
                                {
                                    continue;
                                }

                                // Addresses, header and positions are written together; if any
                                // insert throws, the rollback in the catch removes everything
                                // written for this order.
                                NpgsqlTransaction transaction = connectionMain.BeginTransaction();
                                bool gespeichert = false;
                                try
                                {
                                    SimpleLog.Info("Import Bestellungen: Erstelle Header für Bestellung " + order.orderNumber, true);
                                    // One timestamp is taken per order so that every time field
                                    // set from it in this header carries the same value.
                                    DateTime SyncTimestamp = DateTime.UtcNow;
                                    // ZaltetixBestellnummer combines marketplace id and shop order
                                    // number, e.g. marketplace 3 and order 10042 give "SW3-10042".
                                    // ImportStand falls back to createdAt when updatedAt is null.
                                    Bestellung newBestellung = new Bestellung
                                    {
                                        ImportKennung = Settings.ModulKennungOptionen,
                                        ImportId = orderDetail.id,
                                        ImportStand = (order.updatedAt != null ? order.updatedAt : order.createdAt),
                                        IdMarktplatz = marktplatz.Id,
                                        Status_MP = 0,
                                        Status_MP_geaendertAm = SyncTimestamp,
                                        Status_WWS = 0,
                                        MarktplatzIdKunde = orderDetail.orderCustomer.customerId,
                                        MarktplatzKundennummer = orderDetail.orderCustomer.customerNumber,
                                        MarktplatzBestelltAm = orderDetail.orderDateTime,
                                        MarktplatzBestellnummer = orderDetail.orderNumber,
                                        ZaltetixBestellnummer = "SW" + marktplatz.Id + "-" + orderDetail.orderNumber,
                                        Waehrung = currency.isoCode,
                                        ZahlungKennung = thisPaymentMethod.name ?? "",
                                        ZahlungText = thisPaymentMethod.description ?? "",
                                        ZahlungZusatz = "",
                                        ZahlungTransaktionskennung = "",
                                        Kommentar = orderDetail.customerComment,
                                        Portokosten = orderDetail.shippingCosts.totalPrice,
                                        Versandart = ""
                                    };


                                    // The billing address is inserted first because the header
                                    // needs its generated id.
                                    Adresse thisRechnungsadresse = new Adresse
                                    {
                                        Anrede = thisBillingSalutation.displayName,
                                        Vorname = thisBillingOrderAddress.firstName,
                                        Nachname = thisBillingOrderAddress.lastName,
                                        EMail = orderDetail.orderCustomer.email,
                                        Telefon = thisBillingOrderAddress.phoneNumber,
                                        Firma = thisBillingOrderAddress.company,
                                        Zusatz = thisBillingOrderAddress.additionalAddressLine1,
                                        Strasse = thisBillingOrderAddress.street,
                                        Hausnummer = "",
                                        Plz = thisBillingOrderAddress.zipcode,
                                        Stadt = thisBillingOrderAddress.city,
                                        Land = thisBillingCountry.name,
                                        LandIso3 = thisBillingCountry.iso3
                                    };
                                    // SimpleCRUD's Insert returns the new key as an object-typed
                                    // value, which is converted to the int id here.
                                    thisRechnungsadresse.Id = Convert.ToInt32(connectionMain.Insert(thisRechnungsadresse, transaction));
                                    newBestellung.IdRechnungsadresse = thisRechnungsadresse.Id;


                                    Adresse thisLieferadresse = new Adresse
                                    {
                                        Anrede = thisShippingSalutation.displayName,
                                        Vorname = thisShippingOrderAddress.firstName,
                                        Nachname = thisShippingOrderAddress.lastName,
                                        Firma = thisShippingOrderAddress.company,
                                        Zusatz = thisShippingOrderAddress.additionalAddressLine1,
                                        Strasse = thisShippingOrderAddress.street,
                                        Hausnummer = "",
                                        Plz = thisShippingOrderAddress.zipcode,
                                        Stadt = thisShippingOrderAddress.city,
                                        Land = thisShippingCountry.name,
                                        LandIso3 = thisShippingCountry.iso3
                                    };

                                    // A separate delivery address row is only stored when at least
                                    // one printed field differs; otherwise IdLieferadresse keeps
                                    // its default. Example: the same person and street with a
                                    // different Plz gives a second row. EMail and Telefon are not
                                    // compared, since the delivery address does not set them.
                                    if (thisLieferadresse.Anrede != thisRechnungsadresse.Anrede ||
                                        thisLieferadresse.Vorname != thisRechnungsadresse.Vorname ||
                                        thisLieferadresse.Nachname != thisRechnungsadresse.Nachname ||
                                        thisLieferadresse.Firma != thisRechnungsadresse.Firma ||
                                        thisLieferadresse.Zusatz != thisRechnungsadresse.Zusatz ||
                                        thisLieferadresse.Strasse != thisRechnungsadresse.Strasse ||
                                        thisLieferadresse.Hausnummer != thisRechnungsadresse.Hausnummer ||
                                        thisLieferadresse.Plz != thisRechnungsadresse.Plz ||
                                        thisLieferadresse.Stadt != thisRechnungsadresse.Stadt ||
                                        thisLieferadresse.Land != thisRechnungsadresse.Land ||
                                        thisLieferadresse.LandIso3 != thisRechnungsadresse.LandIso3)
                                    {
                                        thisLieferadresse.Id = Convert.ToInt32(connectionMain.Insert(thisLieferadresse, transaction));
                                        newBestellung.IdLieferadresse = thisLieferadresse.Id;
                                    }

                                    // The header is inserted after the addresses, whose ids it
                                    // references, and before the positions, which need its
                                    // generated Id.
                                    newBestellung.Id = Convert.ToInt32(connectionMain.Insert(newBestellung, transaction));


                                    foreach (var thisOrderItem in orderLineItems)
                                    {
                                        SimpleLog.Info("Import Bestellungen: Bearbeite Artikel " + thisOrderItem.label + " für Bestellung " + orderDetail.orderNumber, true);

                                        string artNr = null;
                                        string marktplatzKennung = null;

                                        marktplatzKennung = "artikel";
                                        // The shop product id is the lookup key, matched against
                                        // MarktplatzMatching rows of type "artikel" for this
                                        // marketplace.
                                        artNr = thisOrderItem.productId;

                                        // Nach dem neuen(seit 27.08.2019) Matching-System suchen
                                        MarktplatzMatching matching = connectionTools.GetList<MarktplatzMatching>("where (id_marktplatz = @id_marktplatz) and (zaltetix_typ = @y42_typ) and (marktplatz_id = @ida)", new { id_marktplatz = marktplatz.Id, y42_typ = marktplatzKennung, ida = artNr }).FirstOrDefault();
                                        // An unmatched line is left out, but the order itself is
                                        // still committed without it; the message goes into the
                                        // run's log mail.
                                        if (matching == null)
                                        {
                                            // Matching hat keinen Artikel im Shop gefunden
                                            Log("Zum Marktplatz-Artikel " + thisOrderItem.productNumber + " " + thisOrderItem.label + " konnte keine passende Zuordnung in unser zaltetix-Systemgefunden werden. Dieser Artikel wird übergangen.");
                                            continue;
                                        }

                                        //Mit "ArtikelId" den Torronex-Artikel matchen, auf den der Onlineshopartikel verweist.
                                        Artikel zaltetixArtikel = connectionTools.Get<Artikel>(matching.ZaltetixId);
                                        // Matching points to an article id that is not stored
                                        // locally; this line is also left out of the order and
                                        // logged.
                                        if (zaltetixArtikel == null)
                                        {
                                            // Da der zaltetix-Artikel nicht gefunden werden kann, ist beim Matching was schief gelaufen. Daher diesen überspringen
                                            Log("Zum Marktplatz-Artikel " + thisOrderItem.productNumber + " " + thisOrderItem.label + " konnte keine passender Artikel in unserem zaltetix-Systemgefunden werden. Dieser Artikel wird übergangen.");
                                            continue;
                                        }

                                        // Marke des Torronex-Artikel wird benötigt
                                        SimpleLog.Info("Import Bestellungen: Suche Marke für Artikel " + thisOrderItem.productNumber + " für Bestellung " + orderDetail.orderNumber, true);

                                        // The brand is optional: a missing brand row leaves the
                                        // position's brand text empty.
                                        Marke zaltetixMarke = connectionTools.Get<Marke>(zaltetixArtikel.MarkeId);
                                        var markenBezeichnung = "";
                                        if (zaltetixMarke != null)
                                            markenBezeichnung = zaltetixMarke.Name;



                                        // Handelt es sich um eine Vorbestell-Order?
                                        if (thisOrderItem.payload.customFields.muv_y42_artikel_vorbestellbar)
                                        {
                                            // Setze neuen Preis aus den CustomFields
                                            if (thisOrderItem.payload.customFields.muv_y42_artikel_vorbestellbar_preis != null && thisOrderItem.payload.customFields.muv_y42_artikel_vorbestellbar_preis > 0)
                                                thisOrderItem.unitPrice = thisOrderItem.payload.customFields.muv_y42_artikel_vorbestellbar_preis.Value;
                                        }

                                        // The number, description and tax values come from the
                                        // local article, while quantity and price come from the
                                        // shop line.
                                        Bestellposition newPosition = new Bestellposition
                                        {
                                            // Header-Daten
                                            IdBestellung = newBestellung.Id,

                                            //Artikelmatching-Daten
                                            IdArtikel = zaltetixArtikel.Id,
                                            ArtikelImportKennung = zaltetixArtikel.ImportKennung,
                                            ArtikelImportId = zaltetixArtikel.ImportId,

                                            // Artikel-Positionsdaten
                                            ArtikelMarke = markenBezeichnung,
                                            ArtikelNummer = zaltetixArtikel.Artikelnummer,
                                            ArtikelBezeichnung = zaltetixArtikel.Bezeichnung,
                                            Anzahl = thisOrderItem.quantity,
                                            Preis = thisOrderItem.unitPrice,
                                            MwStId = zaltetixArtikel.SteuersatzKennung,
                                            MwSatz = zaltetixArtikel.Steuersatz,

                                            // Sync-Steuerungsdaten
                                            InWWSExportiertAm = null,
                                            InWWsVerarbeitet = 0
                                        };


                                        // Position in die zaltetix-Datenbank schreiben
                                        connectionMain.Insert(newPosition, transaction);
                                    }

                                    // Commit
                                    SimpleLog.Info("Import Bestellungen: Schreibe Bestellung " + orderDetail.orderNumber + " in DB", true);
                                    // The order is stored once the commit succeeds, and
                                    // gespeichert records that no rollback is allowed any more.
                                    transaction.Commit();
                                    gespeichert = true;

                                    // Each call returns the new state, so the two checks chain. An
                                    // "open" order becomes in_progress and then completed in the
                                    // same run, an "in_progress" order only gets the second step,
                                    // and orders in any other state are left alone.
                                    if (orderDetail.stateMachineState.technicalName == "open")
                                        orderDetail.stateMachineState = apiClientMain.OrderResource.SetzeStatusAufInBearbeitung(orderDetail.id);

                                    if (orderDetail.stateMachineState.technicalName == "in_progress")
                                        orderDetail.stateMachineState = apiClientMain.OrderResource.SetzeStatusAufAbgeschlossen(orderDetail.id);

                                }
                                catch (Exception ex2)
                                {
                                    // Errors for one order are collected and the loop moves on to
                                    // the next order.
                                    Log(ex2.Message);
                                    // After the commit only the shop's state change failed; the order
                                    // stays stored and there is nothing to roll back.
                                    if (!gespeichert)
                                        transaction.Rollback();
                                }
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Catches failures outside the per-order handling, such as opening the
                        // connections, the marketplace lookup or fetching the order list; the run
                        // ends after logging.
                        Log(ex1.Message);
                    }
                    /* Finally wird immer ausgeführt auch bei "return" */
                    finally
                    {
                        // Sends any collected problems before the connections are closed, so a run
                        // ending early still reports what it found.
                        SimpleLog.Info("Import Bestellungen: Schließe Bestellungs-Import ab", true);
                        SendeLogWennNotwendig();
                        connectionMain.Close();
                        connectionTools.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Rethrowing makes BackgroundWorker end the run with this exception, which
                    // carries only the message text; the finally below still releases the monitor.
                    SimpleLog.Error("Bestellungen: Worker_DoWorkAsync " + ex.Message, true);
                    throw new Exception(ex.Message);
                }
                finally
                {
                    // Reached only when TryEnter succeeded, since the whole block sits inside that
                    // if.
                    System.Threading.Monitor.Exit(Semaphore.WorkerImportBestellungen);
                }
            }

        }

        /// <summary>
        /// Blank lines and carriage returns are stripped first, and texts with nothing left (for
        /// example "\r\n   \r\n") are ignored. Other texts are appended to LogMsg and saved as the
        /// last log entry with a UTC time. Once the buffer grows past 10000 characters it is sent
        /// at once instead of at the end of the run.
        /// </summary>
        private void Log(string text)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(System.Text.RegularExpressions.Regex.Replace(text, @"^\s*$\n|\r", string.Empty, System.Text.RegularExpressions.RegexOptions.Multiline).TrimEnd()))
                {
                    lock (LogMsg)
                        LogMsg += text + "\n\n";

                    // Overwrites the previous entry, so these options always hold only the most
                    // recent text and its time.
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "eintrag", text);
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "zeit", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));

                    if (LogMsg.Length > 10000)
                        SendeLogWennNotwendig();
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Error("ImportBestellungen: Log " + ex.Message, true);
                // Rethrowing here reaches the caller's catch, so a failure in Log inside the
                // per-order catch escapes that order's handling before the rollback line is
                // reached.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends all collected problems to the group in Settings.EmpfaengerBenachrichtigungen. The
        /// buffer is cleared only after the send call returns, so texts from a failed send stay and
        /// go out with the next flush.
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            try
            {
                lock (LogMsg)
                {
                    // An empty or whitespace-only buffer sends nothing, so runs without problems
                    // produce no message.
                    if (!String.IsNullOrWhiteSpace(LogMsg))
                    {
                        Nachricht.SendeNachrichtAnGruppe(null, "Connector für Shopware 6", Settings.EmpfaengerBenachrichtigungen, "Problem beim Import der Bestellungen aufgetreten", "Beim Versuch, die Bestellungen zu importieren, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                        LogMsg = "";
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Error("ImportBestellungen: SendeLogWennNotwendig " + ex.Message, true);
                throw new Exception(ex.Message);
            }
        }

    }

}
