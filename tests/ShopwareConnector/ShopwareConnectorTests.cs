/*
 * Drives the connector's worker classes through single runs against an in-process Shop object on a
 * local port, then compares database rows, the shop's stored entities and its request log. The
 * constructor builds the shop and its base data only once, because xUnit creates a new instance
 * for each test while these fields are static. Lauf writes DateTime.MinValue as the last-run
 * option and invokes the worker's non-public handler by reflection. Artikel and LegeBestellung
 * prepare the database side and the shop side. Message and counter checks compare with values
 * taken before the run, since the shared database keeps rows from other tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using brideTor;
using Newtonsoft.Json.Linq;
using ShopwareConnector.SCSettings;
using ShopwareConnector.ShopwareApi.v6;
using ShopwareConnector.Worker;
using Shopware6Shop;
using Xunit;

namespace Tests.ShopwareConnector
{
    /// <summary>
    /// Die Worker des ShopwareConnectors, wie MainWindow sie anlegt, gegen den Shopware-6-Stellvertreter
    /// (stubs/Shopware6Shop) auf 127.0.0.1:56901. Ein Lauf ist der DoWork-Teil des Workers.
    /// </summary>
    [Collection("DB")]
    public class ShopwareConnectorTests
    {
        /// <summary>
        /// Shared by all tests of the class; once it is set, later constructor calls return at
        /// once.
        /// </summary>
        private static Shop shop;
        private static string storefront, kategorie;

        public ShopwareConnectorTests()
        {
            if (shop != null)
            {
                return;
            }
            shop = new Shop(56901, "SWIA-Test", "geheim");
            // Wie ShopVerbinden nach erfolgreicher Prüfung
            Settings.ShopURL = shop.Url;
            Settings.ClientId = "SWIA-Test";
            Settings.ClientSecret = "geheim";
            // Grunddaten des Shops
            shop.Lege("currency", new { isoCode = "EUR", name = "Euro", factor = 1 });
            shop.Lege("tax", new { name = "19 %", taxRate = 19 });
            // Lege returns the id of the new entity; storefront and kategorie are kept for the
            // export assertions.
            storefront = shop.Lege("sales-channel", new { name = "Storefront", customFields = new JArray() });
            // This second channel carries the not-sync flag, and the export test expects a
            // visibility entry for storefront alone.
            shop.Lege("sales-channel", new { name = "Marktplatz", customFields = new { muv_y42_sales_channel_y42_not_sync = true } });
            // SWT-K1 is the value the category script in the export test returns, which links the
            // exported product to this category.
            kategorie = shop.Lege("category", new { name = "Werkzeug", customFields = new { muv_y42_kategorie_kennung_kategorie = "SWT-K1" } });
            shop.Lege("media-default-folder", new { entity = "product", folder = new { id = Guid.NewGuid().ToString("N"), name = "Product Media" } });
        }

        private static void Lauf(object worker, string methode, string optionLetzterLauf)
        {
            // Wie "Bestellungen sofort einlesen": der letzte Lauf liegt weit zurück
            Option.SchreibeOption(Settings.ModulKennungOptionen + optionLetzterLauf, DateTime.MinValue.ToString());
            // Looks up the instance method by name among the non-public members and passes two
            // null arguments. GetMethod returns null for a name that does not match, and the call
            // then throws.
            worker.GetType().GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, new object[] { null, null });
        }

        private static long Artikel(string nummer, int steuerKennung, string einheit = null)
        {
            long marke = (long)Datenbank.Wert("insert into std.marken (name) values ('SWT-Marke') returning id");
            return (long)Datenbank.Wert("insert into std.artikel (artikelnummer, bezeichnung, langtext, warnhinweis, gtin, marke_id, steuersatz_kennung, grundpreis_bezug_einheit, grundpreis_menge, grundpreis_bezug_menge) " +
                "values (@nr, 'Artikel ' || @nr, 'Beschreibung', 'Nicht für Kinder', '4006381333931', @marke, @kennung, @einheit, 0.5, 1) returning id",
                ("@nr", nummer), ("@marke", marke), ("@kennung", steuerKennung), ("@einheit", einheit));
        }

        private static long Nachrichten(string betreff)
        {
            return (long)Datenbank.Wert("select count(*) from y42.nachrichten where betreff = @b", ("@b", betreff));
        }

        /// <summary>
        /// Creates the order and its related entities in the shop and returns the order id; each
        /// call adds fresh salutation, country and payment entities. For "AT" the delivery address
        /// gets its own country, street and city; otherwise it repeats the billing values, and the
        /// import assertion then expects no delivery address id.
        /// </summary>
        private static string LegeBestellung(string nummer, string lieferLand, params object[] positionen)
        {
            string herr = shop.Lege("salutation", new { displayName = "Herr" });
            string de = shop.Lege("country", new { name = "Deutschland", iso = "DE", iso3 = "DEU" });
            string land = lieferLand == "AT" ? shop.Lege("country", new { name = "Österreich", iso = "AT", iso3 = "AUT" }) : de;
            string zahlung = shop.Lege("payment-method", new { name = "Vorkasse", description = "Zahlung im Voraus" });
            // Generated here so that the billing address, transaction, delivery and line items can
            // reference the order before it is stored.
            string id = Guid.NewGuid().ToString("N");
            string rechnung = shop.Lege("order-address", new { orderId = id, salutationId = herr, countryId = de, firstName = "Max", lastName = "Muster", street = "Hauptstr. 1", zipcode = "20095", city = "Hamburg" });
            shop.Lege("order", new
            {
                id, orderNumber = nummer, currencyId = shop.Liste("currency")[0]["id"], billingAddressId = rechnung,
                orderDateTime = "2024-05-02T10:00:00.000+00:00", createdAt = "2024-05-02T10:00:01.000+00:00", customerComment = "Bitte klingeln",
                shippingCosts = new { totalPrice = 4.9 }, orderCustomer = new { customerId = "k1", customerNumber = "10001", email = "max@example.org" },
                stateMachineState = new { technicalName = "open", name = "Offen" }
            });
            shop.Lege("order-transaction", new { orderId = id, paymentMethodId = zahlung });
            shop.Lege("order-delivery", new { orderId = id, shippingOrderAddress = new { salutationId = herr, countryId = land, firstName = "Max", lastName = "Muster", street = lieferLand == "AT" ? "Ring 5" : "Hauptstr. 1", zipcode = "20095", city = lieferLand == "AT" ? "Wien" : "Hamburg" } });
            // Each anonymous position becomes a JObject, so that orderId can be added before it is
            // stored as an order line item.
            foreach (JObject p in positionen.Select(JObject.FromObject))
            {
                p["orderId"] = id;
                shop.Lege("order-line-item", p);
            }
            return id;
        }

        [Fact]
        public void ImportBestellungen_uebernimmt_neue_Bestellungen_und_schliesst_sie_im_Shop_ab()
        {
            var marktplatz = global::ShopwareConnector.SCTools.Tools.ShopConnectorMarktplatz();
            string matching = "mpm.marktplaetze_matching_" + marktplatz.Id.ToString("00000");
            long artikelA = Artikel("SWT-I1", 1), artikelB = Artikel("SWT-I2", 2);
            // Maps both articles to shop product ids in the marketplace's matching table. The
            // table name carries the id padded to five digits, so id 7 gives
            // mpm.marktplaetze_matching_00007. "p-fremd" is left unmapped.
            foreach (var (artikel, produkt) in new[] { (artikelA, "p-i1"), (artikelB, "p-i2") })
                Datenbank.Wert($"insert into {matching} (id_marktplatz, zaltetix_typ, zaltetix_id, marktplatz_id, im_marktplatz) values (@m, 'artikel', @a, @p, 1)", ("@m", marktplatz.Id), ("@a", artikel), ("@p", produkt));
            string id1 = LegeBestellung("SWT-10001", "DE",
                new { productId = "p-i1", productNumber = "SWT-I1", label = "Artikel 1", quantity = 2, unitPrice = 19.99, payload = new { customFields = new { muv_y42_artikel_vorbestellbar = false } } });
            string id2 = LegeBestellung("SWT-10002", "AT",
                new { productId = "p-i2", productNumber = "SWT-I2", label = "Artikel 2", quantity = 1, unitPrice = 15.0, payload = new { customFields = new { muv_y42_artikel_vorbestellbar = true, muv_y42_artikel_vorbestellbar_preis = 12.5 } } },
                new { productId = "p-fremd", productNumber = "SWT-GUTSCHEIN", label = "Gutschein", quantity = 1, unitPrice = -5.0, payload = new { customFields = new { } } });
            long meldungenVorher = Nachrichten("Problem beim Import der Bestellungen aufgetreten");

            var worker = new ImportBestellungen();
            // The count below expects 2 rows after both runs, so no order may be imported twice.
            Lauf(worker, "Worker_DoWorkAsync", ".ImportBestellungen.LetzterImport");
            Lauf(worker, "Worker_DoWorkAsync", ".ImportBestellungen.LetzterImport");

            Assert.Equal(2L, Datenbank.Wert("select count(*) from std.bestellungen where id_marktplatz = @m and marktplatz_bestellnummer like 'SWT-1000%'", ("@m", marktplatz.Id)));
            // Expected values: the order number prefixed with SW and the marketplace id, shipping
            // 4.9, billing country DEU, an empty field because the German delivery address matches
            // the billing address, price 19.99, quantity 2, and tax rate 19 from Kennung 1.
            Assert.Equal($"SW{marktplatz.Id}-SWT-10001|EUR|Vorkasse|4.9|Bitte klingeln|Muster|DEU||19.99|2|19",
                Datenbank.Wert("select b.zaltetix_bestellnummer || '|' || b.waehrung || '|' || b.zahlung_kennung || '|' || b.portokosten || '|' || b.kommentar || '|' || r.nachname || '|' || r.land_iso3 || '|' || " +
                    "coalesce(b.id_lieferadresse::text, '') || '|' || p.preis || '|' || p.anzahl || '|' || p.mwst_satz from std.bestellungen b join std.adressen r on r.id = b.id_rechnungsadresse " +
                    "join std.bestellpositionen p on p.id_bestellung = b.id where b.import_id = @id and p.id_artikel = @a", ("@id", id1), ("@a", artikelA)));
            // Abweichende Lieferadresse, Vorbestellpreis, die Gutschein-Zeile ohne Zuordnung fehlt
            Assert.Equal("Wien|AUT|12.5|7|1", Datenbank.Wert("select l.stadt || '|' || l.land_iso3 || '|' || p.preis || '|' || p.mwst_satz || '|' || count(*) over () from std.bestellungen b " +
                "join std.adressen l on l.id = b.id_lieferadresse join std.bestellpositionen p on p.id_bestellung = b.id where b.import_id = @id and p.id_artikel = @a", ("@id", id2), ("@a", artikelB)));
            // Exactly one new problem message is expected across both runs.
            Assert.Equal(meldungenVorher + 1, Nachrichten("Problem beim Import der Bestellungen aufgetreten"));
            // After the import, both orders must have the state completed in the shop.
            Assert.Equal("completed", (string)shop.Hole("order", id1)["stateMachineState"]["technicalName"]);
            Assert.Equal("completed", (string)shop.Hole("order", id2)["stateMachineState"]["technicalName"]);
        }

        [Fact]
        public void ExportArtikel_legt_neue_Artikel_an_und_aendert_den_mit_neuem_Preis()
        {
            var marktplatz = global::ShopwareConnector.SCTools.Tools.ShopConnectorMarktplatz();
            // The category script returns SWT-K1, the Kennung of the category created in the
            // constructor.
            Datenbank.Wert("update std.marktplaetze set script_kategorien = 'res = new List<string> { \"SWT-K1\" };' where id = @m", ("@m", marktplatz.Id));
            // C ohne Artikelnummer und Bezeichnung weist der Shop ab
            long artikelA = Artikel("SWT-E1", 1), artikelB = Artikel("SWT-E2", 2, "kg"), artikelC = Artikel(null, 1);
            foreach (var (artikel, preis) in new[] { (artikelA, 19.99m), (artikelB, 5.35m), (artikelC, 1m) })
            {
                // Each article gets a price in the marketplace's price list with reference price
                // 24.99 and a stock of 7 in its warehouse. These are the stock and list price
                // expected below.
                Datenbank.Wert("insert into std.artikel_preislisten_r (id_artikel, id_preisliste, preis, referenzpreis, anzahl) values (@a, @p, @preis, 24.99, 1)", ("@a", artikel), ("@p", marktplatz.PreislisteId), ("@preis", preis));
                Datenbank.Wert("insert into std.artikel_lager_r (id_artikel, id_lager, bestand) values (@a, @l, 7)", ("@a", artikel), ("@l", marktplatz.LagerId));
            }
            string bild = Path.Combine(Datenbank.Datenverzeichnis, "swt-e1.jpg");
            File.WriteAllBytes(bild, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
            // The stored size 7 matches the seven bytes written above and is the value the media
            // size check expects.
            Datenbank.Wert("insert into std.artikel_bilder (id_artikel, datei_pfad, datei_datum, datei_groesse, datei_checksumme) values (@a, @pfad, y42.utc_now(), 7, 'ABC')", ("@a", artikelA), ("@pfad", bild));
            long gesamtVorher = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelSync.Gesamt", "0"));
            long meldungenVorher = Nachrichten("Problem beim Export der Artikel aufgetreten");

            var worker = new ExportArtikel();
            Lauf(worker, "Worker_DoWork", ".ExportArtikel.LetzterExport");

            JObject a = shop.Liste("product").Single(p => (string)p["productNumber"] == "SWT-E1");
            JObject b = shop.Liste("product").Single(p => (string)p["productNumber"] == "SWT-E2");
            // The net price follows from gross price and tax: 19.99 / 1.19 = 16.79832…, expected
            // with four decimals as 16.7983. The description joins text and warning with two line
            // breaks, and the custom field holds the article's database id.
            Assert.Equal("Artikel SWT-E1|Beschreibung<br><br>Nicht für Kinder|7|19.99|16.7983|24.99|" + artikelA,
                string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}|{6}", a["name"], a["description"], a["stock"], a["price"][0]["gross"], a["price"][0]["net"], a["price"][0]["listPrice"]["gross"], a["customFields"]["muv_y42_artikel_zaltetix_id"]));
            Assert.Equal("SWT-Marke", (string)shop.Hole("product-manufacturer", (string)a["manufacturerId"])["name"]);
            Assert.Equal(7m, (decimal)shop.Hole("tax", (string)b["taxId"])["taxRate"]);
            Assert.Equal("kg", (string)shop.Hole("unit", (string)b["unitId"])["shortCode"]);
            // Only the storefront appears, because the channel with the not-sync flag gets no
            // visibility entry.
            Assert.Equal(new[] { storefront }, shop.Liste("product-visibility").Where(v => (string)v["productId"] == (string)a["id"]).Select(v => (string)v["salesChannelId"]));
            Assert.Equal(new[] { kategorie }, shop.Liste("product-category").Where(k => (string)k["productId"] == (string)a["id"]).Select(k => (string)k["categoryId"]));
            JObject media = shop.Hole("media", (string)shop.Liste("product-media").Single(m => (string)m["productId"] == (string)a["id"])["mediaId"]);
            // File name and extension come from the image path, and the size comes from
            // datei_groesse.
            Assert.Equal("swt-e1.jpg|7", media["fileName"] + "." + media["fileExtension"] + "|" + media["fileSize"]);
            string matching = "mpm.marktplaetze_matching_" + marktplatz.Id.ToString("00000");
            // A's matching row must hold the shop's product id and be marked as present in the
            // marketplace.
            Assert.Equal((string)a["id"], Datenbank.Wert($"select marktplatz_id from {matching} where zaltetix_typ = 'artikel' and zaltetix_id = @a and im_marktplatz = 1", ("@a", artikelA)));
            // Only A and B are counted; the shop rejects C.
            Assert.Equal(gesamtVorher + 2, Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelSync.Gesamt", "0")));
            Assert.Equal("0", Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelSync.Queue.Anz", ""));
            Assert.Equal(meldungenVorher + 1, Nachrichten("Problem beim Export der Artikel aufgetreten"));
            // The newest message carries the shop's validation text for C.
            Assert.Contains("This value should not be blank.", (string)Datenbank.Wert("select nachricht from y42.nachrichten where betreff = 'Problem beim Export der Artikel aufgetreten' order by id desc limit 1"));
            // C's matching row records one error and is not marked as present.
            Assert.Equal("1|0", Datenbank.Wert($"select fehler_anz || '|' || im_marktplatz from {matching} where zaltetix_typ = 'artikel' and zaltetix_id = @c", ("@c", artikelC)));

            // Neuer Preis für A: nur A wird geändert, nichts wird neu angelegt, C wartet nach seinem Fehler
            Datenbank.Wert("update std.artikel_preislisten_r set preis = 17.49 where id_artikel = @a", ("@a", artikelA));
            // Requests are counted before the second run, so only the new ones are checked.
            int anfragen = shop.Anfragen.Count;
            Lauf(worker, "Worker_DoWork", ".ExportArtikel.LetzterExport");

            var neu = shop.Anfragen.Skip(anfragen).ToList();
            // Among the new requests only one product PATCH, for A, and no product POST are
            // allowed. B is unchanged and C is not sent again.
            Assert.Equal(new[] { "PATCH /api/product/" + a["id"] }, neu.Where(x => x.StartsWith("PATCH") || x == "POST /api/product"));
            // a was read before the second run. The assertion expects the object returned by Liste
            // to show the patched price.
            Assert.Equal(17.49m, (decimal)a["price"][0]["gross"]);
            // The unchanged image must not be uploaded again.
            Assert.DoesNotContain(neu, x => x.StartsWith("POST /api/_action/media"));
        }

        /// <summary>
        /// Wie "Shop verbinden" nach einer falsch eingegebenen Adresse: jeder Client fragt seinen eigenen Shop nach der
        /// API-Wurzel, der zweite erreicht das Plugin also unter "/api".
        /// </summary>
        [Fact]
        public void Ein_Client_fragt_seinen_eigenen_Shop_nach_der_API_Wurzel()
        {
            // This client is only created, with a wrong path on the same shop. Requests are
            // counted after it, so only the second client's requests are checked.
            new ApiClient(shop.Url + "/shop", "SWIA-Test", "geheim");
            int anfragen = shop.Anfragen.Count;
            var client = new ApiClient(shop.Url, "SWIA-Test", "geheim");

            Assert.Contains("GET /api/currency", shop.Anfragen.Skip(anfragen));
            // The ping must go to the API root this client found, giving /api/y42/ping.
            client.PingResource.Add();
            Assert.Equal("POST /api/y42/ping", shop.Anfragen.Last());
        }

        [Fact]
        public void Abgewiesene_Zugangsdaten_werden_den_Administratoren_gemeldet()
        {
            Assert.False(new ApiClient(shop.Url, "SWIA-Test", "falsch").TesteAuth());

            // The worker is constructed while the wrong secret is set, and the setting is restored
            // right after. The expected failure can therefore only come from what the worker took
            // at construction.
            Settings.ClientSecret = "falsch";
            var worker = new ImportBestellungen();
            Settings.ClientSecret = "geheim";
            // Sets the client error entry to "0" with lifetime 60 before the runs, so both runs
            // start from the same stored value.
            TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".Worker.Fehler.Client", "0", 60);
            long vorher = Nachrichten("Problem beim Übertragen der Daten zum Shop aufgetreten");
            // Two failing runs, from which only one message is expected.
            Lauf(worker, "Worker_DoWorkAsync", ".ImportBestellungen.LetzterImport");
            Lauf(worker, "Worker_DoWorkAsync", ".ImportBestellungen.LetzterImport");

            // Eine Meldung je Stunde, mit dem Fehler des Shops
            Assert.Equal(vorher + 1, Nachrichten("Problem beim Übertragen der Daten zum Shop aufgetreten"));
            // The newest message must contain the shop's auth error text.
            Assert.Contains("Invalid or missing auth", (string)Datenbank.Wert("select nachricht from y42.nachrichten where betreff = 'Problem beim Übertragen der Daten zum Shop aufgetreten' order by id desc limit 1"));
        }
    }
}
