using System.Reflection;
using brideTor;
using brideTor.Models.Std;
using Dapper;
using IdealoConnector.ISettings;
using IdealoConnector.Worker;
using Npgsql;
using Xunit;

namespace Tests.IdealoConnector
{
    [Collection("DB")]
    public class ImportiereBestellungenTests
    {
        private const string ADRESSE = "http://127.0.0.1:57100/";

        private static long LegeArtikelAn(string nummer)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                // The inserted article's key is cast to long; the test later uses it as the sku in
                // the order JSON.
                return (long)conn.Insert(new Artikel { Artikelnummer = nummer, Bezeichnung = "Artikel " + nummer, ImportKennung = "Test.Idealo", ImportId = nummer, SteuersatzKennung = 1 });
            }
        }

        private static string Bestellung(string nummer, string lieferLand, string positionen)
        {
            // The order number also forms the transactionId, so "1001" gives "T1001". The shipping
            // address differs from the billing address in addressLine2, city and country, and
            // positionen is inserted unchanged as the lineItems array.
            return "{\"idealoOrderId\":\"" + nummer + "\",\"created\":\"2026-12-01T10:15:00Z\",\"currency\":\"EUR\",\"shippingCosts\":4.95," +
                "\"payment\":{\"paymentMethod\":\"PAYPAL\",\"transactionId\":\"T" + nummer + "\"},\"fulfillment\":{\"method\":\"POSTAL\"}," +
                "\"customer\":{\"email\":\"kunde@example.org\",\"phone\":\"0123\"}," +
                "\"billingAddress\":{\"salutation\":\"MRS\",\"firstName\":\"Erika\",\"lastName\":\"Muster\",\"addressLine1\":\"Hauptstr. 1\",\"postalCode\":\"10115\",\"city\":\"Berlin\",\"countryCode\":\"DE\"}," +
                "\"shippingAddress\":{\"salutation\":\"MRS\",\"firstName\":\"Erika\",\"lastName\":\"Muster\",\"addressLine1\":\"Hauptstr. 1\",\"addressLine2\":\"Hinterhaus\",\"postalCode\":\"10115\",\"city\":\"Wien\",\"countryCode\":\"" + lieferLand + "\"}," +
                "\"lineItems\":[" + positionen + "]}";
        }

        private static void EinDurchlauf(ImportiereBestellungen worker)
        {
            // Each pass first resets the stored last-import time, so every run starts from the
            // same point whatever the previous run stored.
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", "31-12-1970 00:00:00");
            typeof(ImportiereBestellungen).GetMethod("Worker_DoWork", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, new object[] { null, null });
        }

        private static long Anzahl(string sql)
        {
            // Every query passed in here must use @k, which is bound to the module's option
            // identifier.
            return (long)Datenbank.Wert(sql, ("@k", Settings.ModulKennungOptionen));
        }

        [Fact]
        public void Importiert_neue_Bestellungen_einmal_und_meldet_falsche_Zugangsdaten()
        {
            long artikel1 = LegeArtikelAn("ID-1");
            long artikel2 = LegeArtikelAn("ID-2");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".APIAdresse", ADRESSE.TrimEnd('/'));
            Settings.ClientId = "client";
            Settings.ClientPasswort = "geheim";
            using (var api = new IdealoBestellApi.IdealoBestellApi(ADRESSE, "client", "geheim", "4711"))
            {
                api.Bestellungen.Add(Bestellung("1001", "DE", "{\"sku\":\"" + artikel1 + "\",\"title\":\"A\",\"quantity\":2,\"price\":19.99}"));
                // Order 1002 ships to AT and carries a second item whose sku 999999 matches no
                // article.
                api.Bestellungen.Add(Bestellung("1002", "AT", "{\"sku\":\"" + artikel2 + "\",\"title\":\"B\",\"quantity\":1,\"price\":5.5},{\"sku\":\"999999\",\"title\":\"fehlt\",\"quantity\":1,\"price\":1}"));

                var worker = new ImportiereBestellungen();
                EinDurchlauf(worker);

                // Both orders arrive, and all of them hang on a single marketplace row with
                // import_id 'master'.
                Assert.Equal(2L, Anzahl("select count(*) from std.bestellungen where import_kennung = @k"));
                Assert.Equal(1L, Anzahl("select count(*) from std.marktplaetze where import_kennung = @k and import_id = 'master'"));
                Assert.Equal(4.95m, Datenbank.Wert("select portokosten from std.bestellungen where marktplatz_bestellnummer = '1001'"));
                Assert.Equal(19m, Datenbank.Wert("select p.mwst_satz from std.bestellpositionen p join std.bestellungen b on b.id = p.id_bestellung where b.marktplatz_bestellnummer = '1001'"));
                // The two-letter code AT from the JSON is stored as AUT, with the country name
                // Österreich.
                Assert.Equal("AUT", Datenbank.Wert("select a.land_iso3 from std.adressen a join std.bestellungen b on b.id_lieferadresse = a.id where b.marktplatz_bestellnummer = '1002'"));
                Assert.Equal("Österreich", Datenbank.Wert("select a.land from std.adressen a join std.bestellungen b on b.id_lieferadresse = a.id where b.marktplatz_bestellnummer = '1002'"));
                // Only the known article becomes a position; the unknown sku leaves no row.
                Assert.Equal(1L, Datenbank.Wert("select count(*) from std.bestellpositionen p join std.bestellungen b on b.id = p.id_bestellung where b.marktplatz_bestellnummer = '1002'"));

                // zweiter Lauf: dieselben Bestellungen stehen noch als neu bei idealo, nichts kommt doppelt
                EinDurchlauf(worker);
                // The counts are unchanged, so neither the orders nor the marketplace were created
                // a second time.
                Assert.Equal(2L, Anzahl("select count(*) from std.bestellungen where import_kennung = @k"));
                Assert.Equal(1L, Anzahl("select count(*) from std.marktplaetze where import_kennung = @k"));

                Settings.ClientPasswort = "falsch";
                EinDurchlauf(worker);
                // After the run with the wrong password, the whole table holds exactly one such
                // message.
                Assert.Equal(1L, Datenbank.Wert("select count(*) from y42.nachrichten where absender = 'Connector für idealo' and nachricht like '%Zugangsdaten sind ungültig%'"));

                // idealo nicht erreichbar: der Fehler des Laufs geht als Nachricht hinaus
                const string AbrufFehler = "select count(*) from y42.nachrichten where absender = 'Connector für idealo' and betreff = 'Problem beim Abruf der Bestellungen aufgetreten'";
                // Counted relative to a baseline because earlier runs may already have left
                // messages with this subject.
                long vorher = (long)Datenbank.Wert(AbrufFehler);
                // Nothing is expected to listen on port 57101, so the request fails.
                Option.SchreibeOption(Settings.ModulKennungOptionen + ".APIAdresse", "http://127.0.0.1:57101");
                EinDurchlauf(worker);
                Assert.Equal(vorher + 1, Datenbank.Wert(AbrufFehler));
            }
        }
    }
}
