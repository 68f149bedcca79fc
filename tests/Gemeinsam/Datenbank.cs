/*
 * Builds one PostgreSQL test database per test process and gives tests helpers to run SQL against
 * it. The Datenbank constructor, run by xUnit as the "DB" collection fixture, creates roles,
 * database and schema as superuser through Ausfuehren, writes the config file, connects the
 * program through DB.InitDB and applies the embedded update scripts with DbUp. Tests then call
 * Wert as the program user over the connection that DB.InitDB set up.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using brideTor;
using DbUp;
using Npgsql;
using WartungsModul;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test class marked [Collection("DB")] shares one Datenbank instance, and xUnit runs the
    /// classes of one collection one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("DB")]
    public class DatenbankSammlung : ICollectionFixture<Datenbank>
    {
    }

    /// <summary>
    /// Legt eine frische Testdatenbank an wie die README es fuer ein neues System beschreibt (Rollen, Datenbank, Schema y42),
    /// schreibt die y42-DB.cfg eines Datenverzeichnisses, verbindet ueber DB.InitDB und baut das Schema mit den
    /// Skripten, dem Praeprozessor und dem Log des WartungsModuls (wie dessen update-db).
    /// Server: Umgebungsvariable Y42_TEST_PG (Superuser), Datenbank: Y42_TEST_DB.
    /// </summary>
    public class Datenbank
    {
        /// <summary>
        /// Static, so the first instance's setup is shared: once it is set, any later instance only
        /// sets the culture and returns.
        /// </summary>
        public static string Datenverzeichnis { get; private set; }

        public Datenbank()
        {
            // Applied on every construction, including the early return, for the current thread
            // and as the default for threads created later.
            var de = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = de;
            Thread.CurrentThread.CurrentUICulture = de;
            CultureInfo.DefaultThreadCurrentCulture = de;
            CultureInfo.DefaultThreadCurrentUICulture = de;
            if (Datenverzeichnis != null)
            {
                return;
            }
            var superuser = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("Y42_TEST_PG") ?? "Host=127.0.0.1;Port=55432;Username=postgres");
            string datenbank = Environment.GetEnvironmentVariable("Y42_TEST_DB") ?? "y42test";
            // Roles are created only if missing, so reruns on the same server work. The database
            // is dropped with force, which ends open sessions, and is then recreated empty. Each
            // statement runs as its own command because CREATE DATABASE cannot run inside a
            // transaction block.
            Ausfuehren(superuser.ConnectionString,
                "do $$ begin if not exists (select from pg_roles where rolname = 'y42_admins') then create role y42_admins login; end if; " +
                "if not exists (select from pg_roles where rolname = 'y42_benutzer') then create role y42_benutzer nologin; end if; " +
                "if not exists (select from pg_roles where rolname = 'y42_user') then create role y42_user login in role y42_benutzer; end if; end $$",
                "drop database if exists " + datenbank + " with (force)",
                "create database " + datenbank + " owner y42_admins");
            // The schema has to be created inside the new database, so the connection string is
            // switched to it first.
            superuser.Database = datenbank;
            Ausfuehren(superuser.ConnectionString, "create schema y42 authorization y42_admins");

            Datenverzeichnis = Path.Combine(Path.GetTempPath(), "y42test_" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Datenverzeichnis);
            File.WriteAllLines(Path.Combine(Datenverzeichnis, "y42-DB.cfg"), new[] {
                "Host=" + superuser.Host, "Port=" + superuser.Port, "Datenbank=" + datenbank,
                "Benutzer=y42_user", "AdminBenutzer=y42_admins", "Timeout=30" });
            Assert.True(DB.InitDB(Datenverzeichnis));

            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            string meldungen = "";
            worker.ProgressChanged += (s, e) => meldungen += e.UserState + "\n";
            // Command Timeout=0 means no limit in Npgsql, so long scripts are not cut off. For
            // example, ";Command Timeout=30" becomes ";Command Timeout=0". A string without that
            // segment is used unchanged.
            var ergebnis = DeployChanges.To.PostgresqlDatabase(Regex.Replace(DB.ConnectionStringAdmin, ";Command Timeout=(\\d*)", ";Command Timeout=0"))
                .WithPreprocessor(new SQLPreprocessor())
                .WithScriptsEmbeddedInAssembly(typeof(SQLPreprocessor).Assembly)
                .JournalToPostgresqlTable("y42", "dbupdates")
                .LogScriptOutput()
                .LogTo(new DBUpdateLog(worker))
                .Build()
                .PerformUpgrade();
            // A failure shows the lines collected from the worker's progress reports, followed by
            // DbUp's error.
            Assert.True(ergebnis.Successful, meldungen + ergebnis.Error);
        }

        /// <summary>
        /// Runs the statements in order on one connection; the first one that fails throws, and the
        /// rest are skipped.
        /// </summary>
        public static void Ausfuehren(string connectionString, params string[] sql)
        {
            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                foreach (string s in sql)
                {
                    using (var cmd = new NpgsqlCommand(s, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// SQL als Programmbenutzer (y42_user), z.B. um Testdaten anzulegen oder zu pruefen.
        /// </summary>
        public static object Wert(string sql, params (string, object)[] parameter)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    foreach (var (name, wert) in parameter)
                    {
                        // ADO.NET treats a null parameter value as unset, so null is sent as
                        // DBNull.Value, which is SQL NULL.
                        cmd.Parameters.AddWithValue(name, wert ?? DBNull.Value);
                    }
                    // Returns the first column of the first row: the id for INSERT … RETURNING,
                    // the number for count(*), and null when no row comes back.
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
