/*
 * Resolves the signed-in Windows account to a row in y42.benutzer once per process and exposes it
 * through static properties. The static constructor runs on first access. It first gets the Id,
 * creating the user row if it is missing. It then checks admin membership and reads first and last
 * name. Admin status is later re-queried on a timer. Every database step catches and logs its own
 * errors, so a failure leaves defaults in place (Id 0, IstAdmin false) instead of throwing out of
 * the type initializer.
 */
using Npgsql;
using System;
using System.Windows.Threading;

namespace brideTor
{
    public class AktBenutzer
    {
        /// <summary>
        /// Stays null if an exception occurs before the assignment below is reached.
        /// </summary>
        public static String Name { get; private set; }
        public static String Vorname { get; private set; } = "";
        public static String Nachname { get; private set; } = "";
        public static String BenutzerName { get; } = Environment.UserDomainName + "\\" + Environment.UserName;
        public static Int32 Id { get; private set; }
        public static Boolean IstAdmin { get; private set; }

        static AktBenutzer()
        {
            try
            {
                // Order matters here, because ErmittleIstAdmin and the name query below both
                // filter on Id. Id must therefore be set first.
                Id = ErmittleBenutzerId();
                IstAdmin = ErmittleIstAdmin();

                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("select vorname, nachname from y42.benutzer where id = @idb", conn))
                    {
                        cmd.Parameters.AddWithValue("@idb", Id);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // If no row matches (for example Id is 0 after a failed lookup),
                            // Vorname and Nachname keep their "" defaults.
                            if (reader.Read())
                            {
                                Vorname = reader["vorname"].ToString();
                                Nachname = reader["nachname"].ToString();
                            }
                        }
                    }
                }
                Name = BenutzerName;
                // The Windows login is replaced by the display name as soon as either part is
                // non-empty.
                if (Vorname != "" || Nachname != "")
                {
                    Name = Vorname + " " + Nachname;
                }
                // Trim removes the separator space when one part is empty, so "A" plus "" gives
                // "A" and not "A ".
                Name = Name.Trim();
            }
            catch (System.Exception ex)
            {
                SimpleLog.Log(ex);
            }

            // The timer is started even if the block above failed. A DispatcherTimer ticks on the
            // dispatcher of the thread that ran this constructor, so ticks arrive only while that
            // thread pumps a dispatcher loop.
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(UpdateAdminStatus);
            timer.Interval = new TimeSpan(0,10,0); // jede 10 min aktualisieren
            timer.Start();
        }

        /// <summary>
        /// Returns the existing id for BenutzerName. If there is none, it inserts the user, sends a
        /// welcome message and returns the new id. Any exception is logged and yields 0.
        /// </summary>
        private static Int32 ErmittleBenutzerId()
        {
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("select id from y42.benutzer where benutzername = @user", conn))
                    {
                        cmd.Parameters.AddWithValue("@user", BenutzerName);
                        Object gefundeneId = cmd.ExecuteScalar();
                        // ExecuteScalar returns null when no row matches, which means the account
                        // has never logged in before.
                        if (gefundeneId == null)
                        {
                            // benutzer neu anlegen
                            using (var cmd1 = new NpgsqlCommand("insert into y42.benutzer (benutzername) VALUES(@user) returning id ", conn))
                            {
                                cmd1.Parameters.AddWithValue("@user", BenutzerName);
                                Int32 neueBenutzerId = Convert.ToInt32(cmd1.ExecuteScalar());

                                Nachricht.SendeNachrichtAnBenutzer(default(Int32?), "zaltetix-System", neueBenutzerId, "Herzlich willkommen", "Dies ist das erste mal, dass Sie sich an diesem zaltetix-System angemeldet haben. Aus diesem Grund wurden Sie vollautomatisch vom System angelegt.");
                                // The count runs after the insert, so a result of 1 means the new
                                // row is the only user in the table.
                                using (var cmd2 = new NpgsqlCommand("select count(*) from y42.benutzer", conn))
                                {
                                    Int32 anzahlBenutzer = Convert.ToInt32(cmd2.ExecuteScalar());
                                    if (anzahlBenutzer == 1)
                                    {
                                        // wenn der benutzer der erste benutzer ist, muss er automatisch ein Administrator werden
                                        using (var cmd3 = new NpgsqlCommand("insert into y42.benutzer_gruppen_r (id_benutzer, id_gruppe) select @id, id from y42.gruppen where sys_key = 'ad'", conn))
                                        {
                                            cmd3.Parameters.AddWithValue("@id", neueBenutzerId);
                                            cmd3.ExecuteNonQuery();
                                        }
                                        Nachricht.SendeNachrichtAnBenutzer(default(Int32?), "zaltetix-System", neueBenutzerId, "Sie wurden zum Administrator ernannt", "Da Sie der ERSTE Benutzer sind, der sich an diesem zaltetix-System angemeldet hat, wurden Sie automatisch zum Administrator dieses Systems ernannt.\n\nSie können ab sofort das zaltetix-System administieren und auch andere Administratoren ernennen");
                                    }
                                }
                                return neueBenutzerId;
                            }
                        }
                        return Convert.ToInt32(gefundeneId);
                    }
                }
            }
            catch (System.Exception ex)
            {
                SimpleLog.Log(ex);
                return 0;
            }
        }

        /// <summary>
        /// Counts relation rows linking Id to the group whose sys_key is 'ad'. Any positive count
        /// means admin. Errors are logged and yield false.
        /// </summary>
        private static Boolean ErmittleIstAdmin()
        {
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("select count(*) from y42.benutzer_gruppen_r where id_benutzer = @id and id_gruppe = (select id from y42.gruppen where sys_key = 'ad')", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", Id);
                        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (System.Exception ex)
            {
                SimpleLog.Log(ex);
                return false;
            }
        }

        /// <summary>
        /// Timer handler that only refreshes IstAdmin. Id and the names are never reloaded after
        /// the static constructor has run.
        /// </summary>
        private static void UpdateAdminStatus(object sender, EventArgs e)
        {
            // einfach nur den Admin Status aktualisieren
            IstAdmin = ErmittleIstAdmin();
        }
    }
}
