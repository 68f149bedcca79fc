/*
 * Stores a message and its recipients in the y42 message tables in one transaction. The public
 * methods work out the recipients, either one user or all members of a group found by system key
 * or id. They pass these to Sende, which skips empty recipient lists and logs database errors
 * instead of throwing them. Group messages also record the group id; direct messages record null
 * there.
 */
using System;
using System.Collections.Generic;
using Npgsql;

namespace brideTor
{
    /// <summary>
    /// Nachrichten an Benutzer und Gruppen; das Kontrollzentrum zeigt sie an (y42.nachrichten, y42.nachrichten_empfaenger_r).
    /// </summary>
    public static class Nachricht
    {
        public static void SendeNachrichtAnBenutzer(int? idAbsender, string nameAbsender, int idEmpfaenger, string betreff, string text)
        {
            // One recipient and no group, and wichtig is always false for direct messages.
            Sende(idAbsender, nameAbsender, null, new List<int> { idEmpfaenger }, betreff, text, false);
        }

        public static void SendeNachrichtAnGruppe(int? idAbsender, string nameAbsender, string gruppeSysKey, string betreff, string text, bool wichtig = false)
        {
            // Gruppe resolves the group by its system key; if it has no members, Sende writes
            // nothing.
            Gruppe gruppe = new Gruppe(gruppeSysKey);
            Sende(idAbsender, nameAbsender, gruppe.Id, gruppe.BenutzerIds, betreff, text, wichtig);
        }

        /// <param name="wichtig">true bei automatischen Problemmeldungen</param>
        public static void SendeNachrichtAnGruppe(int? idAbsender, string nameAbsender, int gruppeId, string betreff, string text, bool wichtig = false)
        {
            Gruppe gruppe = new Gruppe(gruppeId);
            Sende(idAbsender, nameAbsender, gruppe.Id, gruppe.BenutzerIds, betreff, text, wichtig);
        }

        private static void Sende(int? idAbsender, string nameAbsender, int? idGruppe, List<int> empfaenger, string betreff, string text, bool wichtig)
        {
            // Returning before any insert means a group without members leaves no message row
            // behind.
            if (empfaenger == null || empfaenger.Count == 0)
            {
                return;
            }
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    // The message row and all recipient rows belong to one transaction. If any
                    // insert fails, Commit is never reached and nothing is kept.
                    using (var tran = conn.BeginTransaction())
                    {
                        int idNachricht;
                        using (var cmd = new NpgsqlCommand("insert into y42.nachrichten (id_absender, absender, id_gruppe, betreff, nachricht, wichtig) values (@ida, @absender, @idg, @betreff, @text, @wichtig) returning id", conn, tran))
                        {
                            // Null ids are passed as DBNull so the columns get SQL NULL; null
                            // texts are stored as empty strings.
                            cmd.Parameters.AddWithValue("@ida", (object)idAbsender ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@absender", nameAbsender ?? "");
                            cmd.Parameters.AddWithValue("@idg", (object)idGruppe ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@betreff", betreff ?? "");
                            cmd.Parameters.AddWithValue("@text", text ?? "");
                            // wichtig is stored as the integer 1 or 0, not as a boolean.
                            cmd.Parameters.AddWithValue("@wichtig", wichtig ? 1 : 0);
                            idNachricht = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                        // The HashSet drops duplicate ids, so the list [5, 7, 5] inserts rows only
                        // for 5 and 7, and no user gets the message twice.
                        foreach (int idEmpfaenger in new HashSet<int>(empfaenger))
                        {
                            using (var cmd = new NpgsqlCommand("insert into y42.nachrichten_empfaenger_r (id_nachricht, id_empfaenger) values (@idn, @ide)", conn, tran))
                            {
                                cmd.Parameters.AddWithValue("@idn", idNachricht);
                                cmd.Parameters.AddWithValue("@ide", idEmpfaenger);
                                cmd.ExecuteNonQuery();
                            }
                        }
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; callers get no sign that the message was not stored.
                SimpleLog.Log(ex);
            }
        }
    }
}
