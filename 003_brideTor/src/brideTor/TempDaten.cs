/*
 * Stores short-lived key/value data in y42.tempdaten. Rows use the same four-part key as the
 * options table (schluessel, id_benutzer, id_computer, parameter) plus an expiry time,
 * gueltig_bis. Writers set the expiry relative to y42.utc_now(). Readers see only rows that have
 * not yet expired. Expired rows remain in the table until RaeumeAuf deletes them. The short
 * overloads pass 0, 0 and "" for the omitted key parts.
 */
using Npgsql;
using System;

namespace brideTor
{
    public class TempDaten
    {
        public static void SchreibeDaten(String key, String value, int minuten)
        {
            SchreibeDaten(key, 0, 0, "", value, minuten);
        }

        public static void SchreibeDaten(String key, String param, String value, int minuten)
        {
            SchreibeDaten(key, 0, 0, param, value, minuten);
        }

        /// <summary>
        /// Works as an update-then-insert in one transaction. Example: minuten = 30 sets
        /// gueltig_bis to 30 minutes after y42.utc_now(). Every write resets the expiry window.
        /// </summary>
        public static void SchreibeDaten(String key, int id_benutzer, int id_computer, String param, String value, int minuten)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    using (var cmd = new NpgsqlCommand("", conn, tran))
                    {
                        // The update does not look at gueltig_bis, so writing to an expired but
                        // not yet deleted row revives it with a new value and a new expiry.
                        cmd.CommandText = "update y42.tempdaten set wert = @val, gueltig_bis = (y42.utc_now() + @min * interval '1 minute') where id_benutzer = @idb and id_computer = @idc and schluessel = @key and parameter = @param";
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Parameters.AddWithValue("@param", param);
                        cmd.Parameters.AddWithValue("@idb", id_benutzer);
                        cmd.Parameters.AddWithValue("@idc", id_computer);
                        cmd.Parameters.AddWithValue("@val", value);
                        cmd.Parameters.AddWithValue("@min", minuten);
                        int count = cmd.ExecuteNonQuery();
                        // No row was updated, so this key has no row yet. The same parameters are
                        // reused for the insert.
                        if (count == 0)
                        {
                            cmd.CommandText = "insert into y42.tempdaten (schluessel, id_benutzer, id_computer, parameter, wert, gueltig_bis) values (@key, @idb, @idc, @param, @val, (y42.utc_now() + @min * interval '1 minute'))";
                            cmd.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }
            }
        }

        public static String LeseDaten(String key, string def = null)
        {
            return LeseDaten(key, 0, 0, "", def);
        }

        public static String LeseDaten(String key, String param, string def = null)
        {
            return LeseDaten(key, 0, 0, param, def);
        }

        /// <summary>
        /// Returns def when the row is missing, has expired, or holds a NULL wert.
        /// </summary>
        public static String LeseDaten(String key, int id_benutzer, int id_computer, String param, string def = null)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                // gueltig_bis >= now means a row is still readable at the exact instant of its
                // expiry.
                using (var cmd = new NpgsqlCommand("select wert from y42.tempdaten where schluessel = @key and id_benutzer = @idb and id_computer = @idc and parameter = @param and gueltig_bis >= y42.utc_now()", conn))
                {
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@idb", id_benutzer);
                    cmd.Parameters.AddWithValue("@idc", id_computer);
                    cmd.Parameters.AddWithValue("@param", param);
                    Object result = cmd.ExecuteScalar();

                    if (result == null || result.Equals(DBNull.Value))
                    {
                        return def;
                    }
                    else
                    {
                        return result.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every row whose gueltig_bis has passed, for every key and user. LeseDaten
        /// already hides these rows, so this call only reclaims storage.
        /// </summary>
        public static void RaeumeAuf()
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand("delete from y42.tempdaten where gueltig_bis < y42.utc_now()", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
