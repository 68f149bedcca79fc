/*
 * Keeps one row in y42.module for this computer, user, executable name and folder up to date while
 * the program runs. Constructing Ping, or calling StartePing, finds or creates that row, writes
 * module name, menu entry, version and ping time, and then starts a 30-second timer that refreshes
 * only the ping column. The timer and the row id are static, so all instances share one timer and
 * a new start replaces the old one; StoppePing or ShutDownSystem ends it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Npgsql;

namespace brideTor.Timer
{
    /// <summary>
    /// Haelt die eigene Zeile in y42.module aktuell (ping, name_modul, menue_eintrag, version), solange das Modul laeuft.
    /// </summary>
    public class Ping
    {
        private const int INTERVALL_MS = 30000;
        private static System.Threading.Timer timer;
        /// <summary>
        /// Zero means not looked up yet; after ErmittleDatensatz has run, it holds the row id for
        /// the rest of the process.
        /// </summary>
        private static int datensatzId;

        /// <summary>
        /// Id der eigenen Zeile in y42.module (Computer, Benutzer, Exe, Pfad); sie wird angelegt, falls sie fehlt.
        /// </summary>
        public static int DatensatzId
        {
            get
            {
                if (datensatzId == 0)
                {
                    datensatzId = ErmittleDatensatz();
                }
                return datensatzId;
            }
        }

        public Ping(string modulName, string menueEintrag = "")
        {
            // Database errors here reach the caller, while later pings from the timer are only
            // logged.
            StartePing(modulName, menueEintrag);
        }

        public void ShutDownSystem()
        {
            StoppePing();
        }

        public static void StartePing(string modulName, string menueEintrag)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand("update y42.module set name_modul = @name, menue_eintrag = @menue, version = @ver, ping = y42.utc_now() where id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@name", modulName ?? "");
                    cmd.Parameters.AddWithValue("@menue", menueEintrag ?? "");
                    // A null ProductVersion in the executable's version info is stored as 0.0.0.0.
                    cmd.Parameters.AddWithValue("@ver", FileVersionInfo.GetVersionInfo(ExePfad()).ProductVersion ?? "0.0.0.0");
                    cmd.Parameters.AddWithValue("@id", DatensatzId);
                    cmd.ExecuteNonQuery();
                }
            }
            // The old timer is disposed before the new one is created, so repeated starts leave
            // one timer running.
            StoppePing();
            // The first tick comes after one interval, because the update above has just set ping;
            // the callback runs on a thread-pool thread.
            timer = new System.Threading.Timer(_ => SchreibePing(), null, INTERVALL_MS, INTERVALL_MS);
        }

        public static void StoppePing()
        {
            timer?.Dispose();
            timer = null;
        }

        private static void SchreibePing()
        {
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("update y42.module set ping = y42.utc_now() where id = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", DatensatzId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the timer keeps running, so a short database outage only
                // skips pings.
                SimpleLog.Log(ex);
            }
        }

        private static string ExePfad()
        {
            // Local file path of the entry executable, used for its version info and split into
            // folder and file name.
            return new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath;
        }

        private static int ErmittleDatensatz()
        {
            string pfad = Path.GetDirectoryName(ExePfad());
            string exe = Path.GetFileName(ExePfad());
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                // min(id) takes the lowest id when several rows match and yields null when none
                // does.
                using (var cmd = new NpgsqlCommand("select min(id) from y42.module where id_computer = @idc and id_benutzer = @idb and name_exe = @exe and pfad_exe = @pfad", conn))
                {
                    cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
                    cmd.Parameters.AddWithValue("@idb", AktBenutzer.Id);
                    cmd.Parameters.AddWithValue("@exe", exe);
                    cmd.Parameters.AddWithValue("@pfad", pfad);
                    object id = cmd.ExecuteScalar();
                    // When there is no row, the same command is reused with its four parameters
                    // plus the version to insert one and return the new id.
                    if (id == null || id == DBNull.Value)
                    {
                        cmd.CommandText = "insert into y42.module (id_computer, id_benutzer, name_exe, pfad_exe, ping, version) values (@idc, @idb, @exe, @pfad, y42.utc_now(), @ver) returning id";
                        cmd.Parameters.AddWithValue("@ver", FileVersionInfo.GetVersionInfo(ExePfad()).ProductVersion ?? "0.0.0.0");
                        id = cmd.ExecuteScalar();
                    }
                    return Convert.ToInt32(id);
                }
            }
        }
    }
}
