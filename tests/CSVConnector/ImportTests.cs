/*
 * Runs the CSVConnector import worker end to end against the test database. Each test writes its
 * input files with Datei, sets the static ImportMarken, ImportLieferanten and ImportArtikel
 * settings the way the dialogs store them, calls Importiere, and then checks rows through Wert and
 * Datenbank.Wert. Because these settings are static, any value a test does not set stays as an
 * earlier test left it. Collection("DB") keeps these tests from running in parallel with other
 * classes in the same xUnit collection.
 */
using System;
using System.IO;
using System.Text;
using brideTor;
using CSVConnector.CCSettings;
using CSVConnector.Worker;
using Xunit;

namespace Tests.CSVConnector
{
    [Collection("DB")]
    public class ImportTests
    {
        /// <summary>
        /// Shared by every Datei call in the process, so the first file written gets now + 1 s and
        /// the second gets now + 2 s. A rewrite of artikel.csv is therefore newer than the previous
        /// one even when both happen within the same second.
        /// </summary>
        private static int sekunden;

        /// <summary>
        /// Schreibt eine Importdatei (1252 wie die Dialoge sie lesen), jede neuer als die vorige.
        /// </summary>
        private static string Datei(string name, params string[] zeilen)
        {
            string datei = Path.Combine(Datenbank.Datenverzeichnis, name);
            File.WriteAllLines(datei, zeilen, Encoding.GetEncoding(1252));
            File.SetLastWriteTimeUtc(datei, DateTime.UtcNow.AddSeconds(++sekunden));
            return datei;
        }

        /// <summary>
        /// Ein Lauf des Workers, wie MainWindow ihn anlegt; das Import-Intervall gilt als abgelaufen.
        /// </summary>
        private static void Importiere()
        {
            _ = AktBenutzer.Id; // angemeldet wie beim Programmstart (der erste Benutzer erhaelt als Admin die Meldungen)
            Option.LoescheOption("CSVConnector.ImportCSV.LetzterImport");
            // Calling Worker_DoWork directly with null sender and arguments runs the import on the
            // test thread, so the assertions that follow see its finished result.
            new ImportArtikelMarkenLieferanten().Worker_DoWork(null, null);
        }

        /// <summary>
        /// sql must not have a where clause of its own, because this one is appended. The tests
        /// read a null result as "no such row", as for A2 after the second run.
        /// </summary>
        private static object Wert(string sql, string importId) => Datenbank.Wert(sql + " where import_kennung = 'CSVConnector' and import_id = @id", ("@id", importId));

