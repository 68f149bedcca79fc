/*
 * Tests the zaltetix side of the SelectLine connector workers against the test database by calling
 * their private methods through reflection. Rufe invokes a private instance method and Verbindung
 * reads a private connection field. The article test then reproduces one import pass per article
 * twice and afterwards removes outdated rows. The stock test subtracts open marketplace orders.
 * The two order-export tests run Worker_DoWork once, with a fake SQL Server that refuses
 * connections or with orders that must be skipped. Every test writes its rows under the import id
 * Kennung and checks the result with SQL queries through Datenbank.Wert.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using brideTor;
using Std = brideTor.Models.Std;
using Dapper;
using Npgsql;
using SelectlineConnector.Models;
using SelectlineConnector.SCSettings;
using SelectlineConnector.Worker;
using Xunit;

namespace Tests.SelectlineConnector
{
    /// <summary>
    /// Die SelectLine-Seite (SQL Server, XFakt) läuft hier nicht; geprüft wird die zaltetix-Seite der Worker über deren
    /// eigene Methoden, so wie Worker_DoWork sie aufruft.
    /// </summary>
    [Collection("DB")]
    public class SelectlineConnectorTests
    {
        /// <summary>
        /// Import id under which the connector files its rows (import_kennung), and the prefix of
        /// the export worker's option key.
        /// </summary>
        private const string Kennung = "SelectlineConnector";

        /// <summary>
        /// Invokes a private instance method by name. GetMethod finds it by name alone, so an
        /// overloaded name would make GetMethod throw instead of choosing one.
        /// </summary>
        private static object Rufe(object worker, string methode, params object[] argumente)
        {
            try
            {
                return worker.GetType().GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, argumente);
            }
            catch (TargetInvocationException e)
            {
                // Unwrapping the reflection wrapper lets callers see the real exception, so
                // Assert.ThrowsAny<SqlException> in the export test matches the worker's own
                // error.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Reads one of the worker's private Npgsql connections so the test can open and close it
        /// around the direct method calls.
        /// </summary>
        private static NpgsqlConnection Verbindung(object worker, string feld)
        {
            return (NpgsqlConnection)worker.GetType().GetField(feld, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
        }

        /// <summary>
        /// Wie ImportiereSelectlineArtikel je Artikel: Marke, Lieferant mit Hauptmarke, Artikel, Verknüpfungen mit Lieferant,
        /// Master-Preisliste und Master-Lager; zwei Läufe, danach löscht DelDaten alles, was nicht zum letzten Lauf gehört.
        /// Lieferanten ohne Herstellernummer teilen sich in allen Läufen dieselbe Marke "~#~1~#~".
        /// </summary>
        [Fact]
        public void Artikelimport_legt_Lieferant_Marke_und_Verknuepfungen_an_und_raeumt_alte_Staende_ab()
        {
            var import = new ImportArtikel();
            var main = Verbindung(import, "connectionMain");
            var tools = Verbindung(import, "connectionTools");
            // Both connections are opened here and closed in finally, because the test drives the
            // worker's methods directly rather than through its work loop.
            main.Open();
            tools.Open();
            try
            {
                // Herstellernummer is left unset, so HandleHersteller gets null, and the
                // assertions expect the brand "Eigenmarke" for the article.
                var slArtikel = new Artikel { ART_ID = 4711, Artikelnummer = "SLT-4711", Lieferantennummer = "SLT-L1", Lieferantenname = "Testlieferant" };
                Std.Artikel y42Artikel = null;
                // Kept outside the loop so that DelDaten and the assertions afterwards use the
                // stamp of the last pass.
                DateTime datenStand = DateTime.MinValue;
                var hauptmarken = new List<long?>();
                // The first pass inserts; the second finds the same article by import id and
                // updates it. AddSeconds(lauf) gives the passes different stamps, so rows not
                // touched again in pass 2 would keep the older stamp.
                for (int lauf = 0; lauf < 2; lauf++)
                {
                    datenStand = DateTime.UtcNow.AddSeconds(lauf);
                    // A fresh, empty supplier cache per pass makes each pass look up suppliers as
                    // a new import would.
                    typeof(ImportArtikel).GetProperty("LieferantenCache", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(import, new Dictionary<string, Std.Lieferant>());
                    // Finds the article stored for this connector under import id 4711, or starts
                    // a new one when none exists yet.
                    y42Artikel = main.GetList<Std.Artikel>(new { import_kennung = Kennung, import_id = "4711" }).FirstOrDefault()
                        ?? new Std.Artikel();
                    y42Artikel.ImportKennung = Kennung;
                    y42Artikel.ImportId = "4711";
                    y42Artikel.ImportStand = datenStand;
                    y42Artikel.Artikelnummer = slArtikel.Artikelnummer;
                    y42Artikel.MarkeId = (long)Rufe(import, "HandleHersteller", slArtikel.Herstellernummer, datenStand, null);
                    var lieferant = (Std.Lieferant)Rufe(import, "SpeichereLieferantUndMarke", slArtikel, datenStand);
                    y42Artikel.HauptlieferantId = lieferant.Id;
                    // Both suppliers' main brands are collected in both passes, four entries in
                    // all. The single distinct value asserted below shows that suppliers without a
                    // manufacturer number share one brand.
                    hauptmarken.Add(lieferant.HauptmarkeId);
                    hauptmarken.Add(((Std.Lieferant)Rufe(import, "SpeichereLieferantUndMarke", new Artikel { ART_ID = 4713, Lieferantennummer = "SLT-L2", Lieferantenname = "Zweitlieferant" }, datenStand)).HauptmarkeId);
                    // A positive Id means the row came from the database in the first pass.
                    if (y42Artikel.Id > 0)
                    {
                        main.Update(y42Artikel);
                    }
                    else
                    {
                        y42Artikel.Id = (long)main.Insert(y42Artikel);
                    }
                    Rufe(import, "VerknuepfeArtikelMitLieferant", slArtikel, y42Artikel, lieferant, datenStand);
                    // The assertions later expect exactly one 'master' price list after two
                    // passes, so fetching the id twice must reuse the existing list.
                    long idPreisliste = (long)Rufe(import, "SelectlinePreislisteId");
                    // Deleting the article's old rows for this price list and linking the new ones
                    // share one transaction, so either both take effect or neither does.
                    using (var tr = tools.BeginTransaction())
                    {
                        tools.DeleteList<Std.ArtikelPreislisteR>(new { IdArtikel = y42Artikel.Id, IdPreisliste = idPreisliste }, tr);
                        // Quantity 1 and price 9.5, matched by the assertion below on anzahl = 1
                        // and preis 9.5.
                        Rufe(import, "VerknuepfeArtikelMitPreisListe", 1f, 9.5f, y42Artikel, idPreisliste, datenStand, tr);
                        tr.Commit();
                    }
                    // The warehouse id is fetched per pass; the assertion on std.lager expects
                    // only one 'master' warehouse.
                    Rufe(import, "VerknuepfeArtikelMitLager", new ArtikelBestand { Bestand = 12 }, y42Artikel, (long)Rufe(import, "SelectlineLagerId"), datenStand);
                }
                // Each table is cleaned against the last pass's stamp; rows of this connector
                // carrying any other stamp must be gone afterwards.
                foreach (var tabelle in new[] { "marken", "lieferanten", "artikel", "artikel_lieferanten_r", "artikel_lager_r", "artikel_preislisten_r" })
                {
                    Rufe(import, "DelDaten", tabelle, datenStand);
                    Assert.Equal(0L, Datenbank.Wert("select count(*) from std." + tabelle + " where import_kennung = @k and import_stand != @s", ("@k", Kennung), ("@s", datenStand)));
                }

                Assert.Single(hauptmarken.Distinct());
                // Exactly one brand row with import id '~#~1~#~' exists, even though two suppliers
                // used it in two passes.
                Assert.Equal(1L, Datenbank.Wert("select count(*) from std.marken where import_kennung = @k and import_id = '~#~1~#~'", ("@k", Kennung)));
                Assert.Equal("Eigenmarke", Datenbank.Wert("select m.name from std.artikel a join std.marken m on m.id = a.marke_id where a.id = @id", ("@id", y42Artikel.Id)));
                Assert.Equal("Testlieferant", Datenbank.Wert("select l.name from std.lieferanten l join std.marken m on m.id = l.hauptmarke_id " +
                    "where l.import_kennung = @k and l.import_id = 'SLT-L1' and m.import_id = '~#~1~#~'", ("@k", Kennung)));
                // The supplier link carries the SelectLine article number as the supplier's
                // article number.
                Assert.Equal(1L, Datenbank.Wert("select count(*) from std.artikel_lieferanten_r r join std.lieferanten l on l.id = r.id_lieferant " +
                    "where r.id_artikel = @id and l.import_id = 'SLT-L1' and r.artikelnummer_lieferant = 'SLT-4711'", ("@id", y42Artikel.Id)));
                Assert.Equal(9.5m, Datenbank.Wert("select r.preis from std.artikel_preislisten_r r join std.preislisten p on p.id = r.id_preisliste " +
                    "where r.id_artikel = @id and p.import_kennung = @k and p.import_id = 'master' and r.anzahl = 1", ("@id", y42Artikel.Id), ("@k", Kennung)));
                Assert.Equal(1L, Datenbank.Wert("select count(*) from std.preislisten where import_kennung = @k and import_id = 'master'", ("@k", Kennung)));
                Assert.Equal(1L, Datenbank.Wert("select count(*) from std.lager where import_kennung = @k and import_id = 'master'", ("@k", Kennung)));
            }
            finally
            {
                main.Close();
                tools.Close();
            }
        }

        /// <summary>
        /// Mit OffeneBestellungenBeachten zieht VerknuepfeArtikelMitLager die noch nicht verarbeiteten Marktplatz-Positionen
        /// des Artikels vom SelectLine-Bestand ab; verarbeitete Positionen zählen nicht.
        /// </summary>
        [Fact]
        public void Lagerbestand_abzueglich_offener_Marktplatzbestellungen()
        {
            var import = new ImportArtikel();
            var tools = Verbindung(import, "connectionTools");
            // Copies Settings.OffeneBestellungenBeachten into the worker's private property, which
            // controls whether open marketplace orders are subtracted.
            typeof(ImportArtikel).GetProperty("OffeneBestellungenBeachten", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(import, Settings.OffeneBestellungenBeachten);
            // The article is inserted directly; only its id is passed on, inside an otherwise
            // empty Std.Artikel.
            long idArtikel = (long)Datenbank.Wert("insert into std.artikel (artikelnummer, import_kennung, import_id) values ('SLT-B1', @k, '4712') returning id", ("@k", Kennung));
            tools.Open();
            try
            {
                long idBestellung = (long)Datenbank.Wert("insert into std.bestellungen (marktplatz_bestellt_am) values (now()) returning id");
                // Two unprocessed positions (3 and 2) and one processed position (4) for the same
                // article.
                Datenbank.Wert("insert into std.bestellpositionen (id_bestellung, id_artikel, artikel_import_kennung, anzahl, in_wws_verarbeitet) " +
                    "values (@b, @a, @k, 3, 0), (@b, @a, @k, 2, 0), (@b, @a, @k, 4, 1)", ("@b", idBestellung), ("@a", idArtikel), ("@k", Kennung));
                long idLager = (long)Rufe(import, "SelectlineLagerId");

                Rufe(import, "VerknuepfeArtikelMitLager", new ArtikelBestand { Bestand = 10 }, new Std.Artikel { Id = idArtikel }, idLager, DateTime.UtcNow);

                // Expected stock 10 − 3 − 2 = 5; the processed position with 4 does not count.
                Assert.Equal(5m, Datenbank.Wert("select bestand from std.artikel_lager_r where id_artikel = @a and id_lager = @l", ("@a", idArtikel), ("@l", idLager)));
            }
            finally
            {
                tools.Close();
                // Only the order positions are removed; the article and order rows remain.
                Datenbank.Wert("delete from std.bestellpositionen where artikel_import_kennung = @k and id_artikel = @a", ("@k", Kennung), ("@a", idArtikel));
            }
        }

        /// <summary>
        /// Der Export liest jede Bestellung mit nicht exportierten Positionen samt Adressen und nur den Positionen dieses
        /// Connectors und gibt sie dem Bestellungs-Skript. Ist der SelectLine-Server nicht erreichbar, bricht der Lauf ab,
        /// das Skript-Log geht als Nachricht hinaus und die Positionen bleiben unmarkiert (nächster Lauf versucht es neu).
        /// </summary>
        [Fact]
        public void Bestellexport_liest_die_Bestellung_und_laesst_sie_ohne_SelectLine_unmarkiert()
        {
            // Order with a billing address and three positions, two of them for this connector and
            // one for the import id 'Andere'.
            long idAdresse = (long)Datenbank.Wert("insert into std.adressen (nachname) values ('Slt-Kunde') returning id");
            long idBestellung = (long)Datenbank.Wert("insert into std.bestellungen (marktplatz_bestellt_am, id_rechnungsadresse) values (now(), @a) returning id", ("@a", idAdresse));
            Datenbank.Wert("insert into std.bestellpositionen (id_bestellung, artikel_import_kennung, artikel_nummer, anzahl) " +
                "values (@b, @k, 'SLT-1', 1), (@b, @k, 'SLT-2', 2), (@b, 'Andere', 'X-1', 1)", ("@b", idBestellung), ("@k", Kennung));
            Settings.Belegtypkennung = "R";
            Settings.BestellungsOptionenNeu = true;
            // The order script logs id, number of positions and billing surname, so the exported
            // message reveals what the worker read.
            Settings.ScriptBestellung = "Log(\"Bestellung \" + bestellung.Id + \": \" + bestellung.bestellPositionen.Count + \" \" + (bestellung.RechnungsAdresse == null ? \"-\" : bestellung.RechnungsAdresse.Nachname));";
            // A last-import date in 1970 makes every existing order count as not yet exported.
            Option.SchreibeOption(Kennung + ".ExportBestellungen.LetzterImport", "31-12-1970 00:00:00");
            // Points the worker's SQL Server address at the loopback listener below.
            Environment.SetEnvironmentVariable("XFAKT_SQLSERVER", "127.0.0.1,56600");

            // Der "SQL-Server" schließt jede Verbindung sofort: nicht erreichbar, ohne auf die Zeitüberschreitung zu warten.
            var server = new TcpListener(IPAddress.Loopback, 56600);
            server.Start();
            // The accept loop ends when server.Stop makes AcceptTcpClient throw a SocketException.
            Task.Run(() => { try { while (true) server.AcceptTcpClient().Close(); } catch (SocketException) { } });
            try
            {
                var export = new ExportBestellungen();
                // The refused connection surfaces as SqlException, unwrapped by Rufe.
                Assert.ThrowsAny<SqlException>(() => Rufe(export, "Worker_DoWork", null, null));

                // Reads the newest message from the connector's sender, which holds the script
                // log.
                string text = (string)Datenbank.Wert("select nachricht from y42.nachrichten where absender = 'zaltetix für SelectLine' order by id desc limit 1");
                // Groups: order id, position count, and the rest of the line as surname or "-".
                var gelesen = Regex.Match(text, @"Bestellung (\d+): (\d+) ([^\n]*)");
                long id = long.Parse(gelesen.Groups[1].Value);
                // The logged count must equal this order's positions for this connector, so the
                // 'Andere' position must not have been passed to the script.
                Assert.Equal(Datenbank.Wert("select count(*) from std.bestellpositionen where id_bestellung = @b and artikel_import_kennung = @k", ("@b", id), ("@k", Kennung)).ToString(), gelesen.Groups[2].Value);
                Assert.Equal(Datenbank.Wert("select coalesce(a.nachname, '-') from std.bestellungen b left join std.adressen a on a.id = b.id_rechnungsadresse where b.id = @b", ("@b", id)), gelesen.Groups[3].Value);
                // No position of the order gets an export date after the failed run, so the next
                // run tries it again.
                Assert.Equal(0L, Datenbank.Wert("select count(*) from std.bestellpositionen where id_bestellung = @b and in_wws_exportiert_am is not null", ("@b", idBestellung)));
            }
            finally
            {
                server.Stop();
                // In finally, so the positions are removed even when an assertion fails.
                Datenbank.Wert("delete from std.bestellpositionen where id_bestellung = @b", ("@b", idBestellung));
            }
        }

        /// <summary>
        /// Eine Bestellung ohne Rechnungsadresse und eine nur mit Positionen anderer Module übergeht der Export, ohne
        /// SelectLine anzusprechen; ihre Positionen bleiben unmarkiert.
        /// </summary>
        [Fact]
        public void Bestellexport_uebergeht_Bestellungen_ohne_Rechnungsadresse_oder_ohne_eigene_Positionen()
        {
            long idAdresse = (long)Datenbank.Wert("insert into std.adressen (nachname) values ('Slt-Andere') returning id");
            // No billing address: the export must skip this order.
            long ohneAdresse = (long)Datenbank.Wert("insert into std.bestellungen (marktplatz_bestellt_am) values (now()) returning id");
            // Has an address but only a position of another import id, so it has nothing to export
            // for this connector.
            long nurAndere = (long)Datenbank.Wert("insert into std.bestellungen (marktplatz_bestellt_am, id_rechnungsadresse) values (now(), @a) returning id", ("@a", idAdresse));
            Datenbank.Wert("insert into std.bestellpositionen (id_bestellung, artikel_import_kennung, artikel_nummer, anzahl) " +
                "values (@o, @k, 'SLT-3', 1), (@n, 'Andere', 'X-2', 1)", ("@o", ohneAdresse), ("@n", nurAndere), ("@k", Kennung));
            Settings.Belegtypkennung = "R";
            Settings.BestellungsOptionenNeu = true;
            // An empty script: nothing is logged for these orders.
            Settings.ScriptBestellung = "";
            Option.SchreibeOption(Kennung + ".ExportBestellungen.LetzterImport", "31-12-1970 00:00:00");
            try
            {
                // Expected to finish without throwing, because neither order causes the worker to
                // contact SelectLine.
                Rufe(new ExportBestellungen(), "Worker_DoWork", null, null);

                Assert.Equal(0L, Datenbank.Wert("select count(*) from std.bestellpositionen where id_bestellung in (@o, @n) and in_wws_exportiert_am is not null", ("@o", ohneAdresse), ("@n", nurAndere)));
            }
            finally
            {
                Datenbank.Wert("delete from std.bestellpositionen where id_bestellung in (@o, @n)", ("@o", ohneAdresse), ("@n", nurAndere));
            }
        }
    }
}
