/*
 * Stores key/value settings in y42.optionen. Each row is addressed by schluessel, id_benutzer,
 * id_computer and parameter. The short overloads pass 0, 0 and "" for the parts they omit, so they
 * address a single global slot per key and parameter. Values are always strings. Unlike most other
 * database helpers here, these methods let database exceptions propagate to the caller.
 */
using Npgsql;
using System;

namespace brideTor
{
    public class Option
    {
        public static void SchreibeOption(String key, String value)
        {
            SchreibeOption(key, 0, 0, "", value);
        }

        public static void SchreibeOption(String key, String param, String value)
        {
            SchreibeOption(key, 0, 0, param, value);
        }

        /// <summary>
        /// Updates the matching row in place and inserts a new one only when the update touched no
        /// rows. Both steps run in one transaction, which is committed at the end.
        /// </summary>
        public static void SchreibeOption(String key, Int32 id_benutzer, Int32 id_computer, String param, String value)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    using (var cmd = new NpgsqlCommand("", conn, tran))
                    {
                        cmd.CommandText = "update y42.optionen set wert = @val where id_benutzer = @idb and id_computer = @idc and schluessel = @key and parameter = @param";
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Parameters.AddWithValue("@param", param);
                        cmd.Parameters.AddWithValue("@idb", id_benutzer);
                        cmd.Parameters.AddWithValue("@idc", id_computer);
                        cmd.Parameters.AddWithValue("@val", value);
                        // ExecuteNonQuery returns the number of affected rows, so 0 means no row
                        // with this full key exists yet.
                        int count = cmd.ExecuteNonQuery();
                        if (count == 0)
                        {
                            // The parameters added above are reused unchanged for the insert.
                            cmd.CommandText = "insert into y42.optionen (schluessel, id_benutzer, id_computer, parameter, wert) values (@key, @idb, @idc, @param, @val)";
                            cmd.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts only if LeseOption finds nothing. A stored null wert also reads as missing here
        /// and leads to an insert attempt. An insert that fails with NpgsqlException is ignored on
        /// purpose.
        /// </summary>
        public static void SchreibeOptionWennSieNichtExistiert(String key, Int32 id_benutzer, Int32 id_computer, String param, String value)
        {
            if (LeseOption(key, id_benutzer, id_computer, param) == null)
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("", conn))
                    {
                        try
                        {
                            cmd.CommandText = "insert into y42.optionen (schluessel, id_benutzer, id_computer, parameter, wert) values (@key, @idb, @idc, @param, @val)";
                            cmd.Parameters.AddWithValue("@key", key);
                            cmd.Parameters.AddWithValue("@idb", id_benutzer);
                            cmd.Parameters.AddWithValue("@idc", id_computer);
                            cmd.Parameters.AddWithValue("@param", param);
                            cmd.Parameters.AddWithValue("@val", value);
                            cmd.ExecuteNonQuery();
                        }
                        catch (NpgsqlException)
                        {
                            // empty because another client/programm insert the row first,
                            // that's totally cool and we can ignore it
                        }
                    }
                }
            }
        }

        public static String LeseOption(String key, string def = null)
        {
            return LeseOption(key, 0, 0, "", def);
        }

        public static String LeseOption(String key, String param, string def = null)
        {
            return LeseOption(key, 0, 0, param, def);
        }

        /// <summary>
        /// Returns def when no row matches or when wert is NULL. Otherwise it returns the stored
        /// value as a string, so an empty stored string is returned as "" and not as def.
        /// </summary>
        public static String LeseOption(String key, Int32 id_benutzer, Int32 id_computer, String param, string def = null)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand("select wert from y42.optionen where schluessel = @key and id_benutzer = @idb and id_computer = @idc and parameter = @param", conn))
                {
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@idb", id_benutzer);
                    cmd.Parameters.AddWithValue("@idc", id_computer);
                    cmd.Parameters.AddWithValue("@param", param);
                    Object result = cmd.ExecuteScalar();

                    // ExecuteScalar gives null for no row and DBNull.Value for a NULL column, so
                    // both cases need checking.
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

        public static void LoescheOption(String key)
        {
            LoescheOption(key, 0, 0, "");
        }

        public static void LoescheOption(String key, String param)
        {
            LoescheOption(key, 0, 0, param);
        }

        /// <summary>
        /// Deletes only the row with exactly this key, user, computer and parameter. Deleting a row
        /// that does not exist is a silent no-op.
        /// </summary>
        public static void LoescheOption(String key, Int32 id_benutzer, Int32 id_computer, String param)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand("delete from y42.optionen where schluessel = @key and id_benutzer = @idb and id_computer = @idc and parameter = @param", conn))
                {
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@idb", id_benutzer);
                    cmd.Parameters.AddWithValue("@idc", id_computer);
                    cmd.Parameters.AddWithValue("@param", param);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
