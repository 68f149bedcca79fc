/*
 * Loads one user group from y42.gruppen, either by its sys_key or by its id, together with the ids
 * of its members. Three sys_keys have computed membership. "be" means all users. "ba" means users
 * with a module ping in the last minute. "bn" means users without one. Every other group reads
 * members from y42.benutzer_gruppen_r. All database work catches and logs exceptions, so a failed
 * load leaves properties at their defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Npgsql;
using System.Linq;

namespace brideTor
{
	public class Gruppe
	{
        /// <summary>
        /// Stays null if the sys_key lookup finds no group, or if Init fails before HoleBenutzer
        /// runs. It is an empty list if only HoleBenutzer itself fails.
        /// </summary>
        public List<int> BenutzerIds { get; private set; }

        public int Id { get; private set; }
		public String Name { get; private set; }
		public String Bemerkung { get; private set; }
		public String SysKey { get; private set; }

        #region Konstruktoren

        /// <summary>
        /// Finds the group id for sysKey and delegates to Init. An unknown key leaves Id at 0 and
        /// every other property null.
        /// </summary>
        public Gruppe(String sysKey)
		{
            // hack: System-Gruppe finden mit Hilfe des SysKeys
			try
			{
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
			    {
				    conn.Open();
					using (var cmd = new NpgsqlCommand("select id from y42.gruppen where sys_key = @key", conn))
					{
                        cmd.Parameters.AddWithValue("@key", sysKey);
						var gruppenId = cmd.ExecuteScalar();
                        if (gruppenId != null)
						{
							Init(Convert.ToInt32(gruppenId));
						}
					}
				}
            }
            catch (System.Exception ex)
            {
                SimpleLog.Log(ex);
            }
		}

		public Gruppe(Int32 id)
		{
			Init(id);
		}

        #endregion Konstruktoren

        #region c3's

        /// <summary>
        /// Id is assigned before the query, so it keeps the requested value even when no row
        /// exists. Name, Bemerkung and SysKey must be loaded before HoleBenutzer, because it
        /// branches on SysKey and filters on Id.
        /// </summary>
        private void Init(Int32 id)
		{
			try
			{
				using (var conn = new NpgsqlConnection(DB.ConnectionString))
				{
					conn.Open();

					this.Id = id;
					using (var cmd = new NpgsqlCommand("select name, bemerkung, sys_key from y42.gruppen where id = @idg", conn))
					{
						cmd.Parameters.AddWithValue("@idg", id);
						using (var reader = cmd.ExecuteReader())
						{
							if (reader.Read())
							{
								this.Name = reader["name"].ToString();
								this.Bemerkung = reader["bemerkung"].ToString();
								this.SysKey = reader["sys_key"].ToString();
							}
						}
					}

                    BenutzerIds = HoleBenutzer();
				}
			}
			catch (System.Exception ex)
			{
				SimpleLog.Log(ex);
			}
		}

        /// <summary>
        /// Opens its own connection and returns whatever ids were read before any error. A group
        /// with a null SysKey takes the relation-table branch.
        /// </summary>
        List<Int32> HoleBenutzer()
        {
            var ids = new List<Int32>();
            try
            {
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("", conn))
                    {
                        if (this.SysKey == "be")
                        {
                            cmd.CommandText = "select id from y42.benutzer";
                        }
                        else if (this.SysKey == "ba")
                        {
                            // "Active" means a module row whose ping is at most one minute older
                            // than y42.utc_now(). A user with several active modules appears only
                            // once because of distinct.
                            cmd.CommandText = "select distinct id_benutzer as id from y42.module where ping >= (y42.utc_now() + interval '-1 minute')";
                        }
                        else if (this.SysKey == "bn")
                        {
                            cmd.CommandText = "select id from y42.benutzer where id not in (select distinct id_benutzer from y42.module where ping >= (y42.utc_now() + interval '-1 minute'))";
                        }
                        else
                        {
                            cmd.CommandText = "select b.id as id from y42.benutzer b, y42.benutzer_gruppen_r r where b.id = r.id_benutzer and r.id_gruppe = @idg";
                            cmd.Parameters.AddWithValue("@idg", this.Id);
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ids.Add(Convert.ToInt32(reader["id"].ToString()));
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                SimpleLog.Log(ex);
            }
            return ids;
        }

        #endregion
    }
}
