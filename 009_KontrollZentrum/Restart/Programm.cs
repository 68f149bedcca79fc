using System;
using System.IO;
using System.Threading;
using System.Windows;
using brideTor;
using Microsoft.Win32;

namespace Restart
{
    /// <summary>
    /// Restart.exe y42 &lt;datenverzeichnis&gt; &lt;installationsverzeichnis&gt; restart|restart-admin
    /// <para>Started from a temporary copy of a module folder by the KontrollZentrum (restart on request,
    /// system update) and by Update.StarteComputerUpdate, right before the caller ends. Waits until the
    /// update or maintenance is over, i.e. zaltetixSystem.Restart of this user and computer is back at
    /// "0" and no lock file of another user is left in the data directory, then starts the
    /// KontrollZentrum that belongs to the installation folder.</para>
    /// </summary>
    public static class Programm
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length != 4 || args[0] != "y42" || (args[3] != "restart" && args[3] != "restart-admin"))
            {
                ZeigeMeldung("Restart kann nicht direkt gestartet werden");
                return;
            }
            string datenverzeichnis = args[1];

            Zaltetix.HandleSemaphore();
            if (!DB.InitDB(datenverzeichnis))
            {
                return;
            }

            while (Option.LeseOption("zaltetixSystem.Restart", AktBenutzer.Id, AktComputer.Id, "", "0") != "0" ||
                   IstFremdGesperrt(datenverzeichnis))
            {
                Thread.Sleep(5000);
            }

            string kontrollZentrum = KontrollZentrumExe(args[2]);
            if (File.Exists(kontrollZentrum))
            {
                System.Diagnostics.Process.Start(kontrollZentrum);
            }
        }

        /// <summary>
        /// A lock (maintenance mode, system update) written by another user; the KontrollZentrum
        /// would only show "System gesperrt" then.
        /// </summary>
        private static bool IstFremdGesperrt(string datenverzeichnis)
        {
            foreach (string datei in new[] { "y42.lock", "y42-wartung.lock" })
            {
                string lockDatei = Path.Combine(datenverzeichnis, datei);
                if (File.Exists(lockDatei) && File.ReadAllText(lockDatei).ToLower() != AktBenutzer.BenutzerName.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Full path of the KontrollZentrum.exe as brideTor registers it: the installation folder is
        /// a KontrollZentrum itself (key KontrollZentrum\&lt;MD5 of the folder&gt;) or a module bound to one
        /// (Module\&lt;MD5 of the folder&gt;, value zaltetix-Kontrollzentrum).
        /// </summary>
        private static string KontrollZentrumExe(string installationsverzeichnis)
        {
            const string schluessel = @"HKEY_CURRENT_USER\Software\Nordwind Software\zaltetix\";
            string kennung = Tools.CreateMD5(installationsverzeichnis.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
            string kzKennung = (string)Registry.GetValue(schluessel + @"Module\" + kennung, "zaltetix-Kontrollzentrum", null) ?? kennung;
            return (string)Registry.GetValue(schluessel + @"KontrollZentrum\" + kzKennung, "InstPfad", null) ?? "";
        }

        private static void ZeigeMeldung(string text)
        {
            MessageBox.Show(text, "Start", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
