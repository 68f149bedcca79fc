/*
 * Answers questions about registered program modules by querying y42.module. Rows are matched by
 * name_exe against the given identifier with ".exe" appended. Every method opens its own
 * connection and silently swallows any exception. Errors therefore read as "not installed", a
 * count of 0, or the identifier itself as the name.
 */
using Npgsql;
using System;
using System.Linq;

namespace brideTor
{
    public static class Modul
    {
        /// <summary>
        /// True when at least one row matches. ILIKE makes the match case-insensitive, so "Abc"
        /// finds abc.exe.
        /// </summary>
        public static Boolean IstInstalliert(String kennung)
        {
            int anzahl = 0;
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("select count(*) from y42.module where name_exe ILIKE @modul", conn))
                    {
                        cmd.Parameters.AddWithValue("@modul", kennung + ".exe");
                        anzahl = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch
            {
                // error ocucrranced
            }
            return anzahl > 0;
        }

        /// <summary>
        /// Counts matching rows whose ping lies within the last minute relative to y42.utc_now().
        /// </summary>
        public static Int32 AnzahlAktiv(String kennung)
        {
            int anzahl = 0;
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("select count(*) from y42.module where ping >= (y42.utc_now() + interval '-1 minute') and name_exe ILIKE @modul", conn))
                    {
                        cmd.Parameters.AddWithValue("@modul", kennung + ".exe");
                        anzahl = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch
            {
                // error ocucrranced
            }
            return anzahl;
        }

        /// <summary>
        /// Counts matching rows whose ping is older than minuten minutes. With the default of 1,
        /// this is the complement of AnzahlAktiv, except for rows with a null ping, which neither
        /// method counts.
        /// </summary>
        public static Int32 AnzahlInAktiv(String kennung, Int32 minuten = 1)
        {
            int anzahl = 0;
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("select count(*) from y42.module where ping < (y42.utc_now() - @min * interval '1 minute') and name_exe ILIKE @modul", conn))
                    {
                        cmd.Parameters.AddWithValue("@min", minuten);
                        cmd.Parameters.AddWithValue("@modul", kennung + ".exe");
                        anzahl = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch
            {
                // error ocucrranced
            }
            return anzahl;
        }

        /// <summary>
        /// Takes the non-empty name_modul from the most recently changed matching row. Unlike the
        /// other methods, it matches name_exe case-sensitively with =.
        /// </summary>
        public static String ModulName(String kennung)
        {
            String name = "";
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("select name_modul from y42.module where name_exe = @modul AND name_modul != '' ORDER BY geaendert_am DESC LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@modul", kennung + ".exe");
                        name = Convert.ToString(cmd.ExecuteScalar());
                    }
                }
            }
            catch
            {
                // error ocucrranced
            }
            // Convert.ToString turns both a null result and DBNull into "", so a missing name
            // falls back to kennung.
            return name == "" ? kennung : name;
        }
    }
}
