/*
 * Exercises the shared library against the test database: connection strings, options, temporary
 * data, the first user and computer, group messages, module ping, CRUD through Dapper extensions,
 * licensing without a reachable server, version-file parsing, encryption and small helpers. All
 * tests are in the "DB" collection, so xUnit runs them one after another. Several tests expect the
 * current user, computer and module rows to exist already.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using brideTor;
using brideTor.Models.Std;
using brideTor.Timer;
using Dapper;
using Npgsql;
using Xunit;

namespace Tests.brideTor
{
    [Collection("DB")]
    public class GrundsystemTests
    {
        [Fact]
        public void InitDB_baut_die_Verbindungen_aus_der_cfg()
        {
            Assert.Contains(";Command Timeout=30", DB.ConnectionStringAdmin);
            Assert.Contains("Username=y42_admins", DB.ConnectionStringAdmin);
            Assert.Contains("Username=y42_user", DB.ConnectionString);
            // The connection string without auth must carry no user name at all.
            Assert.DoesNotContain("Username", DB.ConnectionStringOhneAuth);
        }

        [Fact]
        public void Optionen_global_und_je_Benutzer_und_Computer()
        {
            // The second global write replaces the first, while the write with user and computer
            // ids creates its own entry, so the reads give "2" and "3".
            Option.SchreibeOption("test.option", "p", "1");
            Option.SchreibeOption("test.option", "p", "2");
            Option.SchreibeOption("test.option", AktBenutzer.Id, AktComputer.Id, "p", "3");
            // The read that follows expects "2", so this conditional write must leave that value
            // unchanged.
            Option.SchreibeOptionWennSieNichtExistiert("test.option", 0, 0, "p", "9");
            Assert.Equal("2", Option.LeseOption("test.option", "p", null));
            Assert.Equal("3", Option.LeseOption("test.option", AktBenutzer.Id, AktComputer.Id, "p"));
            Option.LoescheOption("test.option", "p");
            // After the delete, the read with ids 0 and 0 falls back to the given default.
            Assert.Equal("vorgabe", Option.LeseOption("test.option", 0, 0, "p", "vorgabe"));
        }

        [Fact]
        public void TempDaten_gelten_nur_bis_zum_Ablauf()
        {
            // A lifetime of 5 keeps the value readable. Rewriting it with -1 makes it already
            // expired, so the next read returns the default null.
            TempDaten.SchreibeDaten("test.temp", "p", "wert", 5);
            Assert.Equal("wert", TempDaten.LeseDaten("test.temp", "p", null));
            TempDaten.SchreibeDaten("test.temp", "p", "wert", -1);
            Assert.Null(TempDaten.LeseDaten("test.temp", "p", null));
            // RaeumeAuf deletes expired rows, so none remain under the key.
            TempDaten.RaeumeAuf();
            Assert.Equal(0L, Datenbank.Wert("select count(*) from y42.tempdaten where schluessel = 'test.temp'"));
        }

        [Fact]
        public void Erster_Benutzer_wird_Admin_und_erhaelt_Nachrichten()
        {
            // The current user, as the first user, must be admin and a member of groups "ad" and
            // "be". The current computer row carries the machine name.
            Assert.True(AktBenutzer.Id > 0);
            Assert.True(AktBenutzer.IstAdmin);
            Assert.Contains(AktBenutzer.Id, new Gruppe("ad").BenutzerIds);
            Assert.Contains(AktBenutzer.Id, new Gruppe("be").BenutzerIds);
            Assert.Equal(Environment.MachineName, Datenbank.Wert("select name from y42.computer where id = @id", ("@id", AktComputer.Id)));
            // At least two message receipts must already exist for this user.
            Assert.True((long)Datenbank.Wert("select count(*) from y42.nachrichten_empfaenger_r where id_empfaenger = @id", ("@id", AktBenutzer.Id)) >= 2);
        }

        [Fact]
        public void Nachricht_an_Gruppe_erreicht_jedes_Mitglied()
        {
            // Exactly one unread receipt is expected for the current user as a member of group
            // "ad".
            Nachricht.SendeNachrichtAnGruppe(null, "Test", "ad", "Betreff Gruppe", "Text", true);
            Assert.Equal(1L, Datenbank.Wert("select count(*) from y42.nachrichten n join y42.nachrichten_empfaenger_r r on r.id_nachricht = n.id " +
                "where n.betreff = 'Betreff Gruppe' and r.id_empfaenger = @id and r.ist_gelesen = 0", ("@id", AktBenutzer.Id)));
        }

        [Fact]
        public void Ping_haelt_die_eigene_Modulzeile_und_gibt_AktModul_die_Kennung()
        {
            // The name of the running entry executable, taken from its code base path without
            // extension.
            string exe = Path.GetFileNameWithoutExtension(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
            // Moves this module's ping back one hour, so AnzahlInAktiv with 5 counts one row and
            // the user is not yet in group "ba".
            Datenbank.Wert("update y42.module set ping = y42.utc_now() - interval '1 hour' where id = @id", ("@id", Ping.DatensatzId));
            Assert.Equal(1, Modul.AnzahlInAktiv(exe, 5));
            Assert.DoesNotContain(AktBenutzer.Id, new Gruppe("ba").BenutzerIds);

            // Starting and stopping the ping refreshes the row: it then counts as active, carries
            // the module name, and the user has joined "ba".
            Ping.StartePing("Testmodul", "Test-Menü");
            Ping.StoppePing();
            Assert.True(Modul.IstInstalliert(exe));
            Assert.Equal(1, Modul.AnzahlAktiv(exe));
            Assert.Equal("Testmodul", Modul.ModulName(exe));
            Assert.Contains(AktBenutzer.Id, new Gruppe("ba").BenutzerIds);
            Assert.Equal(Ping.DatensatzId.ToString(), AktModul.Kennung);
        }

        [Fact]
        public void SimpleCRUD_schreibt_Artikel_mit_CheckDaten()
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                // The CRUD calls are Dapper extension methods on this connection. After both the
                // insert and the update, the stored check_daten must equal the object's
                // CheckDaten.
                var artikel = new Artikel { Artikelnummer = "T-1", Bezeichnung = "Testartikel", ImportKennung = "Test", ImportId = "1" };
                long id = (long)conn.Insert(artikel);
                Assert.Equal(artikel.CheckDaten, Datenbank.Wert("select check_daten from std.artikel where id = @id", ("@id", id)));

                Artikel gelesen = conn.Get<Artikel>(id);
                gelesen.Bezeichnung = "geändert";
                conn.Update(gelesen);
                // The filter object mixes a property name with a column name, and it must still
                // find the one updated row.
                Assert.Equal("geändert", conn.GetList<Artikel>(new { ImportKennung = "Test", import_id = "1" }).Single().Bezeichnung);
                Assert.Equal(gelesen.CheckDaten, Datenbank.Wert("select check_daten from std.artikel where id = @id", ("@id", id)));

                // Deletes all articles with import key "Test", so the list query afterwards
                // returns none.
                conn.DeleteList<Artikel>(new { ImportKennung = "Test" });
                Assert.Empty(conn.GetList<Artikel>("where import_kennung = @k", new { k = "Test" }));
            }
        }

        [Fact]
        public void Lizenz_ohne_Lizenzserver_bleibt_verweigert()
        {
            string kennung = Lizenz.Installationskennung;
            // The installation key must parse as a GUID and read the same on a second access.
            Assert.True(Guid.TryParse(kennung, out _));
            Assert.Equal(kennung, Lizenz.Installationskennung);

            // With no reachable server, the result reports a server problem.
            Assert.True(Lizenz.HoleLizenzDatenVomServer("AYTST-0000").ServerProblem);
            // A row with an invalid license text must be removed by the update for its program.
            Datenbank.Wert("insert into y42.lizenzen (programm, nummer, anz_benutzer, lic) values ('Testprogramm', 'AYTST-0001', 5, 'kein gültiger Schlüsseltext')");
            Lizenz.AktualisiereLizenzDatenVomServer("Testprogramm");
            Assert.Equal(0L, Datenbank.Wert("select count(*) from y42.lizenzen where programm = 'Testprogramm'"));
        }

        [Fact]
        public void Lizenzaktivierung_ohne_Lizenzserver_gibt_leer_zurueck()
        {
            // Without a server, activation returns an empty string.
            Assert.Equal("", Lizenz.AktiviereLizenz("AYTST-0000", Lizenz.Installationskennung, true));
        }

        [Fact]
        public void Versionsdatei_und_Updatepruefung()
        {
            // Lines hold a quoted name, version and download path separated by semicolons. The
            // line "kaputt" is skipped, leaving one entry.
            Dictionary<string, ModulVersionInfo> info = Update.BerechneVersionsInfo("\"Test.exe\";\"1.2.0\";\"/zaltetix/test.exe\"\nkaputt\n");
            Assert.Equal("/zaltetix/test.exe", info["Test.exe"].DownloadUrl);
            Assert.Single(info);

            Datenbank.Wert("insert into y42.module (id_computer, id_benutzer, name_exe, pfad_exe, ping, version) values (@idc, @idb, 'Test.exe', '/opt', y42.utc_now(), '1.1.0.0')",
                ("@idc", AktComputer.Id), ("@idb", AktBenutzer.Id));
            Assert.True(Update.ModulBenoetigtUpdate(info, "Test.exe", false));
            Assert.True(Update.ModulBenoetigtUpdate(info, "Unbekannt.exe", true));
            Datenbank.Wert("update y42.module set version = '1.2.0.0' where name_exe = 'Test.exe'");
            Assert.False(Update.ModulBenoetigtUpdate(info, "Test.exe", true));
        }

        [Fact]
        public void Zugangsdaten_werden_verschluesselt_und_zurueckgewonnen()
        {
            // Codiere must change the text and Decodiere must restore it. A string that was never
            // encoded, such as "44021", comes back unchanged.
            string geheim = VerschluesselungBenutzer.Codiere("kennwort|1");
            Assert.NotEqual("kennwort|1", geheim);
            Assert.Equal("kennwort|1", VerschluesselungBenutzer.Decodiere(geheim));
            Assert.Equal("44021", VerschluesselungBenutzer.Decodiere("44021"));
        }

        [Fact]
        public void Tools_Hilfsfunktionen()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Tools.CreateMD5("abc"));
            // For 4006381333931, the first twelve digits weighted 1,3,1,3… sum to 89, which gives
            // check digit 1. The same number ending in 2 must fail, and so must null.
            Assert.True(Tools.IstGTINKorrekt("4006381333931"));
            Assert.False(Tools.IstGTINKorrekt("4006381333932"));
            Assert.False(Tools.IstGTINKorrekt(null));
            // Equal keys with equal values compare as equal; comparing with null gives false.
            Assert.True(Tools.SindDictionariesGleich(new Dictionary<int, decimal> { [1] = 2m }, new Dictionary<int, decimal> { [1] = 2m }));
            Assert.False(Tools.SindDictionariesGleich(new Dictionary<int, decimal> { [1] = 2m }, null));
            Assert.Equal("Österreich", Tools.LaenderBezeichnungMitCountryCode("AT"));
            // The lower-case "at" still converts to "AUT".
            Assert.Equal("AUT", Tools.CountryISO2Convert("at"));

            string datei = Path.GetTempFileName();
            // The file contains a comma inside "1,5", yet the detected separator must be ';'.
            File.WriteAllText(datei, "a;b;c\n1,5;2;3\n");
            Assert.Equal(';', Tools.ErkenneCsvSeparator(datei));
            // FileShare.None holds an exclusive handle, so IsFileLocked is true inside the using
            // block and false once the handle is disposed.
            using (File.Open(datei, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.True(Tools.IsFileLocked(datei));
            }
            Assert.False(Tools.IsFileLocked(datei));
        }
    }
}
