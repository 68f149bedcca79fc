/*
 * Stores and reads this module's settings through brideTor.Option, keying each value by
 * ModulKennungOptionen plus a section such as .Init, .Auth, .Server or .Timer.ImportArtikel, so
 * each setting is scoped to the active module. Getters pass a default for missing entries, and
 * setters write back the string form. The three auth values pass through VerschluesselungBenutzer,
 * with Codiere on write and Decodiere on read. The two integer getters parse the stored text and
 * fall back to a group or number when parsing fails.
 */
using System;

namespace RalvaVik.WELRAVIOSettings
{
    internal static class Settings
    {
        // Modul- und Menüeintrag-Name
        public static string ModulName { get { return "zaltetix Connector für DraneRo"; } }
        public static string MenueEintrag { get { return "DraneRo"; } }


        #region Modul-Kennungen
        /// <summary>
        /// The key is rebuilt on every access, so it follows whichever brideTor.AktModul is current
        /// at that moment; for example, Kennung "X" gives keys starting with "RalvaVik.X".
        /// </summary>
        public static string ModulKennungOptionen { get { return "RalvaVik." + brideTor.AktModul.Kennung; } }
        #endregion


        #region Modul (initialisieren)
        public static bool IstInitialisiert
        {
            get
            {
                var init = brideTor.Option.LeseOption(ModulKennungOptionen + ".Init", "", "0");
                // Only the exact text "1" counts as initialised; a missing entry yields the
                // default "0", and any other stored text also reads as false.
                return init == "1" ? true : false;
            }
            set
            {
                var init = value == true ? "1" : "0";
                brideTor.Option.SchreibeOption(ModulKennungOptionen + ".Init", "", init);
            }
        }
        #endregion


        #region DraneRo Authentifizierungsdaten
        public static string WELRAVIOId
        {
            get
            {
                string raw = brideTor.Option.LeseOption(ModulKennungOptionen + ".Auth", "id", "");
                // An unset id reads as the empty default and is still passed through Decodiere.
                return brideTor.VerschluesselungBenutzer.Decodiere(raw);
            }
            set
            {
                // Stored in section .Auth under the name id; token and pwd below share that
                // section and differ only by name.
                brideTor.Option.SchreibeOption(ModulKennungOptionen + ".Auth", "id", brideTor.VerschluesselungBenutzer.Codiere(value));
            }
        }
        public static string WELRAVIOToken
        {
            get
            {
                string raw = brideTor.Option.LeseOption(ModulKennungOptionen + ".Auth", "token", "");
                return brideTor.VerschluesselungBenutzer.Decodiere(raw);
            }
            set
            {
                brideTor.Option.SchreibeOption(ModulKennungOptionen + ".Auth", "token", brideTor.VerschluesselungBenutzer.Codiere(value));
            }
        }
        public static string WELRAVIOPwd
        {
            get
            {
                string raw = brideTor.Option.LeseOption(ModulKennungOptionen + ".Auth", "pwd", "");
                return brideTor.VerschluesselungBenutzer.Decodiere(raw);
            }
            set
            {
                brideTor.Option.SchreibeOption(ModulKennungOptionen + ".Auth", "pwd", brideTor.VerschluesselungBenutzer.Codiere(value));
            }
        }
        #endregion


        #region DraneRo Server
        /// <summary>
        /// Adresse des DraneRo-Servers für den Download (Vorgabe https://dranero.de); ein Test richtet
        /// sie auf einen Stellvertreter auf diesem Rechner.
        /// </summary>
        public static string DraneRoUrl
        {
            get { return brideTor.Option.LeseOption(ModulKennungOptionen + ".Server", "url", "https://dranero.de"); }
            set { brideTor.Option.SchreibeOption(ModulKennungOptionen + ".Server", "url", value); }
        }
        #endregion


        #region Skripte
        public static string ScriptDraneroBestand
        {
            get { return brideTor.Option.LeseOption(ModulKennungOptionen + ".ArtikelBestand.Skripte", "bestand", ""); }
            set { brideTor.Option.SchreibeOption(ModulKennungOptionen + ".ArtikelBestand.Skripte", "bestand", value); }
        }
        #endregion


        #region E-Mail
        /// <summary>
        /// Speichert/holt welche Gruppe aus dem zaltetix-System eine Kopie der Benachrichtigung
        /// erhalten soll.
        /// </summary>
        public static int EmpfaengerBenachrichtigungen
        {
            get
            {
                int result;
                // Created before parsing so that both fallback paths can use its Id.
                var admins = new brideTor.Gruppe("ad");
                // The default "-1" means that without a stored value the group check below decides
                // the result.
                var raw = brideTor.Option.LeseOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", "-1");

                try
                {
                    // A parsed id whose group has a blank Name is treated as missing and replaced
                    // by the admins id; for example, a stored "-1" becomes admins.Id if group -1
                    // has no name.
                    result = Convert.ToInt32(raw);
                    // nicht existierender Gruppe? -> admins als Fallback
                    if (string.IsNullOrWhiteSpace(new brideTor.Gruppe(result).Name)) result = admins.Id;
                }
                catch
                {
                    // Reached when Convert.ToInt32 throws on text that is not an integer or that
                    // overflows, or when the Gruppe lookup throws.
                    result = admins.Id; // alle admins als Fallback
                }
                return result;
            }
            set
            {
                brideTor.Option.SchreibeOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", value.ToString());
            }
        }
        #endregion


        #region Timer
        public static int TimerImportArtikel
        {
            get
            {
                int result;
                // This call passes only key and default, unlike the three-argument reads above;
                // the value is in seconds.
                var raw = brideTor.Option.LeseOption(ModulKennungOptionen + ".Timer.ImportArtikel", "300");

                try
                {
                    result = Convert.ToInt32(raw);
                }
                catch
                {
                    // Non-numeric text yields 300, while a stored 0 or negative number is returned
                    // as it is because the getter does not clamp.
                    result = 300; // Fallback, 5 Minuten
                }
                return result;
            }
            set
            {
                // Clamps before writing, so setting 0 or -5 stores "1".
                if (value < 1) value = 1; // 1 Sekunde muss klappen
                brideTor.Option.SchreibeOption(ModulKennungOptionen + ".Timer.ImportArtikel", value.ToString());
            }
        }
        #endregion
    }
}
