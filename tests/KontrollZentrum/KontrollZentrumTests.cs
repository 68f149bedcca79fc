/*
 * Tests the control center's monitoring, system reset and message handling against the test
 * database. Each monitoring run calls the private Worker_DoWork of a new Monitoring object.
 * AlsKontrollZentrum temporarily marks this process's module row as the control center, and
 * NeuesModul inserts module rows with a chosen ping age. Messages are counted from a baseline id
 * taken by LetzteNachricht, so messages left by other tests don't count.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using brideTor;
using KontrollZentrum.Fenster;
using KontrollZentrum.KOTools;
using KontrollZentrum.Worker;
using Xunit;

namespace Tests.KontrollZentrum
{
    [Collection("DB")]
    public class KontrollZentrumTests
    {
        private const string SD_BETREFF = "Problem mit dem Systemdiensten aufgetreten";
        private const string CONNECTOR_BETREFF = "Problem mit verbundenen Connectoren aufgetreten";

        /// <summary>
        /// Ein Lauf von Monitoring, wie ihn dessen Timer auf dem BackgroundWorker anstößt (mit der Wahl des Kontrollzentrums).
        /// </summary>
        private static void Ueberwache()
        {
            // A new Monitoring instance is created for each run, so nothing kept in the instance
            // carries over between runs.
            typeof(Monitoring).GetMethod("Worker_DoWork", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Monitoring(), new object[] { null, null });
        }

        /// <summary>
        /// Nachrichten an die Gruppe ad seit der Nachricht <paramref name="abId"/> mit diesem Betreff und Text.
        /// </summary>
        private static long MeldungenAnAdmins(int abId, string betreff, string text = "")
        {
            // text goes into LIKE between % signs, so the default "" matches any text, and any %
            // or _ inside it acts as a wildcard.
            return (long)Datenbank.Wert("select count(*) from y42.nachrichten where id > @id and betreff = @b and nachricht like @t " +
                "and id_gruppe = (select id from y42.gruppen where sys_key = 'ad')", ("@id", abId), ("@b", betreff), ("@t", "%" + text + "%"));
        }

        private static int LetzteNachricht()
        {
            // coalesce gives 0 on an empty table, so the baseline also works before the first
            // message exists.
            return Convert.ToInt32(Datenbank.Wert("select coalesce(max(id), 0) from y42.nachrichten"));
        }

        /// <summary>
        /// Die Modulzeile dieses Prozesses (AktModul.Id) gilt so lange als das eine laufende Kontrollzentrum mit der kleinsten Id.
        /// </summary>
        private static void AlsKontrollZentrum(Action aktion)
        {
            int id = AktModul.Id;
            object exe = Datenbank.Wert("select name_exe from y42.module where id = @id", ("@id", id));
            Datenbank.Wert("update y42.module set name_exe = 'KontrollZentrum.exe', ping = y42.utc_now() where id = @id", ("@id", id));
            try
            {
                aktion();
            }
            finally
            {
                Datenbank.Wert("update y42.module set name_exe = @exe where id = @id", ("@exe", exe), ("@id", id));
                // Removes the monitoring's stored state so a following test is not affected by
                // reports recorded here.
                Datenbank.Wert("delete from y42.tempdaten where schluessel like 'KontrollZentrum.Monitoring.%'");
            }
        }

        private static int NeuesModul(string exe, int idBenutzer, int minutenSeitPing, string pid = "")
        {
            // ping is moved minutenSeitPing minutes into the past, so 20 gives now minus 20
            // minutes. pid is stored as given and is empty by default. The new id is returned as
            // int.
            return (int)Datenbank.Wert("insert into y42.module (id_computer, id_benutzer, name_exe, pfad_exe, name_modul, ping, pid_kontrollzentrum) " +
                "values (@idc, @idb, @exe, '/opt/kztest', 'KZ ' || @exe, y42.utc_now() - @min * interval '1 minute', @pid) returning id",
                ("@idc", AktComputer.Id), ("@idb", idBenutzer), ("@exe", exe), ("@min", minutenSeitPing), ("@pid", pid));
        }

        [Fact]
        public void Monitoring_meldet_fehlende_und_stehende_Systemdienste_an_die_Admins()
        {
            AlsKontrollZentrum(() =>
            {
                // With no Systemdienste row at all, two runs must give exactly one report, because
                // the second run must not repeat it.
                Datenbank.Wert("delete from y42.module where name_exe ilike 'SystemDienste.exe'");
                int start = LetzteNachricht();
                Ueberwache();
                Ueberwache();
                Assert.Equal(1, MeldungenAnAdmins(start, SD_BETREFF, "installieren Sie die Systemdienste"));

                int idSd = NeuesModul("SystemDienste.exe", AktBenutzer.Id, 20);
                try
                {
                    Ueberwache();
                    // A row whose ping is 20 minutes old leads to a different message than the
                    // missing row did.
                    Assert.Equal(1, MeldungenAnAdmins(start, SD_BETREFF, "keine laufenden Systemdienste"));

                    // alles in Ordnung: die Systemdienste pingen, nach Ablauf der Sperrzeit kommt keine Meldung
                    start = LetzteNachricht();
                    // The fresh ping and the cleared state together must produce no message of
                    // either subject.
                    Datenbank.Wert("update y42.module set ping = y42.utc_now() where id = @id", ("@id", idSd));
                    Datenbank.Wert("delete from y42.tempdaten where schluessel like 'KontrollZentrum.Monitoring.%'");
                    Ueberwache();
                    Assert.Equal(0, MeldungenAnAdmins(start, SD_BETREFF));
                    Assert.Equal(0, MeldungenAnAdmins(start, CONNECTOR_BETREFF));
                }
                finally
                {
                    Datenbank.Wert("delete from y42.module where id = @id", ("@id", idSd));
                }
            });
        }

        [Fact]
        public void Monitoring_meldet_stehende_Connectoren_die_ein_Kontrollzentrum_gestartet_hat()
        {
            string connectorUser = Option.LeseOption("zaltetixSystem.ConnectorUser", "");
            // The option is saved first and restored in finally. The new value lists this user's
            // id and 999999, separated by ";".
            Option.SchreibeOption("zaltetixSystem.ConnectorUser", AktBenutzer.Id + ";999999");
            // Both connector rows have a ping 15 minutes old. The foreign row belongs to user
            // 888888, which is not in the list, and already has pid "4711"; the own row has none.
            int idEigen = NeuesModul("KzTestConnector.exe", AktBenutzer.Id, 15);
            int idFremd = NeuesModul("KzFremdConnector.exe", 888888, 15, "4711");
            try
            {
                AlsKontrollZentrum(() =>
                {
                    int start = LetzteNachricht();
                    Ueberwache();
                    // Neither row leads to a report before the pid is set.
                    Assert.Equal(0, MeldungenAnAdmins(start, CONNECTOR_BETREFF));

                    // das Kontrollzentrum startet den Connector und überwacht ihn ab dann (FuelleStartMenue)
                    ModulHandling.SetzePidKontrollzentrum(idEigen, "4711");
                    Ueberwache();
                    Ueberwache();
                    // The message names the module by its name_modul, 'KZ ' plus the exe name. The
                    // total of 1 shows that the foreign connector is not reported and that the
                    // second run adds nothing.
                    Assert.Equal(1, MeldungenAnAdmins(start, CONNECTOR_BETREFF, "Name: KZ KzTestConnector.exe"));
                    Assert.Equal(1, MeldungenAnAdmins(start, CONNECTOR_BETREFF));
                });
            }
            finally
            {
                Datenbank.Wert("delete from y42.module where id in (@a, @b)", ("@a", idEigen), ("@b", idFremd));
                Option.SchreibeOption("zaltetixSystem.ConnectorUser", connectorUser);
            }
        }

        [Fact]
        public void Monitoring_laeuft_nur_im_aeltesten_Kontrollzentrum()
        {
            // This test does not use AlsKontrollZentrum. Systemdienste are missing and the stored
            // state is cleared, so a monitoring run that did its work would report.
            Datenbank.Wert("delete from y42.module where name_exe ilike 'SystemDienste.exe'");
            Datenbank.Wert("delete from y42.tempdaten where schluessel like 'KontrollZentrum.Monitoring.%'");
            // This freshly pinged KontrollZentrum.exe row belongs to another module, while this
            // process's own row is not marked as the control center; zero reports below shows the
            // run did nothing here.
            int idKz = NeuesModul("KontrollZentrum.exe", AktBenutzer.Id, 0);
            try
            {
                int start = LetzteNachricht();
                Ueberwache();
                Assert.Equal(0, MeldungenAnAdmins(start, SD_BETREFF));
            }
            finally
            {
                Datenbank.Wert("delete from y42.module where id = @id", ("@id", idKz));
            }
        }

        [Fact]
        public void Start_nimmt_Shutdown_Restart_und_eigene_Sperren_zurueck()
        {
            // The static Pfad property of the Datenverzeichnis class is set through reflection to
            // the test directory, so the lock files below land where the reset removes them; the
            // old value is restored in finally.
            PropertyInfo pfad = typeof(Datenverzeichnis).GetProperty("Pfad");
            object alterPfad = pfad.GetValue(null);
            pfad.SetValue(null, Datenbank.Datenverzeichnis);
            int andererBenutzer = AktBenutzer.Id + 1000;
            try
            {
                // Shutdown is set to 1 and restart to 2 for this user and computer; the reset must
                // bring both back.
                Option.SchreibeOption("zaltetixSystem.Shutdown", AktBenutzer.Id, AktComputer.Id, "", "1");
                Option.SchreibeOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "2");
                // Wartungsmodus des Admins (y42.lock): Zaltetix.SystemBeenden hat dem anderen Benutzer 1 gesetzt
                Option.SchreibeOption("zaltetixSystem.Restart", andererBenutzer, AktComputer.Id, "", "1");
                File.WriteAllText(Path.Combine(Datenbank.Datenverzeichnis, "y42.lock"), AktBenutzer.BenutzerName);
                File.WriteAllText(Path.Combine(Datenbank.Datenverzeichnis, "y42-wartung.lock"), AktBenutzer.BenutzerName);

                // This single call must clear the shutdown flag, the restart flags of both users
                // and both lock files.
                ModulHandling.SetzeSystemZurueck();

                Assert.False(Zaltetix.TesteSystemAufShutdown());
                Assert.Equal("0", Option.LeseOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", null));
                // Ende des Wartungsmodus: das Restart.exe des anderen Benutzers darf dessen Kontrollzentrum starten
                Assert.Equal("0", Option.LeseOption("zaltetixSystem.Restart", andererBenutzer, AktComputer.Id, "", null));
                Assert.False(File.Exists(Path.Combine(Datenbank.Datenverzeichnis, "y42.lock")));
                Assert.False(File.Exists(Path.Combine(Datenbank.Datenverzeichnis, "y42-wartung.lock")));
            }
            finally
            {
                // Only the other user's option is deleted; this user's restart option stays,
                // already reset to "0".
                Option.LoescheOption("zaltetixSystem.Restart", andererBenutzer, AktComputer.Id, "");
                pfad.SetValue(null, alterPfad);
            }
        }

        [Fact]
        public void Nachrichtenfenster_liest_und_loescht_die_eigenen_Nachrichten()
        {
            Nachricht.SendeNachrichtAnBenutzer(AktBenutzer.Id, AktBenutzer.Name, AktBenutzer.Id, "KZ-Test Nachricht", "Hallo");
            // Single requires exactly one message with this subject for the user, and throws on
            // zero or several.
            DataRow zeile = NachrichtenDaten.HoleNachrichten(AktBenutzer.Id).Rows.Cast<DataRow>().Single(r => r["betreff"].ToString() == "KZ-Test Nachricht");
            Assert.Equal(0, Convert.ToInt32(zeile["ist_gelesen"]));
            Assert.Equal(AktBenutzer.Id, Convert.ToInt32(zeile["id_absender"]));
            Assert.IsType<DateTime>(zeile["erstellt_am"]);
            int id = Convert.ToInt32(zeile["id"]);

            NachrichtenDaten.SetzeGelesen(id, AktBenutzer.Id);
            Assert.Equal(1, Convert.ToInt32(NachrichtenDaten.HoleNachrichten(AktBenutzer.Id).Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["id"]) == id)["ist_gelesen"]));

            NachrichtenDaten.Loesche(id, AktBenutzer.Id);
            Assert.DoesNotContain(NachrichtenDaten.HoleNachrichten(AktBenutzer.Id).Rows.Cast<DataRow>(), r => Convert.ToInt32(r["id"]) == id);
        }
    }
}
