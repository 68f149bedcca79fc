/*
 * Runs one pass of each service created by Dienste against the test database and checks the
 * resulting rows, files and messages. EinLauf invokes a service's private Worker_DoWork with null
 * arguments. Id inserts a row and returns its new id, and Nachrichten counts messages by subject
 * and text fragment. The tests share the database with the "DB" collection. Hence they switch off
 * automatic warehouses again, drop their trigger and reset options in finally blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using brideTor;
using ImageMagick;
using SystemDienste.Worker;
using Xunit;

namespace Tests.SystemDienste
{
    /// <summary>
    /// Die vier Dienste so, wie Dienste sie anlegt; je Test läuft ein Durchgang ihrer Arbeit (Worker_DoWork).
    /// </summary>
    [Collection("DB")]
    public class DiensteTests
    {
        public DiensteTests()
        {
            // Sets the German culture on the test thread, under which the services are then run.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        }

        private static void EinLauf(object dienst)
        {
            // The services are driven by a single direct call of their work method instead of
            // their own schedule.
            dienst.GetType().GetMethod("Worker_DoWork", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dienst, new object[] { null, null });
        }

        private static long Id(string sql, params (string, object)[] parameter)
        {
            // Appends "returning id", so the SQL passed in must be a single insert into a table
            // with an id column.
            return (long)Datenbank.Wert(sql + " returning id", parameter);
        }

        private static long Nachrichten(string betreff, string text)
        {
            // The text is matched with LIKE and wildcards on both sides, so any message containing
            // the fragment counts.
            return (long)Datenbank.Wert("select count(*) from y42.nachrichten where betreff = @b and nachricht like @t", ("@b", betreff), ("@t", "%" + text + "%"));
        }

        [Fact]
        public void ArtikelDienst_berechnet_Automatik_Lager_und_Preislisten()
        {
            long hand = Id("insert into std.lager (name, check_daten) values ('SD Hand', 'h')");
            long basis = Id("insert into std.preislisten (name, check_daten) values ('SD Basis', 'b')");
            // SD-R gets a fresh random stock on every evaluation, so its result never settles.
            // SD-A and SD-B get the hand warehouse stock minus open orders.
            long autoLager = Id("insert into std.lager (name, check_daten, hat_automatik, script) values ('SD Auto', 'a', 1, @s)", ("@s",
                "if (artikel.Artikelnummer == \"SD-R\") bestand = Guid.NewGuid().GetHashCode();\n" +
                "else if (artikel.Artikelnummer == \"SD-A\" || artikel.Artikelnummer == \"SD-B\") bestand = LagerBestand(" + hand + ", false) - OffeneBestellungen();"));
            // Each tier price is the base price minus the base discount, and the reference price
            // is the base price for one plus open orders.
            long autoListe = Id("insert into std.preislisten (name, check_daten, hat_automatik, script) values ('SD Auto', 'a', 1, @s)", ("@s",
                "preis = Preis(" + basis + ", anzahl) - Rabatt(" + basis + ", anzahl);\nreferenzPreis = Preis(" + basis + ") + OffeneBestellungen();"));
            long a = Id("insert into std.artikel (artikelnummer, check_daten) values ('SD-A', 'ca')");
            long b = Id("insert into std.artikel (artikelnummer, check_daten) values ('SD-B', 'cb')");
            long r = Id("insert into std.artikel (artikelnummer, check_daten) values ('SD-R', 'cr')");
            Datenbank.Wert("insert into std.artikel_lager_r (id_artikel, id_lager, bestand) values (@a, @h, 10), (@b, @h, 4)", ("@a", a), ("@b", b), ("@h", hand));
            // The stale row (a, autoListe, 1, 99) must be replaced by the computed tiers.
            Datenbank.Wert("insert into std.artikel_preislisten_r (id_artikel, id_preisliste, anzahl, preis) values " +
                "(@a, @p, 1, 10), (@a, @p, 10, 9), (@b, @p, 1, 20), (@b, @p, 10, 20), (@a, @auto, 1, 99)", ("@a", a), ("@b", b), ("@p", basis), ("@auto", autoListe));
            Datenbank.Wert("insert into std.artikel_rabatte (id_artikel, id_preisliste, anzahl, prozent) values (@a, @p, 5, 10)", ("@a", a), ("@p", basis));
            long bestellung = Id("insert into std.bestellungen (marktplatz_bestellt_am) values (y42.utc_now())");
            Datenbank.Wert("insert into std.bestellpositionen (id_bestellung, id_artikel, anzahl) values (@best, @a, 3)", ("@best", bestellung), ("@a", a));
            // Counts recursion messages before the run, so the assertion afterwards expects
            // exactly one more.
            long rekursion = Nachrichten("Problem beim Berechnen der Bestände der Automatik-Lager aufgetreten", "hat eine Rekursion erkannt");

            EinLauf(new Dienste().ArtikelDienst);
            // Switches the automatic warehouse off again so later runs on the shared database do
            // not evaluate this script.
            Datenbank.Wert("update std.lager set hat_automatik = 0 where id = @id", ("@id", autoLager));

            // For SD-A, 10 in the hand warehouse minus the open order of 3 gives 7. SD-B has no
            // open orders and keeps 4.
            Assert.Equal(7m, Datenbank.Wert("select bestand from std.artikel_lager_r where id_artikel = @a and id_lager = @l", ("@a", a), ("@l", autoLager)));
            Assert.Equal(4m, Datenbank.Wert("select bestand from std.artikel_lager_r where id_artikel = @b and id_lager = @l", ("@b", b), ("@l", autoLager)));
            // For SD-A, tier 1 is 10 − 0 = 10 and tier 5 is 10 − 10 % = 9. Tier 10 is 9 − 10 % =
            // 8.10, since the discount from 5 still applies. The reference price is 10 + 3 open =
            // 13 each time.
            Assert.Equal("1:10.00:13.00|5:9.00:13.00|10:8.10:13.00", Datenbank.Wert("select string_agg(round(anzahl) || ':' || round(preis, 2) || ':' || round(referenzpreis, 2), '|' order by anzahl) " +
                "from std.artikel_preislisten_r where id_artikel = @a and id_preisliste = @l", ("@a", a), ("@l", autoListe)));
            // SD-B costs 20 at both 1 and 10 with no discount or open orders, and only the row for
            // 1 is expected.
            Assert.Equal("1:20.00:20.00", Datenbank.Wert("select string_agg(round(anzahl) || ':' || round(preis, 2) || ':' || round(referenzpreis, 2), '|' order by anzahl) " +
                "from std.artikel_preislisten_r where id_artikel = @b and id_preisliste = @l", ("@b", b), ("@l", autoListe)));
            // The article is marked as processed by copying check_daten into check_systemdienst.
            Assert.Equal("ca", Datenbank.Wert("select check_systemdienst from std.artikel where id = @a", ("@a", a)));
            // Ein Skript, das sein Ergebnis immer wieder ändert, beendet den Durchgang trotzdem und wird gemeldet
            Assert.Equal(DBNull.Value, Datenbank.Wert("select check_systemdienst from std.artikel where id = @r", ("@r", r)));
            // No warehouse row is written for the article whose script did not settle.
            Assert.Equal(0L, Datenbank.Wert("select count(*) from std.artikel_lager_r where id_artikel = @r", ("@r", r)));
            Assert.Equal(rekursion + 1, Nachrichten("Problem beim Berechnen der Bestände der Automatik-Lager aufgetreten", "hat eine Rekursion erkannt"));
        }

        [Fact]
        public void ArtikelDienst_meldet_ein_fehlerhaftes_Skript_und_rechnet_nicht()
        {
            // 'bestand = ;' does not compile.
            long lager = Id("insert into std.lager (name, check_daten, hat_automatik, script) values ('SD Kaputt', 'k', 1, 'bestand = ;')");
            long artikel = Id("insert into std.artikel (artikelnummer, check_daten) values ('SD-K', 'ck')");
            try
            {
                EinLauf(new Dienste().ArtikelDienst);
            }
            finally
            {
                Datenbank.Wert("update std.lager set hat_automatik = 0 where id = @id", ("@id", lager));
            }

            Assert.Equal(1L, Nachrichten("Problem beim Berechnen der Bestände der Automatik-Lager aufgetreten", "Mindestens ein Automatik-Skript ist fehlerhaft"));
            // The error flag is also stored in the service's temporary data under
            // script_fehlerhaft.
            Assert.Equal("1", TempDaten.LeseDaten("SystemDienste.AutomatikLager.Fehler", "script_fehlerhaft", "0"));
            // An article is left unmarked when the script could not be used.
            Assert.Equal(DBNull.Value, Datenbank.Wert("select check_systemdienst from std.artikel where id = @id", ("@id", artikel)));
        }

        [Fact]
        public void ArtikelDienst_uebersetzt_ein_unveraendertes_Skript_nur_einmal()
        {
            long lager = Id("insert into std.lager (name, check_daten, hat_automatik, script) values ('SD Einmal', 'e', 1, 'bestand = 1;')");
            long artikel = Id("insert into std.artikel (artikelnummer, check_daten) values ('SD-E', 'ce')");
            var dienst = new Dienste().ArtikelDienst;
            try
            {
                EinLauf(dienst);
                // Counts loaded assemblies after the first compile. Any new compile in the second
                // run would add an assembly.
                int assemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
                // Changing check_daten makes the article due again, so the second run has work to
                // do.
                Datenbank.Wert("update std.artikel set check_daten = 'ce2' where id = @id", ("@id", artikel));
                EinLauf(dienst);

                // The article was processed again, which shows that the unchanged assembly count
                // is not due to a skipped run.
                Assert.Equal("ce2", Datenbank.Wert("select check_systemdienst from std.artikel where id = @id", ("@id", artikel)));
                Assert.Equal(assemblies, AppDomain.CurrentDomain.GetAssemblies().Length);
            }
            finally
            {
                Datenbank.Wert("update std.lager set hat_automatik = 0 where id = @id", ("@id", lager));
            }
        }

        [Fact]
        public void ArtikelDienst_laesst_die_Lager_geaendert_wenn_das_Markieren_der_Artikel_scheitert()
        {
            long lager = Id("insert into std.lager (name, check_daten) values ('SD Geaendert', 'g')");
            // Already marked (check_systemdienst equals check_daten), so only the warehouse counts
            // as changed.
            Id("insert into std.artikel (artikelnummer, check_daten, check_systemdienst) values ('SD-F', 'cf', 'cf')");
            // Creating the function and trigger uses the admin connection. The trigger makes every
            // update of std.artikel fail.
            Datenbank.Ausfuehren(DB.ConnectionStringAdmin,
                "create function std.sd_fehler() returns trigger language plpgsql as $$ begin raise exception 'Testfehler'; end $$",
                "create trigger sd_fehler before update on std.artikel for each row execute function std.sd_fehler()");
            try
            {
                EinLauf(new Dienste().ArtikelDienst);
            }
            finally
            {
                // Dropped in finally so no other test meets the failing trigger.
                Datenbank.Ausfuehren(DB.ConnectionStringAdmin, "drop trigger sd_fehler on std.artikel", "drop function std.sd_fehler()");
            }

            // The warehouse stays unacknowledged (check_systemdienst null) when marking the
            // articles fails, so a later run handles it again.
            Assert.Equal(DBNull.Value, Datenbank.Wert("select check_systemdienst from std.lager where id = @id", ("@id", lager)));
        }

        [Fact]
        public void BilderDienst_liest_Bilder_ein_verkleinert_zu_grosse_und_benennt_Nicht_Bilder_um()
        {
            string root = Path.Combine(Datenbank.Datenverzeichnis, "Bilder");
            // The subfolder is named after the supplier's kennung 'SDLIEF', and the files after
            // its article number 'L-100'.
            string ordner = Path.Combine(root, "SDLIEF");
            Directory.CreateDirectory(ordner);
            long lieferant = Id("insert into std.lieferanten (kennung, name) values ('SDLIEF', 'SD Lieferant')");
            // An old data stamp, so the later check sees it raised by the run.
            long artikel = Id("insert into std.artikel (artikelnummer, stand_daten) values ('SD-BILD', '2000-01-01')");
            Datenbank.Wert("insert into std.artikel_lieferanten_r (id_artikel, id_lieferant, artikelnummer_lieferant) values (@a, @l, 'L-100')", ("@a", artikel), ("@l", lieferant));

            string klein = Path.Combine(ordner, "L-100.jpg"), gross = Path.Combine(ordner, "L-100_1.jpg"), keinBild = Path.Combine(ordner, "L-100_2.png");
            using (var bild = new MagickImage(MagickColors.SteelBlue, 200, 150))
            {
                bild.Write(klein);
            }
            // Full-quality plasma noise at 4000 × 3000 compresses badly and exceeds 1 MB, which
            // the assertion below confirms before the run.
            using (var bild = new MagickImage("plasma:", 4000, 3000))
            {
                bild.Quality = 100;
                bild.Write(gross);
            }
            // A .png name with text content: not a readable image.
            File.WriteAllText(keinBild, "kein Bild");
            Assert.True(new FileInfo(gross).Length > 1024 * 1024);
            Option.SchreibeOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", root);
            Option.LoescheOption("SystemDienste.BilderDienst.LetzterLauf");

            EinLauf(new Dienste().BilderDienst);

            Assert.Equal(2L, Datenbank.Wert("select count(*) from std.artikel_bilder where id_artikel = @a and bearbeitet = 1", ("@a", artikel)));
            // The stored size is that of the file after shrinking.
            Assert.Equal(new FileInfo(gross).Length, Datenbank.Wert("select datei_groesse from std.artikel_bilder where datei_pfad = @p", ("@p", gross)));
            Assert.True(new FileInfo(gross).Length <= 1024 * 1024);
            // The oversized original is kept beside it with the suffix "_zu_gross".
            Assert.True(File.Exists(gross + "_zu_gross"));
            using (var fs = File.OpenRead(klein))
            {
                Assert.Equal(Tools.CreateMD5(fs), Datenbank.Wert("select datei_checksumme from std.artikel_bilder where datei_pfad = @p", ("@p", klein)));
            }
            Assert.False(File.Exists(keinBild));
            Assert.True(File.Exists(keinBild + "_kein_bild"));
            // Reading images moves the article's stand_daten forward.
            Assert.True((bool)Datenbank.Wert("select stand_daten > '2001-01-01' from std.artikel where id = @a", ("@a", artikel)));
            Assert.Equal(1L, Nachrichten("Problem beim Überprüfen der Artikelbilder auf Änderungen aufgetreten", "Sie wurde deshalb in " + keinBild + "_kein_bild umbenannt"));
        }

        [Fact]
        public void BilderDienst_meldet_einen_fehlenden_Bilderordner_nur_einmal_je_Stunde()
        {
            Option.SchreibeOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", Path.Combine(Datenbank.Datenverzeichnis, "gibt_es_nicht"));
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    // The last-run option is cleared before each of the two runs, so the single
                    // message below shows the hourly limit on the message.
                    Option.LoescheOption("SystemDienste.BilderDienst.LetzterLauf");
                    EinLauf(new Dienste().BilderDienst);
                }
            }
            finally
            {
                Option.LoescheOption("StammdatenVerwaltung.Einstellungen.Bilder", "root");
            }
            Assert.Equal(1L, Nachrichten("Problem beim Überprüfen der Artikelbilder auf Änderungen aufgetreten", "Stamm-Ordner für Ihre Artikelbilder konnte nicht gefunden werden"));
        }

        [Fact]
        public void BestellungenMarkierenDienst_markiert_nur_Positionen_alter_Bestellungen()
        {
            // Created two hours ago, beyond the 60 minutes set below; the second order is new.
            long alt = Id("insert into std.bestellungen (marktplatz_bestellt_am, erstellt_am) values (y42.utc_now(), y42.utc_now() - interval '2 hours')");
            long neu = Id("insert into std.bestellungen (marktplatz_bestellt_am) values (y42.utc_now())");
            long posAlt = Id("insert into std.bestellpositionen (id_bestellung, anzahl) values (@b, 1)", ("@b", alt));
            long posNeu = Id("insert into std.bestellpositionen (id_bestellung, anzahl) values (@b, 1)", ("@b", neu));
            Option.SchreibeOption("StammdatenVerwaltung.BestellungenBearbeiten", "auto", "1");
            Option.SchreibeOption("StammdatenVerwaltung.BestellungenBearbeiten", "minuten", "60");
            // The option key here is written "Systemdienste", as the service reads it.
            Option.LoescheOption("Systemdienste.BestellungMarkieren.LetzterLauf");

            EinLauf(new Dienste().BestellungenMarkierenDienst);

            // Only the position of the order older than 60 minutes is marked as processed.
            Assert.Equal(1, Datenbank.Wert("select in_wws_verarbeitet from std.bestellpositionen where id = @id", ("@id", posAlt)));
            Assert.Equal(0, Datenbank.Wert("select in_wws_verarbeitet from std.bestellpositionen where id = @id", ("@id", posNeu)));
        }
    }
}
