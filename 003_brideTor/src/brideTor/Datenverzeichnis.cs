/*
 * Validates and adopts the shared data directory. It normalizes the given path, waits up to about
 * 30 seconds for the directory to appear, and requires a y42-DB.cfg file inside it. It also proves
 * write and delete rights with a throwaway file, then honours lock files. Each failed check shows
 * a message box and returns false. A lock held by another account ends the process. Pfad is
 * assigned only after every check passes, so it stays "" until a call succeeds.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using brideTor.MsgDialoge;

namespace brideTor
{
    public static class Datenverzeichnis
    {
        /// <summary>
        /// Always ends with a backslash once it has been set.
        /// </summary>
        public static String Pfad { get; private set; } = "";

        public static Boolean InitDatenverzeichnis(String datenPfad, Boolean istWartungsmodul)
        {
            bool unc = false;
            // The UNC prefix has to be detected before the replace below, because the replace
            // collapses it.
            if (datenPfad.Length > 1 && datenPfad[0] == '\\' && datenPfad[1] == '\\')
            {
                unc = true;
            }
            // Example: \\srv\\daten becomes \srv\daten here. The UNC branch then restores
            // \\srv\daten, and the trailing-separator step makes it \\srv\daten\.
            datenPfad = datenPfad.Replace("\\\\", "\\");
            if (unc)
            {
                datenPfad = "\\" + datenPfad;
            }

            if (datenPfad[datenPfad.Length - 1] != '\\')
            {
                datenPfad += "\\";
            }

            if (!Directory.Exists(datenPfad))
            {
                Boolean retryOK = false;
                // Blocks the calling thread with up to 30 one-second polls, which allows a network
                // share time to become reachable.
                for (int i = 0; i < 30; i++)
                {
                    Thread.Sleep(1000);
                    if (Directory.Exists(datenPfad))
                    {
                        retryOK = true;
                        break;
                    }
                }
                if (!retryOK)
                {

                    MessageBox.Show("Leider konnte das Datenverzeichnis " + datenPfad + " nicht gefunden werden.", "Fehler beim Initialisieren des Datenverzeichnisses", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }

            if (!File.Exists(System.IO.Path.Combine(datenPfad, "y42-DB.cfg")))
            {
                MessageBox.Show("Leider handelt es sich bei " + datenPfad + " um kein gültiges zaltetix-Datenverzeichnis.\nDie Datei y42-DB.cfg konnte nicht gefunden werden.", "Fehler beim Initialisieren des Datenverzeichnisses", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            try
            {
                // Check if we can find/write/delete file in datapath
                String testDatei = System.IO.Path.Combine(datenPfad, Guid.NewGuid().ToString() + ".~tst");
                File.WriteAllText(testDatei, "~~~");
                File.Delete(testDatei);
            }
            catch
            {
                MessageBox.Show("Beim Versuch, Daten im zaltetix Datenverzeichnis  zu erstellen trat ein Fehler auf.\nBitte überprüfen Sie Ihre Benutzerrechte (Schreibrechte + Löschrechte).", "Fehler beim Initialisieren des Datenverzeichnisses", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            // check für lock
            string normalLock = Path.Combine(datenPfad, "y42.lock");
            string wartungLock = Path.Combine(datenPfad, "y42-wartung.lock");

            string lockDatei = "";
            // y42.lock applies to every module. y42-wartung.lock is checked only when no normal
            // lock exists and the caller is not the maintenance module.
            if (File.Exists(normalLock))
            {
                lockDatei = normalLock;
            }
            if (String.IsNullOrEmpty(lockDatei) && !istWartungsmodul)
            {
                if (File.Exists(wartungLock))
                {
                    lockDatei = wartungLock;
                }
            }
            if (!String.IsNullOrEmpty(lockDatei))
            {
                string lockInhaber = File.ReadAllText(lockDatei);

                if (lockInhaber.ToLower() != (Environment.UserDomainName + "\\" + Environment.UserName).ToLower())
                {
                    var args = Environment.GetCommandLineArgs();
                    if (args.Length > 1)
                    {
                        String startArgument = args[1];
                        // For these start arguments the process exits silently, without showing
                        // the locked dialog.
                        if (startArgument == "Y42INIT" || startArgument == "Y42UNINST")
                        {
                            Environment.Exit(0);
                        }
                    }

                    var gesperrtDialog = new SystemGesperrt();
                    gesperrtDialog.textblock_admin.Text = "";
                    if (!String.IsNullOrWhiteSpace(lockInhaber))
                    {
                        gesperrtDialog.textblock_admin.Text = "Name des Admin: " + lockInhaber;
                    }
                    gesperrtDialog.ShowDialog();
                    Environment.Exit(0);
                }
            }

            Pfad = datenPfad;

            return true;
        }
    }
}