        [Fact]
        public void Import_legt_Marken_Lieferanten_Artikel_an_und_entfernt_was_die_Datei_nicht_mehr_hat()
        {
            // Einstellungen wie die Dialoge sie speichern: Trennzeichen aus der Datei erkannt, Spalten nach Kopfzeile
            ImportMarken.ImportDatei = Datei("marken.csv", "Nr;Name", "M1;Marke Eins", "M2;Marke Zwei");
            // The separator is detected from the written file rather than set. The check on
            // ImportArtikel.Trenner after the run therefore also tests that detection found '|' in
            // artikel.csv.
            ImportMarken.Trenner = Tools.ErkenneCsvSeparator(ImportMarken.ImportDatei).ToString();
            // 0 lets these small files through; the second test shows that a limit of 1 rejects a
            // file of a few dozen bytes.
            ImportMarken.MinGroesseDatei = 0;
            ImportMarken.FeldImportKennung = "Nr";
            ImportMarken.FeldName = "Name";
            // The script upper-cases the name before saving, which is why "MARKE EINS" is
            // expected, also after the second run.
            ImportMarken.ScriptCSV = "csvMarke.Name = csvMarke.Name.ToUpper();";

            ImportLieferanten.ImportDatei = Datei("lieferanten.txt", "Nr\tName\tMarke", "L1\tLieferant Eins\tM1", "L2\tLieferant Zwei\tM2");
            ImportLieferanten.Trenner = Tools.ErkenneCsvSeparator(ImportLieferanten.ImportDatei).ToString();
            ImportLieferanten.MinGroesseDatei = 0;
            ImportLieferanten.FeldImportKennung = "Nr";
            ImportLieferanten.FeldName = "Name";
            ImportLieferanten.FeldKennungMarke = "Marke";

            string kopf = "Nr|Bezeichnung|Marke|Lieferant|Preis|UVP|Bestand|GTIN";
            // A2 deliberately has an empty brand, no UVP, stock 0 and the short GTIN "123". The
            // assertions below expect its brand to come from its supplier L2 and its GTIN to be
            // stored as an empty string.
            ImportArtikel.ImportDatei = Datei("artikel.csv", kopf, "A1|Artikel Eins|M1|L1|12,50|15|3|4006381333931", "A2|Artikel Zwei||L2|7||0|123");
            ImportArtikel.Trenner = Tools.ErkenneCsvSeparator(ImportArtikel.ImportDatei).ToString();
            ImportArtikel.MinGroesseDatei = 0;
            ImportArtikel.FeldImportKennung = "Nr";
            ImportArtikel.FeldBezeichnung = "Bezeichnung";
            ImportArtikel.FeldKennungMarke = "Marke";
            ImportArtikel.FeldKennungHauptlieferant = "Lieferant";
            ImportArtikel.FeldPreis = "Preis";
            ImportArtikel.FeldOriginalPreis = "UVP";
            ImportArtikel.FeldBestand = "Bestand";
            ImportArtikel.FeldGtin = "GTIN";
            // A2 is the second data row and is expected to get "Zeile 2", so zaehler is read as
            // the row's position in the file.
            ImportArtikel.ScriptY42 = "artikelNeu.Zusatz = \"Zeile \" + zaehler;";

            Importiere();

            Assert.Equal("|", ImportArtikel.Trenner);
            Assert.Equal("MARKE EINS", Wert("select name from std.marken", "M1"));
            long m1 = (long)Wert("select id from std.marken", "M1");
            long m2 = (long)Wert("select id from std.marken", "M2");
            Assert.Equal(m2, Wert("select hauptmarke_id from std.lieferanten", "L2"));
            long l1 = (long)Wert("select id from std.lieferanten", "L1");

            long a1 = (long)Wert("select id from std.artikel", "A1");
            long a2 = (long)Wert("select id from std.artikel", "A2");
            Assert.Equal(m1, Wert("select marke_id from std.artikel", "A1"));
            Assert.Equal(m2, Wert("select marke_id from std.artikel", "A2"));
            Assert.Equal(l1, Wert("select hauptlieferant_id from std.artikel", "A1"));
            Assert.Equal("4006381333931", Wert("select gtin from std.artikel", "A1"));
            Assert.Equal("", Wert("select gtin from std.artikel", "A2"));
            Assert.Equal("Zeile 2", Wert("select zusatz from std.artikel", "A2"));
            Assert.Equal(l1, Datenbank.Wert("select id_lieferant from std.artikel_lieferanten_r where id_artikel = @a", ("@a", a1)));
            // Assert.Equal compares the values as objects here, so the literal types must match
            // what the database returns: 3m for a numeric column and 0L or 1L for count(*). An int
            // 3 would not equal a decimal 3.
            Assert.Equal(3m, Datenbank.Wert("select bestand from std.artikel_lager_r where id_artikel = @a", ("@a", a1)));
            Assert.Equal(15m, Datenbank.Wert("select referenzpreis from std.artikel_preislisten_r where id_artikel = @a and preis = 12.50", ("@a", a1)));
            Assert.Equal("1", Option.LeseOption("CSVConnector.ArtikelImport.Komplett", "start", "0"));
            Assert.Equal("1", Option.LeseOption("CSVConnector.MarkenImport.Komplett", "start", "0"));

            // zweiter Lauf: A2 fehlt in der neuen Datei, A1 wird aktualisiert
            ImportArtikel.ImportDatei = Datei("artikel.csv", kopf, "A1|Artikel Eins neu|M1|L1|11|15|5|");
            Importiere();

            // A1 keeps its id, so the row is updated in place rather than deleted and recreated.
            Assert.Equal(a1, Wert("select id from std.artikel", "A1"));
            Assert.Equal("Artikel Eins neu", Wert("select bezeichnung from std.artikel", "A1"));
            Assert.Null(Wert("select id from std.artikel", "A2"));
            // a2 was saved in the first run because A2's row no longer exists to look it up; its
            // stock row must be gone as well.
            Assert.Equal(0L, Datenbank.Wert("select count(*) from std.artikel_lager_r where id_artikel = @a", ("@a", a2)));
            Assert.Equal(5m, Datenbank.Wert("select bestand from std.artikel_lager_r where id_artikel = @a", ("@a", a1)));
            Assert.Equal("MARKE EINS", Wert("select name from std.marken", "M1"));
        }

        [Fact]
        public void Zu_kleine_Datei_wird_nicht_importiert_und_gemeldet()
        {
            ImportArtikel.ImportDatei = Datei("artikel_klein.csv", "Nr|Bezeichnung", "K1|Klein", "K2|Klein");
            ImportArtikel.Trenner = "|";
            ImportArtikel.FeldImportKennung = "Nr";
            ImportArtikel.MinGroesseDatei = 1;
            // Captured before the run so that an unchanged value afterwards shows the rejected
            // file was not recorded as imported.
            DateTime stand = ImportArtikel.DateiStandLetzterImport;

            Importiere();

            Assert.Null(Wert("select id from std.artikel", "K1"));
            Assert.Equal(stand, ImportArtikel.DateiStandLetzterImport);
            // The pattern needs the file name followed later in the message by "KB". Exactly one
            // match relies on this file name appearing in no earlier message.
            Assert.Equal(1L, Datenbank.Wert("select count(*) from y42.nachrichten where nachricht like '%artikel_klein.csv%KB%'"));
        }
    }
}
