/*
 * Runs the stock import worker on its own dispatcher thread against a local DraneRoDownload server
 * that serves a semicolon-separated list, then polls the shared database until the run has
 * finished. MitStellvertreterUndWorker sets the connection settings and the stock script, starts
 * the server and then the worker thread, hands the server to the test body, and afterwards shuts
 * the dispatcher down and joins the thread. A run counts as finished when the option counter
 * "start" has the expected value and the lock Sperre.WorkerImportBestand is free. The first test
 * imports two known EANs and then serves a shorter list; the second serves a list below the
 * minimum size.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using brideTor;
using RalvaVik.WELRAVIOSettings;
using RalvaVik.Worker;
using Xunit;
using Sperre = RalvaVik.WELRAVIOTools.Semaphore;

namespace Tests.RalvaVik
{
    /// <summary>
    /// Der Bestandsimport von RalvaVik.exe, wie MainWindow ihn anlegt (new ImportArtikelBestand() auf einem Thread mit
    /// laufendem Dispatcher), gegen den Stellvertreter des DraneRo-Downloads (stubs/DraneRoDownload).
    /// </summary>
    [Collection("DB")]
    public class ImportArtikelBestandTests
    {
        /// <summary>
        /// Fifteen header columns. Zeile writes fifteen fields in the same order, with the stock
        /// value in the fourteenth column "Auf Lager", which the script set in
        /// MitStellvertreterUndWorker parses.
        /// </summary>
        const string Kopf = "Hersteller;Hersteller Art-Nr;DraneRo Art-Nr;Maßstab;Bezeichnung;EAN / UPC;EK (netto);Angebotspreis;UVP;USt;Verkaufseinheit;Hinweis;Erscheinungsdatum;Auf Lager;Stand vom\n";

        [Fact]
        public void Import_schreibt_den_Bestand_bekannter_EANs_ins_DraneRo_Lager()
        {
            // Only these two EANs get article rows. The third EAN in the list has none, so the
            // link count below expects exactly 2.
            long a = NeuerArtikel("4260700000011"), b = NeuerArtikel("4260700000028");
            // die Zeile mit unbekannter EAN fuellt die Liste ueber die Mindestgroesse von 2 MiB Zeichen
            string fuellung = Zeile("4260700000035", "9", new string('x', 2 * 1024 * 1024));
            MitStellvertreterUndWorker(56700, Kopf + Zeile("4260700000011", "5") + Zeile("4260700000028", "3") + fuellung, draneRo =>
            {
                // Both conditions are needed: the counter shows that the run has started, and the
                // free lock shows that no run is still in progress.
                Warte(() => Zaehler("start") == "1" && Frei());
                Assert.Equal(5m, Bestand(a));
                Assert.Equal(3m, Bestand(b));
                Assert.Equal(2L, Datenbank.Wert("select count(*) from std.artikel_lager_r r join std.lager l on l.id = r.id_lager " +
                    "where l.import_kennung = @k and l.import_id = 'master'", ("@k", Settings.ModulKennungOptionen)));

                // naechster Lauf: b fehlt in der Liste, seine Verknuepfung wird geloescht
                draneRo.Liste = Kopf + Zeile("4260700000011", "7") + fuellung;
                // The test deletes the stored last-import time to get a second run, and the wait
                // below detects that run by the counter reaching "2".
                Option.LoescheOption(Settings.ModulKennungOptionen + ".ImportArtikelBestand.LetzterImport");
                Warte(() => Zaehler("start") == "2" && Frei());
            });
            // These checks run after the server and the thread have been shut down. a went from 5
            // to 7, and b no longer has a row, so Bestand returns null.
            Assert.Equal(7m, Bestand(a));
            Assert.Null(Bestand(b));
            Assert.Equal("1", Zaehler("geaendert"));
            // Both runs must share one warehouse with this name; a second run must not add
            // another.
            Assert.Equal(1L, Datenbank.Wert("select count(*) from std.lager where import_kennung = @k and name = 'DraneRo Lieferantenlager'",
                ("@k", Settings.ModulKennungOptionen)));
        }

        [Fact]
        public void Zu_kleiner_Download_wird_abgewiesen_und_gemeldet()
        {
            long a = NeuerArtikel("4260700000042");
            string sql = "select count(*) from y42.nachrichten where betreff = 'Problem beim Holen der Bestands-Daten von DraneRo aufgetreten' " +
                "and nachricht like '%zu wenig Daten%'";
            // Messages stay in the shared database across tests, so the check compares against the
            // count taken before the run.
            long vorher = (long)Datenbank.Wert(sql);
            // The list holds only the header and one short line, far below the 2 MiB minimum, so
            // the run is expected to end with a message instead of a stock value.
            MitStellvertreterUndWorker(56701, Kopf + Zeile("4260700000042", "4"), draneRo => Warte(() => (long)Datenbank.Wert(sql) > vorher && Frei()));
            Assert.Null(Bestand(a));
            // The counter stays at "0", the default Zaehler returns when the option was never
            // written.
            Assert.Equal("0", Zaehler("start"));
        }

        /// <summary>
        /// Builds one list row. hinweis fills the twelfth column and defaults to empty, and the
        /// manufacturer and dealer numbers are the EAN with the prefixes H- and D-.
        /// </summary>
        static string Zeile(string ean, string aufLager, string hinweis = "")
        {
            return $"Hersteller;H-{ean};D-{ean};1:87;Artikel {ean};{ean};10,00;12,00;14,99;19;1;{hinweis};01.01.2024;{aufLager};01.06.2024\n";
        }

        /// <summary>
        /// Inserts an article with the given GTIN under import key 'Test.RalvaVik' and returns its
        /// id from the returning clause.
        /// </summary>
        static long NeuerArtikel(string gtin)
        {
            return (long)Datenbank.Wert("insert into std.artikel (gtin, bezeichnung, import_kennung) values (@g, 'Testartikel', 'Test.RalvaVik') returning id", ("@g", gtin));
        }

        /// <summary>
        /// Reads the article's stock in the module's master warehouse, selected by the key
        /// Settings.ModulKennungOptionen and import id 'master'. Returns null when no link row
        /// exists, otherwise a decimal, so 5m matches whatever numeric type the database returns.
        /// </summary>
        static object Bestand(long idArtikel)
        {
            object bestand = Datenbank.Wert("select r.bestand from std.artikel_lager_r r join std.lager l on l.id = r.id_lager " +
                "where r.id_artikel = @a and l.import_kennung = @k and l.import_id = 'master'", ("@a", idArtikel), ("@k", Settings.ModulKennungOptionen));
            return bestand == null ? null : (object)Convert.ToDecimal(bestand);
        }

        static string Zaehler(string param)
        {
            return Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelBestand", param, "0");
        }

        /// <summary>
        /// Monitor.TryEnter without a timeout returns at once. If it gets the lock, the lock is
        /// released immediately, so true only means that no other thread held it at the moment of
        /// the check.
        /// </summary>
        static bool Frei()
        {
            if (!Monitor.TryEnter(Sperre.WorkerImportBestand))
            {
                return false;
            }
            Monitor.Exit(Sperre.WorkerImportBestand);
            return true;
        }

        /// <summary>
        /// Polls every 200 ms and fails through the assertion once 90 seconds have passed, which
        /// allows roughly 450 checks.
        /// </summary>
        static void Warte(Func<bool> bedingung)
        {
            var ende = DateTime.UtcNow.AddSeconds(90);
            while (!bedingung())
            {
                Assert.True(DateTime.UtcNow < ende, "Der Import-Lauf ist nicht fertig geworden");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Richtet die Einstellungen auf den Stellvertreter aus, der die liste liefert, startet den Worker wie MainWindow
        /// und fuehrt dann pruefung aus.
        /// </summary>
        static void MitStellvertreterUndWorker(int port, string liste, Action<DraneRoDownload.DraneRoDownload> pruefung)
        {
            // The id, token and password set here are the same three values the server in the
            // using statement is created with.
            Settings.WELRAVIOId = "kd-4711";
            Settings.WELRAVIOToken = "tk-0815";
            Settings.WELRAVIOPwd = "geheim";
            Settings.DraneRoUrl = "http://127.0.0.1:" + port;
            // The script turns the "Auf Lager" field into the stock value; for example, "5" in the
            // first test gives 5.
            Settings.ScriptDraneroBestand = "bestand = int.Parse(csvDaten.AufLager);";
            // Clears any last-import time that an earlier test left in the shared database, as the
            // first test also does before its second run.
            Option.LoescheOption(Settings.ModulKennungOptionen + ".ImportArtikelBestand.LetzterImport");

            Dispatcher dispatcher = null;
            var thread = new Thread(() =>
            {
                // The worker is constructed on this thread, after the settings above. Its
                // dispatcher is captured only afterwards, so null means construction has not
                // finished or has thrown.
                new ImportArtikelBestand();
                dispatcher = Dispatcher.CurrentDispatcher;
                Dispatcher.Run();
            });
            // The server is created and filled before the thread starts, so it can answer the
            // first request. The using disposes it only after the thread has been joined.
            using (var draneRo = new DraneRoDownload.DraneRoDownload($"http://127.0.0.1:{port}/", "kd-4711", "tk-0815", "geheim") { Liste = liste })
            {
                thread.Start();
                try
                {
                    pruefung(draneRo);
                }
                finally
                {
                    // Without this wait, a dispatcher that is still null would skip the shutdown,
                    // and Join would block on Dispatcher.Run. InvokeShutdown ends Run so that Join
                    // can return.
                    Warte(() => dispatcher != null || !thread.IsAlive);
                    dispatcher?.InvokeShutdown();
                    thread.Join();
                }
            }
        }
    }
}
