/*
 * Decides whether installed modules differ from or lag behind the version list on the download
 * server, and launches the external update. The list is fetched as CSV text over HTTP and parsed
 * by BerechneVersionsInfo into a map from executable name to version and download URL. That map is
 * compared either against the running executable's own file version or against the highest version
 * recorded for each executable in y42.module. The last accepted list is kept in the daten field of
 * the AktuelleVersionen option, and a server copy identical to it counts as no update.
 * StarteComputerUpdate hands the file replacement to helper executables started from a temporary
 * copy of the program folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

using Npgsql;

using RestSharp;

namespace brideTor {
    public static class Update {
        /// <summary>
        /// Checks the running executable against the locally stored version list. There is no
        /// download and no database access here.
        /// </summary>
        public static bool ModulBenoetigtUpdate() {
            string daten = Option.LeseOption("zaltetixSystem.Versionsverwaltung.AktuelleVersionen", "daten", "");
            if( daten == ""){
                return false;
            }
            Dictionary<string, ModulVersionInfo> versionsInfo = BerechneVersionsInfo(daten);
            string exeName = Path.GetFileName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
            // An executable that is not in the list never needs an update by this check.
            if(!versionsInfo.ContainsKey(exeName)){
                return false;
            }
            Version fileVersionRaw = new Version(FileVersionInfo.GetVersionInfo(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath).ProductVersion);
            Version fileVersion = new Version(fileVersionRaw.Major, fileVersionRaw.Minor, fileVersionRaw.Build);
            Version verFile = new Version(versionsInfo[exeName].Version);
            // Any difference counts, so a running file newer than the list also reports true.
            if(verFile.CompareTo(fileVersion) != 0){
                return true;                
            }
            return false;
        }

        /// <summary>
        /// Returns true when no list has been stored yet. Otherwise it returns true only if the
        /// server copy differs from the stored one and names a newer version for at least one
        /// executable known to y42.module.
        /// </summary>
        public static bool UpdateAufDownloadServerVorhanden() {
            string aktDaten = Option.LeseOption("zaltetixSystem.Versionsverwaltung.AktuelleVersionen", "daten", "");
            if( aktDaten == "") {
                return true;
            }
            string daten = HoleVersionsDateiVomDownloadServer();
            if( String.IsNullOrEmpty(aktDaten) && String.IsNullOrEmpty(daten) ) {
                MessageBox.Show("Leider gab es einen Fehler beim Versuch, die Versions-Informationen Ihres zaltetix-Systems vom Server zu holen.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Fehler beim Download", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
            }
            // A failed download yields "" and is treated as no update, not as an error.
            if( daten == "") {
                return false;
            }
            if( daten == aktDaten) {
                return false;
            }
            Dictionary<string, ModulVersionInfo> versionsInfo = BerechneVersionsInfo(daten);
            using(NpgsqlConnection PGconn = new NpgsqlConnection(DB.ConnectionString)) {
                PGconn.Open();
                using (NpgsqlCommand PGcmd = new NpgsqlCommand(@"select distinct name_exe from y42.module", PGconn)) {
                    using (var reader = PGcmd.ExecuteReader()) {
                        while (reader.Read()) {
                            // The comparison spans the whole system (gesamteSystem true), so rows
                            // from all computers count toward the highest recorded version.
                            if(ModulBenoetigtUpdate( versionsInfo, reader["name_exe"].ToString(), true)) {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Ensures a "modus" entry exists before reading it. The value "beta" selects the beta list
        /// and anything else the released list. Returns the response body, or "" on any failure,
        /// including an exception.
        /// </summary>
        public static string HoleVersionsDateiVomDownloadServer() {
            Option.SchreibeOptionWennSieNichtExistiert("zaltetixSystem.Versionsverwaltung.AktuelleVersionen", 0, 0, "modus", "released");
            string modus = Option.LeseOption("zaltetixSystem.Versionsverwaltung.AktuelleVersionen", "modus", "released");
            bool istBetaModus = modus == "beta";
            try {
                var client = new RestClient("https://download.vendor.example");
                
                RestRequest request;
                if(istBetaModus) {
                    request = new RestRequest(@"/zaltetix/mod-ver-beta.csv", Method.GET);
                } else {
                    request = new RestRequest(@"/zaltetix/mod-ver.csv", Method.GET);
                }

                var response = client.Get(request);
                if (!String.IsNullOrWhiteSpace(response.ErrorMessage) || !response.IsSuccessful) {
                    return "";
                }
                return response.Content;
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Parses lines of the form exe;version;url, with surrounding quotes stripped from each
        /// field. Lines are split on "\n" and trimmed only for the blank-line test. A malformed
        /// line (fewer than three fields) or a repeated executable name throws inside the inner try
        /// and is skipped, so the first entry for a name wins. Empty input gives an empty map.
        /// </summary>
        public static Dictionary<string, ModulVersionInfo> BerechneVersionsInfo(string versionsDateiInhalt) {
            Dictionary<string, ModulVersionInfo> daten = new Dictionary<string, ModulVersionInfo>();
            try {
                if (!string.IsNullOrWhiteSpace(versionsDateiInhalt)) {
                    foreach (string line in versionsDateiInhalt.Split(new[] { "\n" }, StringSplitOptions.None)) {
                        try {
                            if (!string.IsNullOrWhiteSpace(line.Trim())) {
                                string[] tmp = line.Split(';');
                                string exeName = tmp[0].Replace("\"", "");
                                string version = tmp[1].Replace("\"", "");
                                string downloadUrl = tmp[2].Replace("\"", "");
                                ModulVersionInfo mvi = new ModulVersionInfo{ExeName = exeName, Version = version, DownloadUrl = downloadUrl};
                                daten.Add(exeName, mvi);
                            }
                        } catch {
                        }
                    }
                }
            } catch {
                return new Dictionary<string, ModulVersionInfo>();
            }
            return daten;
        }

        /// <summary>
        /// Returns true when the executable is missing from the list, or when the list version is
        /// strictly greater than the highest version found in y42.module. That search is optionally
        /// limited to the current computer.
        /// </summary>
        public static bool ModulBenoetigtUpdate(Dictionary<string, ModulVersionInfo> versionsInfo, string exeName, bool gesamteSystem) {
            if(!versionsInfo.ContainsKey(exeName)){
                return true;
            }
            using(NpgsqlConnection PGconn = new NpgsqlConnection(DB.ConnectionString)) {
                PGconn.Open();
                string curVersion = "0.0.0.0";
                string sql = "select distinct version from y42.module where name_exe = @exe";
                if(!gesamteSystem) {
                    sql += " AND id_computer = @idc";
                }
                using (NpgsqlCommand PGcmd = new NpgsqlCommand(sql, PGconn)) {
                    PGcmd.Parameters.AddWithValue("@exe", exeName);
                    if(!gesamteSystem) {
                        PGcmd.Parameters.AddWithValue("@idc", AktComputer.Id);
                    }
                    using (var reader = PGcmd.ExecuteReader()) {
                        while (reader.Read()) {
                            string version = reader["version"].ToString();
                            // Versions are compared numerically per component, not as text.
                            // Example: rows 1.2.3 and 1.10.0 give 1.10.0 as highest, and a list
                            // version of 1.10.1 then returns true.
                            Version v = new Version(version);
                            if(v.CompareTo(new Version(curVersion)) > 0) {
                                curVersion = version;
                            }
                        }
                    }
                    Version verDB = new Version(curVersion);
                    Version verFile = new Version(versionsInfo[exeName].Version);
                    if(verFile.CompareTo(verDB) > 0) {
                        return true;                
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the whole program folder into a fixed temp folder and starts the helpers from
        /// there. The install folder itself is only passed as the destination.
        /// </summary>
        public static void StarteComputerUpdate() {
            string tmpPath = Path.Combine(Path.GetTempPath(), "_y42_WartungsModul");
            Tools.RecursiveDeleteDir(tmpPath);
            Directory.CreateDirectory(tmpPath);
            Tools.DirectoryCopy(AppDomain.CurrentDomain.BaseDirectory, tmpPath, true);
            string tmpDirDat = Tools.ErstelleTemporaeresDatenverzeichnis();
            // If no temporary data directory could be created, nothing is launched and the restart
            // option is left untouched.
            if(tmpDirDat == "") {
                return;
            }
            // The restart state "2" is written for the current user and computer before the
            // helpers start. It is reset to "0" only if WartungsModul.exe fails to launch.
            Option.SchreibeOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "2");
            string sourcePath = tmpDirDat;
            // The trailing backslash is removed because "path\" inside quotes would end in \",
            // which Windows command-line parsing reads as an escaped quote.
            if(sourcePath[sourcePath.Length-1] == '\\') {
                sourcePath = sourcePath.Remove(sourcePath.Length-1);
            }
            string destPath = AppDomain.CurrentDomain.BaseDirectory;
            if(destPath[destPath.Length-1] == '\\') {
                destPath = destPath.Remove(destPath.Length-1);
            }
            try {
                Process.Start(Path.Combine(tmpPath, "Restart.exe"), $"y42 \"{sourcePath}\" \"{destPath}\" restart-admin");
            } catch {
            }
            try {
                Process.Start(Path.Combine(tmpPath, "WartungsModul.exe"), $"y42 \"{sourcePath}\" \"{destPath}\" update-system");
            } catch {
                Option.SchreibeOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "0");
            }
        }
    }
}
