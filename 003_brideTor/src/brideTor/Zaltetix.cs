/*
 * Connects a module to its zaltetix system and coordinates it with other running modules.
 * VerbindeMitSystem first restores the database password through HandleSemaphore, then finds the
 * control centre and data directory from per-user registry entries, asking via dialogs when
 * needed. It then initialises the data directory and database, and it must succeed before any
 * method that reads options or queries y42.module. The other members register or remove the
 * executable in y42.module for setup arguments, throttle work according to measured CPU load, and
 * signal a system-wide shutdown through restart options for every user and computer pair.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

using Microsoft.Win32;

using Npgsql;

using brideTor.MsgDialoge;

namespace brideTor {
    public static class Zaltetix {
        /// <summary>
        /// Two strings consumed by HandleSemaphore. After the first call both entries hold derived
        /// values, not these initial ones.
        /// </summary>
        public static List<string> Semaphore { get; set; } = new List<string>(new string[] { "~SEMAPHORE_KEY_1", "SEMAPHORE_KEY_2" });

        /// <summary>
        /// Runs only while the first entry starts with '~'. It XORs the first entry with the
        /// second, cycling the shorter one. It then XORs DB.Passwort with that result and writes
        /// the outcome back to DB.Passwort and the second entry. Cycling means index i uses i %
        /// length; with a 3-character key, index 4 uses character 1.
        /// </summary>
        public static void HandleSemaphore() {
            if(Semaphore[0][0] != '~') {
                return;
            }
            var log = new StringBuilder();
            #pragma warning disable S2589
            for(int i = 0; i < Semaphore[0].Length; i++) {
                log.Append((char)(Semaphore[0][i] ^ Semaphore[1][i % Semaphore[1].Length]));
            }
            Semaphore[0] = log.ToString();
            Semaphore[1] = DB.Passwort;
            var log2 = new StringBuilder();
            for(int i = 0; i < Semaphore[1].Length; i++) {
                log2.Append((char)(Semaphore[1][i] ^ Semaphore[0][i % Semaphore[0].Length]));
            }
            Semaphore[1] = log2.ToString();
            #pragma warning restore S2589
            DB.Passwort = Semaphore[1];
        }

        /// <summary>
        /// Returns false when no control centre exists, the data directory cannot be initialised or
        /// the database cannot be opened. In every other case it returns true, after possibly
        /// showing selection dialogs and writing registry values.
        /// </summary>
        public static bool VerbindeMitSystem(bool istKontrollzentrum = false) {
            HandleSemaphore();
            #pragma warning disable CA1062
            string instVerz = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
            #pragma warning restore CA1062
            char sep = Path.DirectorySeparatorChar;
            // Registry entries for this install location are keyed by the MD5 of the install
            // directory plus a trailing separator, so each installed copy keeps its own choice.
            string instPfadMd5 = Tools.CreateMD5(instVerz+sep);
            string kzKennung;
            if(!istKontrollzentrum) {
                List<Kontrollzentrum> kzList = ErmittleKontrollZentren();
                kzKennung = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\Module\" + instPfadMd5, "zaltetix-Kontrollzentrum", null);
                // A stored control centre that no longer appears in the current list is discarded,
                // so the user is asked again or the single remaining one is taken.
                if(!String.IsNullOrWhiteSpace(kzKennung)) {
                    bool istInListe = false;
                    foreach(Kontrollzentrum kz in kzList) {
                        if(kz.Kennung == kzKennung) {
                            istInListe = true;
                        }
                    }
                    if(!istInListe) {
                        kzKennung = "";
                    }
                }
                if(String.IsNullOrWhiteSpace(kzKennung)) {
                    // With no control centre, the user is informed and the connection fails. With
                    // exactly one, it is chosen silently. With several, the first is preselected
                    // in a dialog and whatever is selected when the dialog closes is stored.
                    if(kzList.Count == 0) {
                        KeinKontrollzentrumGefunden win = new KeinKontrollzentrumGefunden();
                        win.ShowDialog();
                        return false;
                    }
                    else if(kzList.Count == 1) {
                        kzKennung = kzList[0].Kennung;
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\Module\" + instPfadMd5, "zaltetix-Kontrollzentrum", kzKennung);
                        string iPfad = Path.GetFullPath(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\Module\" + instPfadMd5, "InstPfad", iPfad);
                    }
                    else {
                        KontrollzentrumAuswaehlen win = new KontrollzentrumAuswaehlen();
                        win.comboBox_Kontrollzentrum.Items.Clear();
                        foreach(Kontrollzentrum kz in kzList) {
                            win.comboBox_Kontrollzentrum.Items.Add(kz);
                        }
                        win.comboBox_Kontrollzentrum.SelectedIndex = 0;
                        win.comboBox_Kontrollzentrum.DisplayMemberPath = "Name";
                        win.ShowDialog();
                        kzKennung = (win.comboBox_Kontrollzentrum.SelectedItem as Kontrollzentrum).Kennung;
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\Module\" + instPfadMd5, "zaltetix-Kontrollzentrum", kzKennung);
                        string iPfad = Path.GetFullPath(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\Module\" + instPfadMd5, "InstPfad", iPfad);
                    }
                }
            }
            else {
                // A control centre uses its own install-path hash as its identifier, which is the
                // subkey name that ErmittleKontrollZentren lists for other modules.
                kzKennung = instPfadMd5;
                string iPfad = Path.GetFullPath(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\KontrollZentrum\" + kzKennung, "InstPfad", iPfad);
                string datenverzeichnis = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\KontrollZentrum\" + kzKennung, "Datenverzeichnis", null);
                string cfgpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "y42-Datenpfad.cfg");
                // A one-line config file in the common application data folder seeds the data
                // directory only when the registry has none. The file is deleted whenever it
                // exists, even if it was not used.
                if(File.Exists(cfgpath)) {
                    if(String.IsNullOrWhiteSpace(datenverzeichnis)) {
                        string[] inhalt = File.ReadAllLines(cfgpath);
                        if(inhalt.Length == 1) {
                            datenverzeichnis = inhalt[0];
                            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\KontrollZentrum\" + kzKennung, "Datenverzeichnis", datenverzeichnis);
                        }
                    }
                    try {
                        File.Delete(cfgpath);
                    } catch {
                    }
                }
                // If the data directory is missing or fails to initialise, the user picks one. The
                // choice is stored without being checked here, and the check below decides the
                // result.
                if( String.IsNullOrWhiteSpace(datenverzeichnis) || !Datenverzeichnis.InitDatenverzeichnis(datenverzeichnis, false)) {
                    DatenverzeichnisWaehlen win = new DatenverzeichnisWaehlen();
                    win.ShowDialog();
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\KontrollZentrum\" + kzKennung, "Datenverzeichnis", win.datenVerzeichnis.Text.Trim());
                }
            }
            // The data directory is read back from the registry for the chosen control centre,
            // which covers both branches above.
            string kzDatenverzeichnis = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\KontrollZentrum\" + kzKennung, "Datenverzeichnis", null);
            if(!Datenverzeichnis.InitDatenverzeichnis(kzDatenverzeichnis, false)) {
                return false;
            }
            if(!DB.InitDB(kzDatenverzeichnis)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Connects the maintenance module straight to a given data directory, without registry
        /// lookup or dialogs, passing true instead of false to InitDatenverzeichnis.
        /// </summary>
        public static bool VerbindeWartungsModul(string datenverzeichnis) {
            if(!Datenverzeichnis.InitDatenverzeichnis(datenverzeichnis, true)) {
                return false;
            }
            if(!DB.InitDB(datenverzeichnis)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lists control centres from the registry. It keeps only subkeys whose InstPfad file still
        /// exists and whose Datenverzeichnis is not blank, and a missing parent key gives an empty
        /// list.
        /// </summary>
        private static List<Kontrollzentrum> ErmittleKontrollZentren() {
            List<Kontrollzentrum> kzList = new List<Kontrollzentrum>();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Nordwind Software\zaltetix\KontrollZentrum\")) {
                if(key == null) {
                    return kzList;
                }
                foreach(string subKeyName in key.GetSubKeyNames()) {
                    string iPfad = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\KontrollZentrum\" + subKeyName, "InstPfad", null);
                    if(!String.IsNullOrWhiteSpace(iPfad)) {
                        if(File.Exists(iPfad)) {
                            string kzDatenverzeichnis = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\KontrollZentrum\" + subKeyName, "Datenverzeichnis", null);
                            if(!String.IsNullOrWhiteSpace(kzDatenverzeichnis)) {
                                Kontrollzentrum kz = new Kontrollzentrum{
                                    Name = "zaltetix Kontrollzentrum (" + kzDatenverzeichnis + ")",
                                    Kennung = subKeyName
                                };
                                kzList.Add(kz);
                            }
                        }
                    }
                }
            }
            return kzList;
        }

        public static bool TesteSystemAufShutdown() {
            // True only when the shutdown option for the current user and computer is exactly "1".
            // A missing option defaults to "0".
            return Option.LeseOption("zaltetixSystem.Shutdown", AktBenutzer.Id, AktComputer.Id, "", "0") == "1";
        }

        /// <summary>
        /// An empty ConnectorUser option accepts every user. Otherwise it holds semicolon-separated
        /// user ids, wrapped in semicolons so that ids match whole. Example: "17" becomes ";17;",
        /// which contains ";17;" but not ";1;".
        /// </summary>
        public static bool IstConnectorUser(bool mitMeldung = false) {
            string idBenutzer = Option.LeseOption("zaltetixSystem.ConnectorUser", "");
            bool istConnectorUser;
            if(String.IsNullOrWhiteSpace(idBenutzer)) {
                istConnectorUser = true;
            } else {
                idBenutzer = ";" + idBenutzer + ";";
                istConnectorUser = idBenutzer.Contains(";" + AktBenutzer.Id + ";");
            }
            if(!istConnectorUser & mitMeldung) {
                System.Windows.MessageBox.Show("Bei dem aktuellen Benutzer handelt es sich NICHT um den vom System konfigurierten Connector-Benutzer\n\nAus diesem Grund wird der Connector beendet.", "Falscher Benutzer", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            return istConnectorUser;
        }

        /// <summary>
        /// Returns true whenever the first argument is Y42INIT or Y42UNINST, even if the database
        /// work fails, because any exception is swallowed. Other arguments return false and nothing
        /// is touched.
        /// </summary>
        public static bool HandleSetup() {
            string[] args = Environment.GetCommandLineArgs();
            if(args.Length < 2) {
                return false;
            }
            string arg1 = args[1];
            if(arg1 != "Y42INIT" && arg1 != "Y42UNINST") {
                return false;
            }
            #pragma warning disable CA1062
            string pfad = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
            string exe = Path.GetFileName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
            #pragma warning restore CA1062
            try {
                using(NpgsqlConnection PGconn = new NpgsqlConnection(DB.ConnectionString)) {
                    PGconn.Open();
                    using (NpgsqlCommand PGcmd = new NpgsqlCommand(@"select 1 as test from y42.module where id_computer = @idc AND id_benutzer = @idb AND name_exe = @exe AND pfad_exe = @pfad", PGconn)) {
                        PGcmd.Parameters.AddWithValue("@idc", AktComputer.Id);
                        PGcmd.Parameters.AddWithValue("@idb", AktBenutzer.Id);
                        PGcmd.Parameters.AddWithValue("@exe", exe);
                        PGcmd.Parameters.AddWithValue("@pfad", pfad);
                        // ExecuteScalar gives null when no row matches, and Convert.ToInt32(null)
                        // is 0, so vorhanden is 1 only for an existing row.
                        int vorhanden = Convert.ToInt32(PGcmd.ExecuteScalar());
                        if(arg1 == "Y42INIT" && vorhanden != 1) {
                            // The new row's ping is backdated by one month from y42.utc_now(), and
                            // its version is the executable's product version.
                            using (NpgsqlCommand PGcmd2 = new NpgsqlCommand(@"insert into y42.module (id_computer, id_benutzer, name_exe, pfad_exe, ping, version) VALUES(@idc, @idb, @exe, @pfad, (y42.utc_now() + interval '-1 month'), @ver)", PGconn)) {
                                PGcmd2.Parameters.AddWithValue("@idc", AktComputer.Id);
                                PGcmd2.Parameters.AddWithValue("@idb", AktBenutzer.Id);
                                PGcmd2.Parameters.AddWithValue("@exe", exe);
                                PGcmd2.Parameters.AddWithValue("@pfad", pfad);
                                PGcmd2.Parameters.AddWithValue("@ver", FileVersionInfo.GetVersionInfo(Path.Combine(pfad, exe)).ProductVersion);
                                PGcmd2.ExecuteNonQuery();
                            }
                        }
                        // Removal requires a row for the current user to exist, but then deletes
                        // rows for this computer, executable and path across all users.
                        if(arg1 == "Y42UNINST" && vorhanden == 1) {
                            using (NpgsqlCommand PGcmd2 = new NpgsqlCommand(@"delete from y42.module where id_computer = @idc AND name_exe = @exe AND pfad_exe = @pfad", PGconn)) {
                                PGcmd2.Parameters.AddWithValue("@idc", AktComputer.Id);
                                PGcmd2.Parameters.AddWithValue("@exe", exe);
                                PGcmd2.Parameters.AddWithValue("@pfad", pfad);
                                PGcmd2.ExecuteNonQuery();
                            }
                        }
                    }
                }
            } catch {
            }
            return true;
        }

        /// <summary>
        /// Shared across calls: the counter, when load was last measured, and the cached pause
        /// length reused between measurements.
        /// </summary>
        private static PerformanceCounter cpuMessung_messung = null;
        private static DateTime cpuMessung_zeitpunkt = DateTime.MinValue;
        private static int cpuMessung_sleep = 0;
        /// <summary>
        /// Pauses the caller in proportion to system load, multiplied by faktor and capped at 500
        /// ms. Load is measured at most every 500 ms, and calls in between reuse the last pause.
        /// </summary>
        public static void BeachteCPULeistung(int faktor = 1) {
            SimpleLog.Info("BeachteCPULeistung start", true);
            // If the counter cannot be created, the call just sleeps 100 ms. The field stays null,
            // so the next call tries again.
            if(cpuMessung_messung == null) {
                try {
                    cpuMessung_messung = new PerformanceCounter("Process", "% Processor Time", "Idle");
                } catch {
                    Thread.Sleep(100);
                    SimpleLog.Info("BeachteCPULeistung return", true);
                    return;
                }
            }
            if(cpuMessung_zeitpunkt < DateTime.UtcNow.AddMilliseconds(-500)) {
                int cpuFaktor = 50;
                try {
                    cpuFaktor = Convert.ToInt32(Option.LeseOption("zaltetixSystem.CPUFaktor", 0, AktComputer.Id, "", "-1"));
                } catch {
                }
                // A missing option arrives as "-1" and is replaced by 50 and saved. An unparsable
                // value also becomes 50 but is not saved.
                if( cpuFaktor < 0 ) {
                    cpuFaktor = 50;
                    Option.SchreibeOption("zaltetixSystem.CPUFaktor", 0, AktComputer.Id, "", cpuFaktor.ToString());
                }
                // Turns the 0–100 setting into a multiplier (2 - f/50)^6: 50 gives 1, 25 gives
                // about 11.4, 100 gives 0 and 0 gives 64.
                double cpuFaktorD = 2.0 - (double)cpuFaktor/50.0;
                cpuFaktorD = Math.Pow(cpuFaktorD, 6);
                cpuMessung_zeitpunkt = DateTime.UtcNow;
                int cpuLeistung = (int)cpuMessung_messung.NextValue();
                int retry = 1;
                // A reading of 0 is retried up to four more times, 250 ms apart, before it is
                // accepted.
                while(cpuLeistung == 0 && retry < 5) {
                    retry++;
                    Thread.Sleep(250);
                    cpuLeistung = (int)cpuMessung_messung.NextValue();
                }
                // The Idle process's processor time is summed over all cores, so it is divided by
                // the core count and subtracted from 100 to get the load. Example: 4 cores and 80
                // give 20 idle, so load 80 falls in the "> 70" step, which is 135 ms at factor 1.
                cpuLeistung = 100 - cpuLeistung / Environment.ProcessorCount;
                if(cpuLeistung > 90) {
                    cpuMessung_sleep = Convert.ToInt32(360 * cpuFaktorD);
                }
                else if(cpuLeistung > 80) {
                    cpuMessung_sleep = Convert.ToInt32(210 * cpuFaktorD);
                }
                else if(cpuLeistung > 70) {
                    cpuMessung_sleep = Convert.ToInt32(135 * cpuFaktorD);
                }
                else if(cpuLeistung > 60) {
                    cpuMessung_sleep = Convert.ToInt32(80 * cpuFaktorD);
                }
                else if(cpuLeistung > 50) {
                    cpuMessung_sleep = Convert.ToInt32(10 * cpuFaktorD);
                }
                else if(cpuLeistung > 40) {
                    cpuMessung_sleep = Convert.ToInt32(6 * cpuFaktorD);
                }
                else if(cpuLeistung > 30) {
                    cpuMessung_sleep = Convert.ToInt32(3 * cpuFaktorD);
                }
                else {
                    cpuMessung_sleep = Convert.ToInt32(2 * cpuFaktorD);
                }
            }
            int s = cpuMessung_sleep * faktor;
            if(s > 500) {
                s = 500;
            }
            Thread.Sleep(s);
            SimpleLog.Info("BeachteCPULeistung return", true);
        }

        /// <summary>
        /// Writes restart state "1" for every user and computer pair in y42.module, and "2" for the
        /// current pair. It then shows the shutdown dialog, whose exceptions are ignored.
        /// </summary>
        public static void SystemBeenden(bool ignoreOwn = false) {
            using(NpgsqlConnection PGconn = new NpgsqlConnection(DB.ConnectionString)) {
                PGconn.Open();
                using (NpgsqlCommand PGcmd = new NpgsqlCommand(@"select distinct id_computer, id_benutzer from y42.module", PGconn)) {
                    using (var reader = PGcmd.ExecuteReader()) {
                        while (reader.Read()) {
                            string s = "1";
                            if(Convert.ToInt32(reader["id_benutzer"]) == AktBenutzer.Id && Convert.ToInt32(reader["id_computer"]) == AktComputer.Id) {
                                s = "2";
                            }
                            Option.SchreibeOption("zaltetixSystem.Restart", Convert.ToInt32(reader["id_benutzer"]), Convert.ToInt32(reader["id_computer"]), "", s);
                        }
                    }
                }
            }
            MsgDialoge.SystemBeenden dialog = new MsgDialoge.SystemBeenden(ignoreOwn);
            try {
                dialog.ShowDialog();
            } catch {
            }
        }
    }
}
