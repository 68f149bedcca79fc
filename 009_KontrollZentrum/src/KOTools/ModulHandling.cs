using System;
using System.IO;
using System.Windows;
using brideTor;
using Npgsql;
using Application = System.Windows.Forms.Application;

namespace KontrollZentrum.KOTools
{
    public static class ModulHandling
    {
        /// <summary>
        /// Guards against starting the ping twice when InitialisiereModul is called repeatedly.
        /// </summary>
        private static bool TimerLaeuft { get; set; } = false;

        public static void InitialisiereModul()
        {
            if (!TimerLaeuft)
            {
                brideTor.Timer.Ping.StartePing(KontrollZentrum.KOSettings.KOStettings.ModulName, KontrollZentrum.KOSettings.KOStettings.MenueEintrag);
                TimerLaeuft = true;
            }

        }

        public static void BeendeModul()
        {
            if (TimerLaeuft)
            {
                brideTor.Timer.Ping.StoppePing();
                TimerLaeuft = false;
            }

            // Ends the process in every case, whether or not the ping was running.
            Environment.Exit(0);  // dieses Programm beenden
        }

        /// <summary>
        /// Takes back at start what this control centre set when it last ended and nothing else
        /// resets: its zaltetixSystem.Shutdown (OnClosing), its zaltetixSystem.Restart (update,
        /// maintenance mode, restart) and its lock files. Datenverzeichnis.InitDatenverzeichnis has
        /// already let through only the user who wrote an existing lock. Its own y42.lock means the
        /// end of maintenance mode: as after a system update, every user's zaltetixSystem.Restart goes
        /// back to 0, so that their Restart.exe starts their control centre again.
        /// </summary>
        public static void SetzeSystemZurueck()
        {
            Option.SchreibeOption("zaltetixSystem.Shutdown", AktBenutzer.Id, AktComputer.Id, "", "0");
            Option.SchreibeOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "0");
            if (File.Exists(Path.Combine(Datenverzeichnis.Pfad, "y42.lock")))
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = new NpgsqlCommand("update y42.optionen set wert = @wert where schluessel = @key", conn))
                    {
                        cmd.Parameters.AddWithValue("@wert", "0");
                        cmd.Parameters.AddWithValue("@key", "zaltetixSystem.Restart");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            File.Delete(Path.Combine(Datenverzeichnis.Pfad, "y42.lock"));
            File.Delete(Path.Combine(Datenverzeichnis.Pfad, "y42-wartung.lock"));
        }

        /// <summary>
        /// Marks a connector row as started and watched by the control centre with this process id.
        /// </summary>
        public static void SetzePidKontrollzentrum(int idModul, string pid)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand("update y42.module set pid_kontrollzentrum = @pid where id = @idm", conn))
                {
                    cmd.Parameters.AddWithValue("@pid", pid);
                    cmd.Parameters.AddWithValue("@idm", idModul);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
