/*
 * Runs one of three maintenance actions named by the fourth command-line argument. Each action
 * does its work on a BackgroundWorker while a wait window shows progress, and each completion
 * handler ends the process. update-db applies embedded SQL scripts to PostgreSQL through DbUp.
 * update-computer downloads setup programs for this computer's modules that need an update and
 * runs them silently. update-system first stores fresh version info, then updates this computer,
 * then starts this program again with update-db and writes a restart option for every user and
 * computer pair. Fields carry results from DoWork to the completion handlers.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using System.Windows;
using brideTor;
using DbUp;
using DbUp.Engine;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using WartungsModul.Fenster;
using System.Diagnostics;
using RestSharp;

namespace WartungsModul
{
    public partial class MainWindow
        : Window
    {
        /// <summary>
        /// Set by UpdateComputer and read in the completion handler to choose between the full
        /// system path and the single-computer path.
        /// </summary>
        bool mitSystem;
        /// <summary>
        /// Installation folder from args[3], used to start WartungsModul.exe again for the database
        /// step.
        /// </summary>
        readonly string instOrdner = "";
        private DBUpdateLog dBUpdateLog;
        /// <summary>
        /// Written by DoWork on the worker thread and read in RunWorkerCompleted on the UI thread,
        /// which BackgroundWorker raises only after DoWork has returned.
        /// </summary>
        private DatabaseUpgradeResult dBUpgradeResult;
        ComputerUpdate bitteWartenComputer = new ComputerUpdate();
        readonly DBUpdate bitteWartenDB = new DBUpdate();

        public MainWindow()
        {
            InitializeComponent();
            Zaltetix.HandleSemaphore();
            string[] args = Environment.GetCommandLineArgs();
            // Matches the layout App checks, for example: WartungsModul.exe y42 <data folder>
            // <install folder> update-db.
            string pfad = args[2];
            instOrdner = args[3];
            string aktion = args[4];

            if (!Zaltetix.VerbindeWartungsModul(pfad))
            {
                Environment.Exit(0);
            }

            // An unknown action matches no case, so no work starts and the process does not exit
            // by itself.
            switch (aktion)
            {
                case "update-db":
                    AktionUpdateDB();
                    break;
                case "update-system":
                    AktionUpdateSystem();
                    break;
                case "update-computer":
                    AktionUpdateComputer();
                    break;
            }
        }
        private void AktionUpdateDB()
        {
            bitteWartenDB.Show();
            // RunWorkerAsync returns at once, so the work keeps running after this using block
            // ends and reports back through the handlers attached here.
            using (BackgroundWorker backgroundWorkerUpdateDB = new BackgroundWorker())
            {
                backgroundWorkerUpdateDB.WorkerReportsProgress = true;
                // The log must exist before DoWork runs, because the upgrader is built with it.
                dBUpdateLog = new DBUpdateLog(backgroundWorkerUpdateDB);
                backgroundWorkerUpdateDB.ProgressChanged += BackgroundWorkerUpdateDB_ProgressChanged;
                backgroundWorkerUpdateDB.DoWork += BackgroundWorkerUpdateDB_DoWork;
                backgroundWorkerUpdateDB.RunWorkerCompleted += BackgroundWorkerUpdateDB_RunWorkerCompleted;
                backgroundWorkerUpdateDB.RunWorkerAsync();
            }
        }
        #region DB-Update via Background-Worker
        public void BackgroundWorkerUpdateDB_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets the command timeout to 0, which Npgsql treats as no limit, so long scripts are
            // not cut off. For example, ";Command Timeout=30" becomes ";Command Timeout=0", and a
            // string without that key stays unchanged.
            string connectionString = Regex.Replace(DB.ConnectionStringAdmin, ";Command Timeout=(\\d*)", ";Command Timeout=0");

            // Scripts come from resources embedded in the entry assembly, and each one passes
            // through SQLPreprocessor. Applied scripts are journaled in y42.dbupdates, so DbUp
            // skips them on later runs.
            var upgrader = DeployChanges.To.PostgresqlDatabase(connectionString)
                .WithPreprocessor(new SQLPreprocessor())
                .WithScriptsEmbeddedInAssembly(Assembly.GetEntryAssembly())
                .JournalToPostgresqlTable("y42", "dbupdates")
                .LogScriptOutput()
                .LogTo(dBUpdateLog)
                .Build();
            dBUpgradeResult = upgrader.PerformUpgrade();
        }
        private void BackgroundWorkerUpdateDB_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressChanged runs on the UI thread, so the label can be set here; it shows the
            // latest DbUp message.
            bitteWartenDB.db_log.Content = e.UserState;
        }
        private void BackgroundWorkerUpdateDB_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On success the window simply closes and the process exits with no message.
            if (!dBUpgradeResult.Successful)
            {
                MessageBox.Show("Leider ist beim Versuch, die Datenbank Ihres zaltetix-Systems auf den neuesten Stand zu bringen, folgender Fehler aufgetreten.\n" + dBUpgradeResult.Error + "\n\nAus diesem Grunde wird das Programm beendet.", "Fehler beim DB-Update aufgetreten", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            bitteWartenDB.Close();
            Environment.Exit(0);
        }
        #endregion

        private void AktionUpdateSystem()
        {
            Zaltetix.SystemBeenden(false);
            var VersionsInfoDatei = Update.HoleVersionsDateiVomDownloadServer();
            // An empty result leaves the stored version info as it was, and UpdateComputer then
            // works with whatever was stored before.
            if (VersionsInfoDatei != "")
            {
                Option.SchreibeOption("zaltetixSystem.Versionsverwaltung.AktuelleVersionen", "daten", VersionsInfoDatei);
            }
            UpdateComputer(true);
        }

        private void AktionUpdateComputer()
        {
            UpdateComputer(false);
        }

        private void UpdateComputer(bool mitSystem)
        {
            // Replaces the field with a fresh wait window for this run.
            bitteWartenComputer = new ComputerUpdate();
            bitteWartenComputer.Show();
            this.mitSystem = mitSystem;
            using (BackgroundWorker backgroundWorkerUpdateComputer = new BackgroundWorker())
            {
                backgroundWorkerUpdateComputer.WorkerReportsProgress = true;
                backgroundWorkerUpdateComputer.ProgressChanged += BackgroundWorkerUpdateComputer_ProgressChanged;
                backgroundWorkerUpdateComputer.DoWork += BackgroundWorkerUpdateComputer_DoWork;
                backgroundWorkerUpdateComputer.RunWorkerCompleted += BackgroundWorkerUpdateComputer_RunWorkerCompleted;
                backgroundWorkerUpdateComputer.RunWorkerAsync();
            }
        }
        #region Updates Computer via Background-Worker
        private void BackgroundWorkerUpdateComputer_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // With no stored version info, DoWork ends without updating, and the completion
            // handler still runs and writes restart options.
            var datei = Option.LeseOption("zaltetixSystem.Versionsverwaltung.AktuelleVersionen", "daten", "");
            if (datei == "") return;
            // Exceptions are rethrown, so BackgroundWorker hands them to RunWorkerCompleted as
            // e.Error.
            try
            {
                Dictionary<string, ModulVersionInfo> dict = Update.BerechneVersionsInfo(datei);
                using (var con = new Npgsql.NpgsqlConnection(DB.ConnectionString))
                {
                    con.Open();
                    using (var cmd = new Npgsql.NpgsqlCommand("select distinct pfad_exe, name_exe from y42.module where id_computer = @idc", con))
                    {
                        cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The module must both need an update and have an entry in dict,
                                // because the next steps index dict by name_exe.
                                if (Update.ModulBenoetigtUpdate(dict, dr["name_exe"].ToString(), false))
                                {
                                    if (dict.ContainsKey(dr["name_exe"].ToString()))
                                    {
                                        worker.ReportProgress(0, Path.GetFileNameWithoutExtension(dr["name_exe"].ToString()));
                                        // A GUID file name in the temp folder keeps each download
                                        // from colliding with earlier ones.
                                        var SetupFileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".exe";
                                        var client = new RestClient("https://download.example");
                                        var request = new RestRequest(dict[dr["name_exe"].ToString()].DownloadUrl, Method.GET);
                                        File.WriteAllBytes(SetupFileName, client.DownloadData(request));
                                        // A file smaller than 20000 bytes counts as a failed
                                        // download. The return skips the remaining modules, and
                                        // because nothing is thrown, RunWorkerCompleted sees no
                                        // error.
                                        if (!(File.Exists(SetupFileName)) || (new FileInfo(SetupFileName).Length < 20000))
                                        {
                                            MessageBox.Show("Leider gab es einen Fehler beim Versuch, das Setup-Programm vom Server zu holen.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Fehler beim Download", MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                                        }
                                        try
                                        {
                                            // Quotes are stripped from the install path so it
                                            // cannot end the quoted /DIR argument early.
                                            Process my_process = Process.Start(SetupFileName, "/VERYSILENT /NORESTART /SP- /DIR=\"" + dr["pfad_exe"].ToString().Replace("\"", "") + "\" ");
                                            // Waiting makes installers run one after another and
                                            // frees the setup file so it can be deleted.
                                            my_process.WaitForExit();
                                        }
                                        catch
                                        {
                                            MessageBox.Show("Leider gab es einen Fehler beim Versuch, das Setup-Programm auszuführen.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Fehler beim Download", MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                                        }
                                        // Deleted only after a successful run, because the failure
                                        // paths return before this line.
                                        File.Delete(SetupFileName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { throw; }
        }
        private void BackgroundWorkerUpdateComputer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bitteWartenComputer.Hide();
            if (e.Error != null)
            {
                MessageBox.Show("Leider ist beim Aktualisieren folgender Fehler aufgetreten.\n" + e.Error.Message + "\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Fehler beim Update", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
            }
            if (mitSystem)
            {
                // Starts the database update as a separate process with the argument layout App
                // checks. Trailing backslashes on the install folder are trimmed and then doubled
                // before the closing quote, so "C:\App\" is passed as "C:\App\\" and arrives as
                // C:\App\ instead of escaping the quote.
                Process my_process = Process.Start(Path.Combine(instOrdner, "WartungsModul.exe"), "y42 \"" + Datenverzeichnis.Pfad + "\\\" \"" + instOrdner.TrimEnd('\\') + "\\\\\" " + "update-db");
                // Restart options are written only after the database update process has finished.
                my_process.WaitForExit();
                using (var con = new Npgsql.NpgsqlConnection(DB.ConnectionString))
                {
                    con.Open();
                    using (var cmd = new Npgsql.NpgsqlCommand("select distinct id_computer, id_benutzer from y42.module", con))
                    {
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Writes the restart option for every distinct user and computer
                                // pair in y42.module.
                                Option.SchreibeOption("zaltetixSystem.Restart", Convert.ToInt32(dr["id_benutzer"]), Convert.ToInt32(dr["id_computer"]),"","0");
                            }
                        }
                    }
                }
                MessageBox.Show("Ihr zaltetix-System wurde erfolgreich aktualisiert", "System aktualisieren", MessageBoxButton.OK, MessageBoxImage.Information);
            } else
            {
                // Without the system path, only the current user and computer get the restart
                // option.
                Option.SchreibeOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "0");
            }
            Environment.Exit(0);
        }
        void BackgroundWorkerUpdateComputer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, so the wait window's text can be set directly.
            bitteWartenComputer.modul_name.Text = "Aktualisiere " + e.UserState;
        }
        #endregion
    }
}
