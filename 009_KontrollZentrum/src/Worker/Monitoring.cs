/*
 * Runs a background check every two minutes that sends notices to group "ad" about system services
 * that are missing or not running, and about connectors that have stopped pinging. A
 * DispatcherTimer starts the BackgroundWorker. The worker first asks the database which running
 * control-centre instance has the smallest module id. Only that instance goes on to DoMonitoring,
 * so several instances do not send the same notices. Each notice is sent only while its TempDaten
 * flag does not read "1", and sending sets that flag.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Settings = KontrollZentrum.Properties.Settings;
using brideTor;
using brideTor.Timer;
using Npgsql;
using System.Diagnostics;
using Process = System.Diagnostics.Process;

namespace KontrollZentrum.Worker
{
    class Monitoring
    {
        /// <summary>
        /// There is one worker per instance; the constructor attaches Worker_DoWork, so
        /// RunWorkerAsync runs it off the UI thread.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        public Monitoring()
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            // The first run comes after one full two-minute interval, not at construction.
            dispatcherTimer.Interval = new TimeSpan(0, 2, 0);
            dispatcherTimer.Start();

            this.Worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // A tick that arrives while the previous run is still busy is skipped rather than
            // queued, since RunWorkerAsync throws on a busy worker.
            if (!this.Worker.IsBusy)
                this.Worker.RunWorkerAsync();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // nur wenn KZ-Instanz mit Ping Zeit am ältesten ist dann weitermachen: Wenn diese crashen sollte, macht stattdessen die nächste weiter
            using (NpgsqlConnection conn = new NpgsqlConnection(brideTor.DB.ConnectionString))
            {

                conn.Open();

                // Only instances whose ping is under a minute old count, so a crashed one drops
                // out and the next smallest id takes over.
                using (NpgsqlCommand query = new NpgsqlCommand("select min(id) from y42.module where name_exe = 'KontrollZentrum.exe' and ping >= (y42.utc_now() + interval '-1 minute')", conn))
                {
                    try
                    {
                        // With no matching row, min returns DBNull, which Convert.ToInt32 cannot
                        // convert. That case and any database error land in the catch and skip
                        // this round.
                        if (Convert.ToInt32(query.ExecuteScalar()) != AktModul.Id) return;
                    }
                    catch { return; }
                }
            }

            DoMonitoring();
        }

        private void DoMonitoring()
        {
            // The service check runs first and does not depend on the result of the connector
            // check.
            MonitoreSystemdienste();

            string zugelassene_benutzer = "";

            // The option holds user ids separated by semicolons: "3;17" becomes "3,17" for the SQL
            // IN list. An empty or blank option leaves the user filter off.
            string c_zugelassene_benutzer = Option.LeseOption("zaltetixSystem.ConnectorUser", "");

            if (!string.IsNullOrWhiteSpace(c_zugelassene_benutzer))
            {
                var ids = c_zugelassene_benutzer.Split(';');

                foreach (string s in ids)
                {
                    if (zugelassene_benutzer != "") zugelassene_benutzer += ",";

                    // Each entry is parsed as an int before it goes into the SQL text. An empty or
                    // non-numeric entry, such as one left by a trailing semicolon, throws
                    // FormatException and ends this run.
                    zugelassene_benutzer += Convert.ToInt32(s).ToString();
                }
            }

            using (NpgsqlConnection conn = new NpgsqlConnection(brideTor.DB.ConnectionString))
            {

                conn.Open();

                // Selects connector executables that have a control-centre pid set, are not
                // excluded from monitoring and whose last ping is at least ten minutes old.
                // distinct yields each name once, even when several rows match.
                string sqlstmt = "select distinct name_exe from y42.module where (ignoriere_beim_monitoring = false) AND (name_exe ilike '%connector%') AND ping <= (y42.utc_now() + interval '-10 minute') AND (pid_kontrollzentrum != '') ";
                if (zugelassene_benutzer != "") sqlstmt += " AND (id_benutzer in (" + zugelassene_benutzer + "))";

                using (NpgsqlCommand query = new NpgsqlCommand(sqlstmt, conn))
                {
                    using (NpgsqlDataReader mreader = query.ExecuteReader())
                    {
                        while (mreader.Read())
                        {
                            string name = Path.GetFileNameWithoutExtension(mreader["name_exe"].ToString());
                            // The display name is looked up from the file name without extension
                            // and is used only in the message text.
                            string langname = Modul.ModulName(name);

                            //nur einmal senden
                            if (TempDaten.LeseDaten("KontrollZentrum.Monitoring." + name, "nicht_installiert", "0") == "0")
                            {
                                Nachricht.SendeNachrichtAnGruppe(null, "zaltetix System", "ad", "Problem mit verbundenen Connectoren aufgetreten", "In Ihrem zaltetix-System wurde mindestens ein Connector gefunden, der aktuell nicht läuft..\n\nDa dies weitreichende Folgen haben kann, empfehlen wir Ihnen, sich schnellstmöglichst darum zu kümmern.\nName: " + langname + "\n\nSollten Sie z.B. den Server gerade eben neu gestartet haben, so ist diese Fehlermeldung 'normal'.", true);
                                // The flag is keyed per connector name, so each stale connector
                                // gets its own notice. This call passes 60 as the last argument,
                                // where the service flags pass 240.
                                TempDaten.SchreibeDaten("KontrollZentrum.Monitoring." + name, "nicht_installiert", "1", 60);
                            }
                        }

                        return;
                    }
                }
            }
        }

        private void MonitoreSystemdienste()
        {
            // There are two exclusive cases: services not installed, or installed with
            // Modul.AnzahlInAktiv("SystemDienste", 10) above zero. Each case has its own TempDaten
            // key, so the two notices are suppressed separately.
            if (!Modul.IstInstalliert("SystemDienste"))
            {
                if (TempDaten.LeseDaten("KontrollZentrum.Monitoring.Systemdienste", "nicht_installiert", "0") == "0")
                {
                    Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem mit dem Systemdiensten aufgetreten", "Aktuell konnten keine Systemdienste innerhalb des zaltetix-Systems gefunden werden.\n\nBitte laden Sie das Setup unter https://download.example/zaltetix/systemdienste/setup herunter und installieren Sie die Systemdienste.\n\nDa das Fehler der Dienste weitreichende Folgen haben kann, empfehlen wir Ihnen, sich schnellstmöglichst darum zu kümmern.", true);
                    TempDaten.SchreibeDaten("KontrollZentrum.Monitoring.Systemdienste", "nicht_installiert", "1", 240);
                }
            }
            else
            {
                if (Modul.AnzahlInAktiv("SystemDienste", 10) > 0)
                {
                    if (TempDaten.LeseDaten("KontrollZentrum.Monitoring.Systemdienste", "nicht_aktiv", "0") == "0")
                    {
                        Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem mit dem Systemdiensten aufgetreten", "Aktuell konnten keine laufenden Systemdienste innerhalb des zaltetix-Systems gefunden werden.\n\nDa dieser Fehler weitreichende Folgen haben kann, empfehlen wir Ihnen, sich schnellstmöglichst darum zu kümmern.\n\nSollten Sie z.B. den Server gerade eben neu gestartet haben, so ist diese Fehlermeldung 'normal'.", true);
                        TempDaten.SchreibeDaten("KontrollZentrum.Monitoring.Systemdienste", "nicht_aktiv", "1", 240);
                    }
                }
            }
        }


    }
}
