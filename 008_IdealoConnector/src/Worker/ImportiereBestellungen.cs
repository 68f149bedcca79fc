/*
 * Imports new idealo orders into the local order tables at a set interval. A five-second
 * DispatcherTimer starts a BackgroundWorker. Its run takes a shared lock, checks that the
 * configured interval has passed since the stored last-import time, obtains an OAuth token with
 * the stored client credentials and fetches the shop's new orders. Each order not yet stored for
 * the marketplace is written in its own transaction as billing address, optional shipping address,
 * order header and one position per known article. Errors are collected in LogMsg and sent as one
 * message to the configured recipient group at the end of each run that got past the credential
 * check.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using Newtonsoft.Json;

using Npgsql;

using brideTor;
using brideTor.Models.Std;

using IdealoConnector.ISettings;
using IdealoConnector.ITools;
using IdealoConnector.Models.JSON;
using Dapper;
using RestSharp;
using RestSharp.Authenticators;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable AssignNullToNotNullAttribute
// ReSharper disable PossibleInvalidOperationException

namespace IdealoConnector.Worker {
  public class ImportiereBestellungen {
    /// <summary>
    /// Fires every five seconds; the actual import cadence comes from
    /// Settings.TimerImportBestellungen, which Worker_DoWork checks.
    /// </summary>
    private readonly DispatcherTimer timerWorker = new DispatcherTimer();
    private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

    /// <summary>
    /// connectionMain carries the per-order transactions and inserts, while connectionTools does
    /// lookups outside them; both are opened and closed on every run.
    /// </summary>
    private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
    private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);

    /// <summary>
    /// Collects the error texts of one run; it is reset at the start of the run and after being
    /// sent.
    /// </summary>
    private string LogMsg { get; set; } = "";

    public ImportiereBestellungen() {
      Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport", "start", "0");
      timerWorker.Tick += DispatcherTimer_Tick;
      timerWorker.Interval = new TimeSpan(0, 0, 5);
      timerWorker.Start();
      Worker.DoWork += Worker_DoWork;
    }

    private void DispatcherTimer_Tick(object sender, EventArgs e) {
      // Skips the tick while a previous run is still going.
      if (!Worker.IsBusy) {
        Worker.RunWorkerAsync();
      }
    }

    private void Worker_DoWork(object sender, DoWorkEventArgs e) {
      // Non-blocking: if the shared lock is already held, this run is dropped instead of waiting.
      if (!Monitor.TryEnter(ITools.Semaphore.WorkerImportiereBestellungen)) {
        return;
      }
      try {
        try {
          // A missing option falls back to a timestamp far in the past, so the first run imports
          // at once; e.g. with an interval of 300 seconds and a last import 120 seconds ago, the
          // run returns here.
          var letzter = DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", "31-12-1970 00:00:00"));
          if (letzter.AddSeconds(Settings.TimerImportBestellungen) > DateTime.UtcNow) {
            return;
          }
          // The new timestamp is stored before importing, so a run that fails afterwards still
          // counts and the next attempt waits a full interval.
          Option.SchreibeOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", DateTime.UtcNow.ToString());
        }
        catch {
          // A failure while reading or writing the timestamp ends the run silently, without a log
          // entry.
          return;
        }
        // Returns only when both credentials are empty; with just one of them set, the token
        // request still runs.
        if(String.IsNullOrEmpty(Settings.ClientId) && String.IsNullOrEmpty(Settings.ClientPasswort)) {
          return;
        }
        try {
          string meldung = "";
          connectionMain.Open();
          connectionTools.Open();
          LogMsg = "";
          var marktplatz = ITools.Tools.IdealoConnectorMarktplatz();
          var anmeldeClient = new RestClient((Settings.APIAdresse)) {
            Authenticator = new HttpBasicAuthenticator(Settings.ClientId, Settings.ClientPasswort)
          };
          var tokenAnfrage = new RestRequest("/api/v2/oauth/token", Method.POST);
          // If the response cannot be parsed, or parses to null, the resulting exception reaches
          // the outer catch and is logged.
          var auth = JsonConvert.DeserializeObject<Auth>(anmeldeClient.Execute(tokenAnfrage).Content);
          RestClient client;
          RestRequest request;
          if (auth.access_token == null) {
            // A notification text is only built when both credentials are set; otherwise the run
            // ends without a message.
            if(!String.IsNullOrEmpty(Settings.ClientId) && !String.IsNullOrEmpty(Settings.ClientPasswort)) {
              meldung = "Die angegebenen Zugangsdaten sind ungültig";
            }
            // The TempDaten flag, written with 60 as its last argument, keeps a rejected login
            // from being reported on every run; while it reads "1", no further message is sent.
            if(!String.IsNullOrWhiteSpace(meldung) && TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ImportiereBestellungen.Fehler", "daten_holen", "0") == "0") {
              Nachricht.SendeNachrichtAnGruppe(null, "Connector für idealo", Settings.EmpfaengerBenachrichtigungen, "Problem beim Importieren der Bestellungen von idealo aufgetreten", "Beim Versuch, die Bestellungen von idealo zu importieren ist ein Fehler aufgetreten.\n\n" + meldung, true);
              TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ImportiereBestellungen.Fehler", "daten_holen", "1", 60);
            }
            return;
          }
          client = new RestClient((Settings.APIAdresse));
          request = new RestRequest("/api/v2/shops/{shopId}/new-orders");
          // The shop id comes from the token response, not from the settings.
          request.AddParameter("shopId", auth.shop_id, ParameterType.UrlSegment);
          request.AddParameter("Authorization", "Bearer " + auth.access_token, ParameterType.HttpHeader);
          var bestellungen = JsonConvert.DeserializeObject<List<Models.JSON.Bestellung>>(client.Execute(request).Content);
          foreach (var best in bestellungen) {
            // On system shutdown the timer is stopped for good; the finally blocks still send the
            // log, close the connections and release the lock.
            if (Zaltetix.TesteSystemAufShutdown()) { timerWorker.Stop(); return; }
            Zaltetix.BeachteCPULeistung();
            // Duplicate check by marketplace id and idealo order number, so orders that come back
            // from the new-orders call are skipped; it runs on connectionTools outside the
            // transaction, so it sees only committed orders.
            if (connectionTools.GetList<brideTor.Models.Std.Bestellung>("where id_marktplatz = @idm and marktplatz_bestellnummer = @mpnr", new {idm=marktplatz.Id, mpnr=best.idealoOrderId}).FirstOrDefault() != null) {
              continue;
            }
            // One transaction per order: a failure in any insert rolls back only this order's
            // addresses, header and positions.
            var trans = connectionMain.BeginTransaction();
            try {
              var jetzt = DateTime.UtcNow;
              // Status fields start at 0 and the date fields at the import time; the displayed
              // order number is the idealo id with an "ID" prefix, e.g. 4711 becomes "ID4711".
              var kopf = new brideTor.Models.Std.Bestellung {
                ImportKennung = Settings.ModulKennungOptionen,
                ImportId = best.idealoOrderId,
                ImportStand = best.created,
                IdMarktplatz = marktplatz.Id,
                Status_MP = 0,
                Status_MP_geaendertAm = jetzt,
                PortoBezahltAm_Mp = jetzt,
                PortoBezahltAm_Mp_geaendertAm = jetzt,
                Status_WWS = 0,
                PortoBezahltAm_WWS = jetzt,
                MarktplatzIdKunde = null,
                MarktplatzKundennummer = null,
                MarktplatzBestelltAm = best.created,
                MarktplatzBestellnummer = best.idealoOrderId,
                ZaltetixBestellnummer = "ID" + best.idealoOrderId,
                Waehrung = best.currency,
                ZahlungKennung = best.payment.paymentMethod,
                ZahlungText = best.payment.paymentMethod,
                ZahlungZusatz = null,
                ZahlungTransaktionskennung = best.payment.transactionId,
                Kommentar = null,
                Portokosten = best.shippingCosts,
                Versandart = best.fulfillment.method
              };
              // The house number stays empty; idealo's first address line is kept whole in
              // Strasse.
              var rechnungsadresse = new Adresse {
                Anrede = Anrede(best.billingAddress.salutation),
                Vorname = best.billingAddress.firstName,
                Nachname = best.billingAddress.lastName,
                EMail = best.customer.email,
                Telefon = best.customer.phone,
                Firma = null,
                Zusatz = best.billingAddress.adressLine2,
                Strasse = best.billingAddress.addressLine1,
                Hausnummer = "",
                Plz = best.billingAddress.postalCode,
                Stadt = best.billingAddress.city,
                Land = brideTor.Tools.LaenderBezeichnungMitCountryCode(best.billingAddress.countryCode),
                LandIso3 = brideTor.Tools.CountryISO2Convert(best.billingAddress.countryCode),
              };
              // The billing address is always inserted first because the header needs its id.
              rechnungsadresse.Id = Convert.ToInt32(connectionMain.Insert(rechnungsadresse, trans));
              kopf.IdRechnungsadresse = rechnungsadresse.Id;
              var lieferadresse = new Adresse {
                Anrede = Anrede(best.shippingAddress.salutation),
                Vorname = best.shippingAddress.firstName,
                Nachname = best.shippingAddress.lastName,
                EMail = best.customer.email,
                Firma = null,
                Zusatz = best.shippingAddress.adressLine2,
                Strasse = best.shippingAddress.addressLine1,
                Hausnummer = "",
                Plz = best.shippingAddress.postalCode,
                Stadt = best.shippingAddress.city,
                Land = brideTor.Tools.LaenderBezeichnungMitCountryCode(best.shippingAddress.countryCode),
                LandIso3 = brideTor.Tools.CountryISO2Convert(best.shippingAddress.countryCode),
              };
              // A separate shipping address is stored only when a compared field differs; e-mail
              // and phone are not compared, and when all fields match, IdLieferadresse is left
              // unset.
              if (lieferadresse.Anrede!=rechnungsadresse.Anrede || lieferadresse.Vorname!=rechnungsadresse.Vorname || lieferadresse.Nachname!=rechnungsadresse.Nachname || lieferadresse.Firma!=rechnungsadresse.Firma || lieferadresse.Zusatz!=rechnungsadresse.Zusatz || lieferadresse.Strasse!=rechnungsadresse.Strasse || lieferadresse.Hausnummer!=rechnungsadresse.Hausnummer || lieferadresse.Plz!=rechnungsadresse.Plz || lieferadresse.Stadt!=rechnungsadresse.Stadt || lieferadresse.Land!=rechnungsadresse.Land || lieferadresse.LandIso3!=rechnungsadresse.LandIso3) {
                lieferadresse.Id = Convert.ToInt32(connectionMain.Insert(lieferadresse, trans));
                kopf.IdLieferadresse = lieferadresse.Id;
              }
              // The header is inserted after the addresses and before the positions, which
              // reference its id.
              kopf.Id = Convert.ToInt32(connectionMain.Insert(kopf, trans));
              foreach (var pos in best.lineItems) {
                long artikelId = 0;
                try {
                  // A SKU that is not a number leaves artikelId at 0, which is then looked up as id
                  // 0.
                  artikelId = Convert.ToInt64(pos.sku);
                }
                catch { }
                // Looked up on connectionTools; an article that is not found is logged and only
                // this position is skipped, while the order itself is still committed.
                var artikel = connectionTools.Get<brideTor.Models.Std.Artikel>(artikelId);
                if (artikel == null) {
                  Log("Der Artikel " + pos.title + " mit der ID " + pos.sku + " konnte in unserem Zaltetix System nicht gefunden werden. Dieser Artikel wird übergangen");
                  continue;
                }
                // A missing brand leaves the brand name empty instead of failing the order.
                var marke = connectionTools.Get<brideTor.Models.Std.Marke>(artikel.MarkeId);
                string marken_name = "";
                if (marke != null) {
                  marken_name = marke.Name;
                }
                var position = new Bestellposition {
                  IdBestellung = kopf.Id,
                  IdArtikel = artikel.Id,
                  ArtikelImportKennung = artikel.ImportKennung,
                  ArtikelImportId = artikel.ImportId,
                  ArtikelMarke = marken_name,
                  ArtikelNummer = artikel.Artikelnummer,
                  ArtikelBezeichnung = artikel.Bezeichnung,
                  Anzahl = pos.quantity,
                  Preis = pos.price,
                  MwStId = artikel.SteuersatzKennung,
                  MwSatz = artikel.Steuersatz,
                  InWWSExportiertAm = null,
                  InWWsVerarbeitet = 0
                };
                connectionMain.Insert(position, trans);
              }
              trans.Commit();
            }
            catch (Exception e1) {
              // The order is rolled back and leaves no header behind, so the duplicate check lets
              // it be imported again on a later run.
              Log(e1.Message);
              trans.Rollback();
              continue;
            }
          }
        }
        catch (Exception ex) {
          // Errors outside a single order, such as in the token or order-list request, end the
          // whole run and are logged.
          Log(ex.Message);
        }
        finally {
          // Runs on every path past the credential check, including the early returns above.
          SendeLogWennNotwendig();
          connectionMain.Close();
          connectionTools.Close();
        }
      }
      finally {
        // Released in the outermost finally, so every return above still frees the lock.
        Monitor.Exit(ITools.Semaphore.WorkerImportiereBestellungen);
      }
    }

    /// <summary>
    /// Maps idealo's salutation codes; any other value, including null, yields an empty salutation.
    /// </summary>
    private string Anrede(string anrede) {
      if (anrede == "MR") { return "Herr"; }
      if (anrede == "MRS") { return "Frau"; }
      return "";
    }

    private void Log(string text) {
      // A blank line separates entries, so several errors read apart in one message.
      LogMsg += text + "\n\n";
    }
    private void SendeLogWennNotwendig() {
      // Sends at most one message per run with all collected entries, then clears the buffer.
      if (!String.IsNullOrWhiteSpace(LogMsg)) {
        Nachricht.SendeNachrichtAnGruppe(null, "Connector für idealo", Settings.EmpfaengerBenachrichtigungen, "Problem beim Abruf der Bestellungen aufgetreten", "Beim Versuch die Bestellungen abzurufen ist folgender Fehler aufgetreten:\n\n" + LogMsg, true);
        lock (LogMsg) {
          LogMsg = "";
        }
      }
    }
  }
}
