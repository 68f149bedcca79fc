/*
 * Builds three PostgreSQL connection strings from the key=value file in the data directory and
 * tests the normal one by opening a connection. Any failure is logged and shown in a modal error
 * window. Until InitDB succeeds, all three strings stay empty. Passwort must be set before InitDB,
 * because it is read only while the strings are built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dapper;
using Npgsql;
using brideTor.MsgDialoge;

namespace brideTor
{
    /// <summary>
    /// Verbindungsdaten der zaltetix-Datenbank; sie stehen in der Datei y42-DB.cfg des Datenverzeichnisses
    /// (eine Zeile je Schluessel=Wert: Host, Port, Datenbank, Benutzer, AdminBenutzer, Timeout).
    /// </summary>
    public static class DB
    {
        public static string ConnectionString { get; private set; } = "";
        public static string ConnectionStringAdmin { get; private set; } = "";
        public static string ConnectionStringOhneAuth { get; private set; } = "";

        /// <summary>
        /// Wird von Zaltetix.HandleSemaphore entschluesselt; leer, wenn der Server den Login ohne Passwort
        /// (pgpass-Datei bzw. trust) annimmt.
        /// </summary>
        public static string Passwort { get; set; } = "";

        public static bool InitDB(string datenverzeichnis)
        {
            // Die Programme schreiben UTC-Zeiten in Spalten "timestamp without time zone"
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            try
            {
                var cfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string zeile in File.ReadAllLines(Path.Combine(datenverzeichnis, "y42-DB.cfg")))
                {
                    // A line counts only if it has a key before its first '='. Lines with no '=',
                    // or that start with '=', are skipped, and a repeated key overwrites the
                    // earlier value. Example: 'Port = 5433' gives key Port and value 5433.
                    int pos = zeile.IndexOf('=');
                    if (pos > 0)
                    {
                        cfg[zeile.Substring(0, pos).Trim()] = zeile.Substring(pos + 1).Trim();
                    }
                }
                string port = cfg.ContainsKey("Port") ? cfg["Port"] : "5432";
                string timeout = cfg.ContainsKey("Timeout") ? cfg["Timeout"] : "30";
                string passwort = String.IsNullOrEmpty(Passwort) ? "" : ";Password=" + Passwort;
                // Host, Datenbank, Benutzer and AdminBenutzer have no default. If one is missing,
                // the lookup throws KeyNotFoundException and InitDB returns false through the
                // catch block.
                ConnectionStringOhneAuth = "Host=" + cfg["Host"] + ";Port=" + port + ";Database=" + cfg["Datenbank"];
                ConnectionString = ConnectionStringOhneAuth + ";Username=" + cfg["Benutzer"] + passwort + ";Command Timeout=" + timeout;
                ConnectionStringAdmin = ConnectionStringOhneAuth + ";Username=" + cfg["AdminBenutzer"] + passwort + ";Command Timeout=" + timeout;

                // Opening once makes a wrong host or login fail here rather than on first use; the
                // admin string is not tested.
                using (var conn = new NpgsqlConnection(ConnectionString))
                {
                    conn.Open();
                }
                SimpleCRUD.SetDialect(SimpleCRUD.Dialect.PostgreSQL);
                return true;
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                ZeigeFehler(ex.Message);
                return false;
            }
        }

        private static void ZeigeFehler(string text)
        {
            var fenster = new FehlerBeimVerbindenMitDemSystem();
            fenster.inhalt.Text = text;
            fenster.ShowDialog();
        }
    }
}
