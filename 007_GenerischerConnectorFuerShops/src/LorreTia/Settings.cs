/*
 * Keeps the module's settings in the zaltetix option store through Option.LeseOption and
 * Option.SchreibeOption, with every key built on ModulKennungOptionen so each module instance has
 * its own values. Two parallel groups of properties, one for the article feed and one for the
 * order feed, hold FTP user, password, host, port, type and directory. User, password, host and
 * port go through VerschluesselungBenutzer.Codiere on write and Decodiere on read, while the other
 * values are stored as plain text. Most getters turn unreadable or unparsable values into fixed
 * defaults instead of throwing.
 */
using System;
using brideTor;

// ReSharper disable PossibleInvalidOperationException

namespace GenerischerConnectorFuerShops.LorreTia
{
    /// <summary>
    /// Every member is static and reads or writes the option store on each access, so nothing is
    /// cached and a write is seen by the next read.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// Modulname. Anzeigename
        /// </summary>
        public static string ModulName => "zaltetix generischer Connector für Online-Shops";

        /// <summary>
        /// text des Menüeintrags
        /// </summary>
        public static string MenueEintrag => "Generischer Shop";

        /// <summary>
        /// zaltetix-Curator-Schlüssel dieses Moduls
        /// </summary>
        public static string ModulKennungOptionen
        {
            // The module's Kennung is appended to a fixed prefix, and each key below extends the
            // result, for example with ".Auth.Artikel" or ".Timer.ExportArtikel".
            get { return "GenerischerConnectorFuerShops." + AktModul.Kennung; }
        }

        public static bool IstInitialisiert
        {
            // Only a stored "1" counts as initialised, and a missing entry reads as the default
            // "0", which is false.
            get { return Option.LeseOption(ModulKennungOptionen + ".Init", "", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".Init", "", val);
            }
        }

