/*
 * Tests two workers of the generic shop connector end to end against the test database and the
 * local FTP server. Each test sets the connector's static FTP settings, prepares rows with
 * Datenbank.Wert and files in the server root, runs one worker pass through reflection, and then
 * checks database rows, stored options and files. Both tests share one FtpServer per class and
 * belong to the "DB" collection, so the database exists before they run.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using brideTor;
using GenerischerConnectorFuerShops.Worker;
using Xunit;
using Einstellungen = GenerischerConnectorFuerShops.LorreTia.Settings;
using ShopTools = GenerischerConnectorFuerShops.BrateBex.Tools;

namespace Tests.GenerischerConnectorFuerShops
{
    [Collection("DB")]
    public class WorkerTests : IClassFixture<FtpServer>
    {
        private readonly FtpServer ftp;

        public WorkerTests(FtpServer ftp)
        {
            this.ftp = ftp;
        }

        /// <summary>Ein Durchlauf des Workers, wie ihn sein Timer anstößt.</summary>
        private static void Durchlauf(object worker)
        {
            // Calls the private handler with a null sender and null event arguments; any exception
            // it throws arrives wrapped in a TargetInvocationException.
            worker.GetType().GetMethod("Worker_DoWorkAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, new object[] { null, null });
        }

        private static long NeuerArtikel(string nummer)
        {
            // The GTIN and steuersatz_kennung are fixed and only the number varies, so "GSC-B1"
            // gives the name "Artikel GSC-B1". The bigint id is unboxed as long.
            return (long)Datenbank.Wert("insert into std.artikel (artikelnummer, bezeichnung, gtin, steuersatz_kennung) values (@n, 'Artikel ' || @n, '4006381333931', 1) returning id", ("@n", nummer));
        }

        private static string Bestelldatei(string kopf, long artikelId)
        {
            // kopf goes right after the opening tag so each file can carry its own order number
            // and id. Everything else is fixed and matches the assertions: shipping fee 4.95, and
            // one item of the given article with quantity 2, price 12.50 and VAT 19.
            return "<PurchaseOrder>" + kopf + "<OrderDate>2024-05-01 10:00:00</OrderDate>" +
                "<ShippingAddress><FirstName>Lia</FirstName><LastName>Lager</LastName><Street>Weg 1</Street><Zip>12345</Zip><City>Ort</City><Country>DE</Country><Email>liefer@example.org</Email></ShippingAddress>" +
                "<BillingAddress><FirstName>Rolf</FirstName><LastName>Rechnung</LastName><Street>Gasse 2</Street><Zip>54321</Zip><City>Stadt</City><Country>DE</Country><Email>rechnung@example.org</Email></BillingAddress>" +
                "<Shipping><ShippingMethod>DHL</ShippingMethod><ShippingFee>4.95</ShippingFee></Shipping>" +
                "<Payment><Currency>EUR</Currency><PaymentStatus>bezahlt</PaymentStatus><PaymentMethod>paypal</PaymentMethod></Payment>" +
                "<OrderItems><OrderItem><ZaltetixId>" + artikelId + "</ZaltetixId><ArticleName>Artikel</ArticleName><Quantity>2</Quantity><Vat>19</Vat><Price>12.50</Price></OrderItem></OrderItems></PurchaseOrder>";
        }

        [Fact]
        public void ImportBestellungen_holt_neue_Bestellungen_und_verschiebt_die_Dateien()
        {
            Einstellungen.BestellungFTPHost = "127.0.0.1";
            Einstellungen.BestellungFTPPort = FtpServer.Port;
            Einstellungen.BestellungFTPUserName = FtpServer.Benutzer;
            Einstellungen.BestellungFTPPwd = FtpServer.Kennwort;
            Einstellungen.BestellungFTPTyp = 1;
            Einstellungen.BestellungVerzeichnis = "bestellungen";
            // Resets the stored last-import time so this pass does not depend on a value left
            // behind by an earlier run.
            Option.SchreibeOption(Einstellungen.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", "31-12-1970 00:00:00");

            var mp = ShopTools.ShopConnectorMarktplatz();
            long artikelId = NeuerArtikel("GSC-B1");
            // The matching table name carries the marketplace id padded to five digits, so id 7
            // gives mpm.marktplaetze_matching_00007. The row maps the article to the marketplace
            // id GSC-B1.
            Datenbank.Wert($"insert into mpm.marktplaetze_matching_{mp.Id:00000} (id_marktplatz, zaltetix_typ, zaltetix_id, marktplatz_id) values (@m, 'artikel', @a, 'GSC-B1')", ("@m", mp.Id), ("@a", artikelId));
            // diese Bestellung kennt die Datenbank schon (Bestellnummer wie in der Datei, andere PurchaseOrderId)
            Datenbank.Wert("insert into std.bestellungen (id_marktplatz, marktplatz_bestellnummer, marktplatz_bestellt_am) values (@m, 'T-1003', y42.utc_now())", ("@m", mp.Id));

            string verzeichnis = Path.Combine(ftp.Wurzel, "bestellungen");
            Directory.CreateDirectory(verzeichnis);
            // T-1001 has no PurchaseOrderId and T-1002 has one; T-1003 repeats the order number
            // already stored above but with a different id.
            File.WriteAllText(Path.Combine(verzeichnis, "y42_bestellung_1001.xml"), Bestelldatei("<PurchaseOrderNumber>T-1001</PurchaseOrderNumber>", artikelId));
            File.WriteAllText(Path.Combine(verzeichnis, "y42_bestellung_1002.xml"), Bestelldatei("<PurchaseOrderId>A-1002</PurchaseOrderId><PurchaseOrderNumber>T-1002</PurchaseOrderNumber>", artikelId));
            File.WriteAllText(Path.Combine(verzeichnis, "y42_bestellung_1003.xml"), Bestelldatei("<PurchaseOrderId>A-1003</PurchaseOrderId><PurchaseOrderNumber>T-1003</PurchaseOrderNumber>", artikelId));

            Durchlauf(new ImportBestellungen());

            // There is still only one T-1003 row, because the duplicate file must not create a
            // second order.
            Assert.Equal(1L, Datenbank.Wert("select count(*) from std.bestellungen where id_marktplatz = @m and marktplatz_bestellnummer = 'T-1003'", ("@m", mp.Id)));
            // One matching position each for T-1001 and T-1002 gives 2.
            Assert.Equal(2L, Datenbank.Wert("select count(*) from std.bestellungen b join std.bestellpositionen p on p.id_bestellung = b.id " +
                "where b.id_marktplatz = @m and b.marktplatz_bestellnummer in ('T-1001', 'T-1002') and p.id_artikel = @a and p.anzahl = 2 and p.preis = 12.50 and p.mwst_satz = 19",
                ("@m", mp.Id), ("@a", artikelId)));
            Assert.Equal("A-1002", Datenbank.Wert("select import_id from std.bestellungen where marktplatz_bestellnummer = 'T-1002'"));
            Assert.Equal(4.95m, Datenbank.Wert("select portokosten from std.bestellungen where marktplatz_bestellnummer = 'T-1001'"));
            Assert.Equal("liefer@example.org", Datenbank.Wert("select a.email from std.bestellungen b join std.adressen a on a.id = b.id_lieferadresse where b.marktplatz_bestellnummer = 'T-1001'"));
            Assert.Equal("rechnung@example.org", Datenbank.Wert("select a.email from std.bestellungen b join std.adressen a on a.id = b.id_rechnungsadresse where b.marktplatz_bestellnummer = 'T-1001'"));

            // All three files leave the folder, including the skipped duplicate. In the backup
            // pattern, ? matches the last digit of 1001 to 1003, and .bak* allows any suffix after
            // .bak.
            Assert.Empty(Directory.GetFiles(verzeichnis));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(verzeichnis, "backup"), "y42_bestellung_100?.xml.bak*").Length);
        }

        [Fact]
        public void ExportArtikel_legt_den_Feed_auf_den_Server_und_nur_nach_Aenderungen_erneut()
        {
            Einstellungen.ArtikelFTPHost = "127.0.0.1";
            Einstellungen.ArtikelFTPPort = FtpServer.Port;
            Einstellungen.ArtikelFTPUserName = FtpServer.Benutzer;
            Einstellungen.ArtikelFTPPwd = FtpServer.Kennwort;
            Einstellungen.ArtikelFTPTyp = 1;
            Einstellungen.ArtikelVerzeichnis = "artikel";
            // The feed script sets the currency that the EUR check below expects to find in the
            // feed.
            Einstellungen.ScriptGenerischerConnectorFuerShopsExportArtikelFeed = "generischerExportArtikel.Waehrung = \"EUR\";";
            string letzterExport = Einstellungen.ModulKennungOptionen + ".ExportArtikel.LetzterExport";
            Option.SchreibeOption(letzterExport, "31-12-1970 00:00:00");

            var mp = ShopTools.ShopConnectorMarktplatz();
            // Two articles, one of them with stock 0, which must still appear in the feed.
            foreach (var (nummer, preis, bestand) in new[] { ("GSC-E1", 9.99m, 5m), ("GSC-E2", 19.5m, 0m) })
            {
                long id = NeuerArtikel(nummer);
                // Each article gets two price rows: its own price at quantity 1, and 1 at quantity
                // 10. The feed checks below expect the quantity-1 price.
                Datenbank.Wert("insert into std.artikel_preislisten_r (id_artikel, id_preisliste, preis, anzahl) values (@a, @p, @preis, 1), (@a, @p, 1, 10)", ("@a", id), ("@p", mp.PreislisteId), ("@preis", preis));
                Datenbank.Wert("insert into std.artikel_lager_r (id_artikel, id_lager, bestand) values (@a, @l, @b)", ("@a", id), ("@l", mp.LagerId), ("@b", bestand));
            }
            string feed = Path.Combine(ftp.Wurzel, "artikel", "y42_artikel.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(feed));

            var worker = new ExportArtikel();
            Durchlauf(worker);

            string[] zeilen = File.ReadAllLines(feed);
            // A header line plus one line per article.
            Assert.Equal(3, zeilen.Length);
            Assert.Contains("ZaltetixId", zeilen[0]);
            Assert.Contains(zeilen, z => z.Contains("GSC-E1") && z.Contains("9.99") && z.Contains("EUR") && z.Contains("19"));
            Assert.Contains(zeilen, z => z.Contains("GSC-E2") && z.Contains("19.5"));
            // The export marks both articles as present on the marketplace; the pattern 'GSC-E_'
            // matches GSC-E1 and GSC-E2.
            Assert.Equal(2L, Datenbank.Wert($"select count(*) from mpm.marktplaetze_matching_{mp.Id:00000} where zaltetix_typ = 'artikel' and im_marktplatz = 1 and marktplatz_id like 'GSC-E_'"));
            Assert.Equal("2", Option.LeseOption(Einstellungen.ModulKennungOptionen + ".ExportArtikelFeed.ArtikelAnz", ""));

            // ohne Änderung kein neuer Feed; ein geänderter Artikel (neuer stand_daten) schreibt ihn wieder
            File.Delete(feed);
            // Resetting the last-export time alone must not bring the feed back. The same worker
            // instance runs all three passes.
            Option.SchreibeOption(letzterExport, "31-12-1970 00:00:00");
            Durchlauf(worker);
            Assert.False(File.Exists(feed));

            // stand_daten is moved one minute past now, so this article counts as changed for the
            // next pass.
            Datenbank.Wert("update std.artikel set stand_daten = y42.utc_now() + interval '1 minute' where artikelnummer = 'GSC-E2'");
            Option.SchreibeOption(letzterExport, "31-12-1970 00:00:00");
            Durchlauf(worker);
            Assert.Equal(3, File.ReadAllLines(feed).Length);
        }
    }
}
