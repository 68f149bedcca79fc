/*
 * Drives the DorlaBex workers ImportArtikel and ExportBestellungen against the test database, with
 * their files placed in a throwaway working directory by ImArbeitsverzeichnis. NeueBestellung
 * builds the orders that both tests use. The import test calls the non-public Worker_DoWork by
 * reflection so that it runs to the end on the test thread, while the export test lets the
 * constructor start its BackgroundWorker and polls it until it is idle. Database checks come after
 * ImArbeitsverzeichnis returns, since they do not need the files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using brideTor;
using DorlaBex.Worker;
using Xunit;
using BCSettings = DorlaBex.BCSettings.Settings;

namespace Tests.DorlaBex
{
    /// <summary>
    /// Die Worker des DorlaBex, wie MainWindow sie anlegt. Ihre Dateien (c:\shoptmp\...) sind unter Linux
    /// relative Namen, daher laeuft jeder Test in einem eigenen Arbeitsverzeichnis.
    /// </summary>
    [Collection("DB")]
    public class DorlaBexTests
    {
        private static long NeueBestellung(string nummer, params (string kennung, string artikel, bool exportiert)[] positionen)
        {
            // One statement inserts the billing address and the order that references it through
            // the CTE. The returned order id is unboxed as long, so the id column must come back
            // as a 64-bit value.
            long id = (long)Datenbank.Wert("with a as (insert into std.adressen (nachname, stadt) values ('Muster', 'Berlin') returning id) " +
                "insert into std.bestellungen (marktplatz_bestellt_am, marktplatz_bestellnummer, id_rechnungsadresse) select y42.utc_now(), @nr, a.id from a returning id", ("@nr", nummer));
            foreach (var p in positionen)
            {
                // Every position gets quantity 2 and price 9.5. The case expression leaves
                // in_wws_exportiert_am null unless the position is marked as exported.
                Datenbank.Wert("insert into std.bestellpositionen (id_bestellung, artikel_import_kennung, artikel_nummer, anzahl, preis, in_wws_exportiert_am) " +
                    "values (@b, @k, @a, 2, 9.5, case when @e then y42.utc_now() end)", ("@b", id), ("@k", p.kennung), ("@a", p.artikel), ("@e", p.exportiert));
            }
            return id;
        }

        private static void ImArbeitsverzeichnis(Action test)
        {
            string vorher = Directory.GetCurrentDirectory();
            // The "N" format gives 32 hex digits without hyphens, so every call gets a directory
            // name of its own.
            string verzeichnis = Path.Combine(Path.GetTempPath(), "dorlabex_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(verzeichnis);
            Directory.SetCurrentDirectory(verzeichnis);
            try
            {
                test();
            }
            finally
            {
                // The old directory is restored before the delete and inside finally, so a failing
                // assertion in test still returns the process to where it was and removes every
                // file below the temporary directory.
                Directory.SetCurrentDirectory(vorher);
                Directory.Delete(verzeichnis, true);
            }
        }

        [Fact]
        public void ImportArtikel_liest_Bestellstatus_und_Tagesdatei()
        {
            // Ein alter Artikel aus einer frueheren Tagesdatei, hinter 5000 fremden Zeilen
            Datenbank.Wert("insert into std.artikel (import_kennung, import_id) select 'DorlaBexFremd', g::text from generate_series(1, 5000) g");
            // import_stand in 2000 lies before any run, so this article counts as coming from an
            // earlier daily file and is expected to be removed.
            long alt = (long)Datenbank.Wert("insert into std.artikel (import_kennung, import_id, import_stand) values ('DorlaBex', 'dbx-alt', '2000-01-01') returning id");
            long bestellung = NeueBestellung("DBX-S", ("DorlaBex", "77;S-1", true), ("DorlaBex", "77;S-2", true));
            try
            {
                ImArbeitsverzeichnis(() =>
                {
                    // One status line of the form "<order id>;1000"; both positions of that order
                    // are already marked as exported.
                    File.WriteAllText(@"c:\shoptmp\export\best_status.csv", bestellung + ";1000\r\n");
                    // dbx-1 carries every field, dbx-2 has brand 0 and no brand name, and dbx-3
                    // has the invalid MwSt value "x". Each row is checked separately below.
                    File.WriteAllText(@"c:\shoptmp\export\artikel_daily.csv", string.Join("\r\n",
                        "IndexNr\tLieferantenNummer\tLieferantenName\tMarkeNr\tMarkeName\tGTIN\tArtikelNummer\tBezeichnung\tPreis\tOriginalPreis\tMwStSatz\tLagerBestand",
                        "dbx-1\t77\tGroßhandel Nord\t5\tNordmarke\t4006381333931\tA-1\tKäse\t12,50\t15,00\t1\t7",
                        "dbx-2\t77\tGroßhandel Nord\t0\t\t\tA-2\tBrot\t3,20\t\t2\t",
                        "dbx-3\t77\tGroßhandel Nord\t0\t\t\tA-3\tKaputt\t1,00\t\tx\t1"), Encoding.GetEncoding(1252));
                    BCSettings.MinGroesseDatei = 0;
                    Option.LoescheOption("DorlaBex.ImportArtikel.LetzterImport");

                    var worker = new ImportArtikel();
                    // The method is non-public, so it is invoked by reflection. Any exception it
                    // throws reaches the test wrapped in a TargetInvocationException.
                    typeof(ImportArtikel).GetMethod("Worker_DoWork", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, new object[] { null, null });

                    Assert.True(File.Exists(@"c:\shoptmp\export\best_status.bak"));
                    Assert.True(File.Exists(@"c:\shoptmp\export\artikel_daily.bak"));
                });

                // The literal 1000 is an int, so this only passes if status_wws is read back as a
                // 32-bit integer.
                Assert.Equal(1000, Datenbank.Wert("select status_wws from std.bestellungen where id = @id", ("@id", bestellung)));
                Assert.Equal(2L, Datenbank.Wert("select count(*) from std.bestellpositionen where id_bestellung = @id and in_wws_verarbeitet = 1", ("@id", bestellung)));

                Assert.Equal("Käse", Datenbank.Wert("select bezeichnung from std.artikel where import_kennung = 'DorlaBex' and import_id = 'dbx-1'"));
                // The inner joins make the query return null, and the test fail, unless the
                // article has a price on the preisliste with import_id 'master', a stock row, and
                // a supplier link to its main supplier. "77;A-1" joins the supplier number and
                // article number from the file, and 12.50 keeps its two decimals in the text.
                Assert.Equal("77;A-1|1|Nordmarke|Großhandel Nord|12.50|15.00|7", Datenbank.Wert(
                    "select a.artikelnummer || '|' || a.steuersatz_kennung || '|' || m.name || '|' || l.name || '|' || p.preis || '|' || p.referenzpreis || '|' || r.bestand " +
                    "from std.artikel a join std.marken m on m.id = a.marke_id join std.lieferanten l on l.id = a.hauptlieferant_id " +
                    "join std.artikel_preislisten_r p on p.id_artikel = a.id join std.preislisten pl on pl.id = p.id_preisliste and pl.import_id = 'master' " +
                    "join std.artikel_lager_r r on r.id_artikel = a.id join std.artikel_lieferanten_r al on al.id_artikel = a.id and al.id_lieferant = l.id " +
                    "where a.import_kennung = 'DorlaBex' and a.import_id = 'dbx-1'"));
                // ohne Marke gilt die Hauptmarke des Lieferanten
                Assert.Equal("~#~77~#~", Datenbank.Wert("select m.import_id from std.artikel a join std.marken m on m.id = a.marke_id where a.import_kennung = 'DorlaBex' and a.import_id = 'dbx-2'"));

                // die Zeile mit fehlerhafter MwSt wird nicht importiert, sondern gemeldet
                Assert.Equal(0L, Datenbank.Wert("select count(*) from std.artikel where import_kennung = 'DorlaBex' and import_id = 'dbx-3'"));
                Assert.Equal(1L, Datenbank.Wert("select count(*) from y42.nachrichten where absender = 'Connector für GARROLIN ShopControl3' and nachricht like '%A-3 Kaputt%fehlerhafte MwSt-Angaben%'"));

                // Nach der Tagesdatei sind Daten früherer Stände entfernt
                Assert.Equal(0L, Datenbank.Wert("select count(*) from std.artikel where id = @id", ("@id", alt)));
                Assert.Equal("1", Option.LeseOption("DorlaBex.ArtikelImport.Komplett", "start", "0"));
            }
            finally
            {
                // Removes the 5000 extra rows whether the assertions passed or not.
                Datenbank.Wert("delete from std.artikel where import_kennung = 'DorlaBexFremd'");
            }
        }

        [Fact]
        public void ExportBestellungen_schreibt_neue_Bestellungen_als_XML()
        {
            // The three orders cover a pure DorlaBex order, a mixed one with one foreign position,
            // and one with only a foreign position.
            long erste = NeueBestellung("DBX-1", ("DorlaBex", "77;A-1", false), ("DorlaBex", "77;A-2", false));
            long zweite = NeueBestellung("DBX-2", ("DorlaBex", "77;A-1", false), ("Fremd", "F-1", false));
            long fremde = NeueBestellung("DBX-3", ("Fremd", "F-2", false));

            ImArbeitsverzeichnis(() =>
            {
                Option.LoescheOption("DorlaBex.ExportBestellungen.LetzterExport");
                // Der Konstruktor startet den ersten Durchlauf sofort
                var worker = new ExportBestellungen();
                // The BackgroundWorker sits behind a non-public property. The loop polls it every
                // 50 ms with no time limit, so the test waits for as long as the export runs.
                var hintergrund = (BackgroundWorker)typeof(ExportBestellungen).GetProperty("Worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
                while (hintergrund.IsBusy)
                {
                    Thread.Sleep(50);
                }

                // On Linux the part before "/" is a single directory name relative to the working
                // directory, so the file is best-<id>.xml inside a directory literally named
                // "c:\shoptmp\import\".
                string xml = File.ReadAllText(@"c:\shoptmp\import\/best-" + erste + ".xml");
                Assert.Contains("<MarktplatzBestellnummer>DBX-1</MarktplatzBestellnummer>", xml);
                Assert.Contains("<ArtikelNummer>77;A-2</ArtikelNummer>", xml);
                Assert.Contains("<Stadt>Berlin</Stadt>", xml);
                Assert.DoesNotContain("F-1", File.ReadAllText(@"c:\shoptmp\import\/best-" + zweite + ".xml"));
                // eine Bestellung ohne Positionen des DorlaBex geht nicht an ShopControl
                Assert.False(File.Exists(@"c:\shoptmp\import\/best-" + fremde + ".xml"));
            });

            // 3 is the two DorlaBex positions of the first order plus the one of the second;
            // foreign positions must stay unmarked everywhere in the table.
            Assert.Equal(3L, Datenbank.Wert("select count(*) from std.bestellpositionen where id_bestellung in (@a, @b) and in_wws_exportiert_am is not null", ("@a", erste), ("@b", zweite)));
            Assert.Equal(0L, Datenbank.Wert("select count(*) from std.bestellpositionen where artikel_import_kennung = 'Fremd' and in_wws_exportiert_am is not null"));
        }
    }
}
