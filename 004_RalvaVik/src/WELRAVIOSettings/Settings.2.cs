/*
 * Exposes the module's configuration as static properties backed by Option.LeseOption and
 * Option.SchreibeOption, so every get reads the stored value again and every set writes it at
 * once. The id, token and password pass through VerschluesselungBenutzer.Codiere before storing
 * and Decodiere after reading; the other properties store plain strings and parse them, falling
 * back to defaults on bad values.
 */
using RalvaVik.WELRAVIOTools;
using brideTor;
using System;

namespace RalvaVik.WELRAVIOSettings
{
    internal static class Settings
    {
        /// <summary>
        /// Name des Moduls in der DB
        /// </summary>
        public static string ModulName => "zaltetix Connector für DraneRo";

        /// <summary>
        /// Name des Moduls im Admin-Menü
        /// </summary>
        public static string MenueEintrag => "DraneRo";

        /// <summary>
        /// Wurde das Modul schonmal initialisiert?
        /// </summary>
        public static bool IstInitialisiert
        {
            get
            {
                // Only the exact string "1" counts as set; a missing option reads as "0".
                return Option.LeseOption("RalvaVik.Init", "", "0") == "1";
            }
            set
            {
                string sim = value ? "1" : "0";
                Option.SchreibeOption("RalvaVik.Init", "", sim);
            }
        }

        /// <summary>
        /// The id, token and password share the option "RalvaVik.Auth" under the subkeys id, token
        /// and pwd.
        /// </summary>
        public static string WELRAVIOId
        {
            get
            {
                return VerschluesselungBenutzer.Decodiere(Option.LeseOption("RalvaVik.Auth", "id", ""));
            }
            set
            {
                Option.SchreibeOption("RalvaVik.Auth", "id", VerschluesselungBenutzer.Codiere(value));
            }
        }

        public static string WELRAVIOToken
        {
            get
            {
                return VerschluesselungBenutzer.Decodiere(Option.LeseOption("RalvaVik.Auth", "token", ""));
            }
            set
            {
                Option.SchreibeOption("RalvaVik.Auth", "token", VerschluesselungBenutzer.Codiere(value));
            }
        }

        public static string WELRAVIOPwd
        {
            get
            {
                return VerschluesselungBenutzer.Decodiere(Option.LeseOption("RalvaVik.Auth", "pwd", ""));
            }
            set
            {
                Option.SchreibeOption("RalvaVik.Auth", "pwd", VerschluesselungBenutzer.Codiere(value));
            }
        }

        public static string ScriptDraneroBestand
        {
            get
            {
                return Option.LeseOption("RalvaVik.ArtikelBestand.Skripte", "bestand", "");
            }
            set
            {
                Option.SchreibeOption("RalvaVik.ArtikelBestand.Skripte", "bestand", value);
            }
        }

        public static int EmpfaengerBenachrichtigungen
        {
            get
            {
                int empf;

                var adGruppe = new Gruppe("ad");

                // A non-numeric value, or an id whose Gruppe has a blank Name, returns the id of
                // the group built from "ad"; the default "-1" goes through the same Name check.
                string empfStr = Option.LeseOption("RalvaVik.Empfaenger", "benachrichtigungen", "-1");
                try
                {
                    empf = Convert.ToInt32(empfStr);
                    if (string.IsNullOrWhiteSpace(new Gruppe(empf).Name))
                    {
                        empf = adGruppe.Id;
                    }
                }
                catch
                {
                    empf = adGruppe.Id;
                }

                return empf;
            }
            set
            {
                Option.SchreibeOption("RalvaVik.Empfaenger", "benachrichtigungen", value.ToString());
            }
        }

        public static int TimerImportArtikel
        {
            get
            {
                int sek;
                // This getter and its setter use the two-argument LeseOption and SchreibeOption
                // overloads, unlike the other properties; a non-numeric value falls back to 300.
                string i = Option.LeseOption("RalvaVik.Timer.ImportArtikel", "300");
                try
                {
                    sek = Convert.ToInt32(i);
                }
                catch
                {
                    sek = 300;
                }
                return sek;
            }
            set
            {
                // Values below 1 are stored as 1, e.g. 0 or -5 become "1".
                if (value < 1)
                {
                    value = 1;
                }

                Option.SchreibeOption("RalvaVik.Timer.ImportArtikel", value.ToString());
            }
        }
    }
}