        //============ Artikel-Feed ===================
        public static string ArtikelFTPUserName
        {
            // An absent user reads as an empty string, which is still passed through Decodiere.
            get { return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.Artikel", "user", "")); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.Artikel", "user", VerschluesselungBenutzer.Codiere(value)); }
        }

        public static string ArtikelFTPPwd
        {
            get { return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.Artikel", "pwd", "")); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.Artikel", "pwd", VerschluesselungBenutzer.Codiere(value)); }
        }

        public static string ArtikelFTPHost
        {
            get {
                try
                {
                    // The default host goes through Decodiere like a stored value, and any
                    // exception from reading or decoding makes the getter return null.
                    return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.Artikel", "host", "partnerftp.testsieger.de"));
                }
                catch { return null; }
            }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.Artikel", "host", VerschluesselungBenutzer.Codiere(value)); }
        }

        public static int? ArtikelFTPPort
        {
            get {
                try
                {
                    // If reading, decoding or converting fails, for example on non-numeric text,
                    // the getter returns 21, not the default "44021".
                    return Convert.ToInt32(VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.Artikel", "port", "44021")));
                }
                catch { return 21; }
            }
            // A null port becomes "" through Nullable.ToString and is encoded as such, so a later
            // read cannot convert it and falls back to 21.
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.Artikel", "port", VerschluesselungBenutzer.Codiere(value.ToString())); }
        }

        public static int ArtikelFTPTyp
        {
            get
            {
                // The type is stored without encoding, and text that cannot be converted yields 0.
                var val = Option.LeseOption(ModulKennungOptionen + ".Auth.Artikel", "typ", "0");
                int r;
                try { r = Convert.ToInt32(val); }
                catch { r = 0; }
                return r;
            }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.Artikel", "typ", value.ToString()); }
        }

        public static string ArtikelVerzeichnis
        {
            get
            {
                var res = Option.LeseOption(ModulKennungOptionen + ".Feed.Artikel", "verzeichnis", "");
                // Backslashes become slashes and a leading slash is ensured only on read, so
                // "feeds\artikel" is returned as "/feeds/artikel" and an empty entry as "/". The
                // setter stores the raw text.
                res = res.Replace("\\", "/");
                if (!res.StartsWith("/"))
                    res = "/" + res;
                return res;
            }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Feed.Artikel", "verzeichnis", value); }
        }

        //============ Bestellung-Feed ===================
        public static string BestellungFTPUserName
        {
            get { return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.bestellung", "user", "")); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.bestellung", "user", VerschluesselungBenutzer.Codiere(value)); }
        }

        public static string BestellungFTPPwd
        {
            get { return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.bestellung", "pwd", "")); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.bestellung", "pwd", VerschluesselungBenutzer.Codiere(value)); }
        }

        public static string BestellungFTPHost
        {
            // The order host defaults to an empty string and, unlike the article host, does not
            // catch exceptions here.
            get { return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.bestellung", "host", "")); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.bestellung", "host", VerschluesselungBenutzer.Codiere(value)); }
        }

        public static int? BestellungFTPPort
        {
            get {
                try
                {
                    // With the empty default, a missing port cannot be converted and the getter
                    // returns 21.
                    return Convert.ToInt32(VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth.bestellung", "port", "")));
                }
                catch { return 21; }
            }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.bestellung", "port", VerschluesselungBenutzer.Codiere(value.ToString())); }
        }

        public static int BestellungFTPTyp
        {
            get
            {
                var val = Option.LeseOption(ModulKennungOptionen + ".Auth.bestellung", "typ", "0");
                int r;
                try { r = Convert.ToInt32(val); }
                catch { r = 0; }
                return r;
            }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Auth.bestellung", "typ", value.ToString()); }
        }

        public static string BestellungVerzeichnis
        {
            get
            {
                var res = Option.LeseOption(ModulKennungOptionen + ".Feed.bestellung", "verzeichnis", "");
                res = res.Replace("\\", "/");
                if (!res.StartsWith("/"))
                    res = "/" + res;
                return res;
            }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Feed.bestellung", "verzeichnis", value); }
        }

        public static string ScriptGenerischerConnectorFuerShopsExportArtikelFeed
        {
            // The export script is kept as plain text under ".Export.Skripte" with the subkey
            // "feed".
            get { return Option.LeseOption(ModulKennungOptionen + ".Export.Skripte", "feed", ""); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Export.Skripte", "feed", value); }
        }

        // Benachrichtigungs-Einstellungen
        public static int EmpfaengerBenachrichtigungen
        {
            get
            {
                int gruppe;
                // The fallback group "ad" is constructed on every read, even when the stored id
                // turns out to be valid.
                var ad = new Gruppe("ad");
                var val = Option.LeseOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", "-1");
                try
                {
                    gruppe = Convert.ToInt32(val);
                    // A stored id counts as valid only if the group built from it has a non-blank
                    // Name. Otherwise, and also on a parse error of the default "-1" or other
                    // text, the Id of group "ad" is returned.
                    if (string.IsNullOrWhiteSpace(new Gruppe(gruppe).Name))
                        gruppe = ad.Id;
                }
                catch { gruppe = ad.Id; }
                return gruppe;
            }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", value.ToString()); }
        }

        // Timer-Parameter

        public static int TimerExportArtikel
        {
            get
            {
                // These timer options use the two-argument overload without a subkey, and text
                // that cannot be converted falls back to 300.
                var val = Option.LeseOption(ModulKennungOptionen + ".Timer.ExportArtikel", "300");
                int r;
                try { r = Convert.ToInt32(val); }
                catch { r = 300; }
                return r;
            }
            // The setter raises values below 1 to 1, so writing 0 or -5 stores "1". The getter
            // does not apply this lower bound.
            set { if (value < 1) value = 1; Option.SchreibeOption(ModulKennungOptionen + ".Timer.ExportArtikel", value.ToString()); }
        }

        public static int TimerImportBestellungen
        {
            get
            {
                var val = Option.LeseOption(ModulKennungOptionen + ".Timer.ImportBestellungen"
                    , "300");
                int r;
                try { r = Convert.ToInt32(val); }
                catch { r = 300; }
                return r;
            }
            // Same lower bound of 1 as the article export timer, stored under its own
            // ".Timer.ImportBestellungen" key.
            set { if (value < 1) value = 1; Option.SchreibeOption(ModulKennungOptionen + ".Timer.ImportBestellungen", value.ToString()); }
        }
    }
}
