/*
 * Finds the current machine's row id in y42.computer by machine name, creates the row if none
 * exists, and keeps the id for the rest of the process.
 */
using System;
using Npgsql;

namespace brideTor
{
    /// <summary>
    /// Der aktuelle Computer; wird beim ersten Zugriff in y42.computer gesucht oder angelegt.
    /// </summary>
    public static class AktComputer
    {
        private static int id;

        public static int Id
        {
            get
            {
                // Zero means the id has not been looked up yet, so only the first read queries the
                // database.
                if (id == 0)
                {
                    using (var conn = new NpgsqlConnection(DB.ConnectionString))
                    {
                        conn.Open();
                        using (var cmd = new NpgsqlCommand("select id from y42.computer where name = @name", conn))
                        {
                            cmd.Parameters.AddWithValue("@name", Environment.MachineName);
                            object gefundeneId = cmd.ExecuteScalar();
                            // ExecuteScalar returns null when no row has this name, so the same
                            // command is reused to insert the machine and return its generated id.
                            if (gefundeneId == null)
                            {
                                cmd.CommandText = "insert into y42.computer (name) values (@name) returning id";
                                gefundeneId = cmd.ExecuteScalar();
                            }
                            id = Convert.ToInt32(gefundeneId);
                        }
                    }
                }
                return id;
            }
        }
    }
}
