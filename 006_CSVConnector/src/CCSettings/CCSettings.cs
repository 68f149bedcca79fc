/*
 * Typed properties read and write the connector's settings through brideTor.Option, with no state
 * cached in these classes. Each getter calls LeseOption with a section, a key and a default text,
 * and each setter calls SchreibeOption with the same section and key. ImportLieferanten,
 * ImportMarken and ImportArtikel hold the file, script and column mapping settings of three CSV
 * imports under their own section prefixes. Monitoring holds the recipient group and the
 * monitoring thresholds. Number and date settings are stored as text and converted on every read,
 * and a failed conversion falls back to a fixed value.
 */
using System;
using System.Windows;
using MessageBox = System.Windows.MessageBox; // Explizit WPF System.Windows.MessageBox verwenden
using brideTor;

namespace CSVConnector.CCSettings
{
    /// <summary>
    /// Settings of the supplier import, all under sections that start with
    /// "CSVConnector.LieferantenImport.": "Datei" for the file, "Skripte" for script texts and
    /// "FeldZuordnung" for column mappings. A value written through a setter is read back by the
    /// next getter call, because the getter goes back to brideTor.Option each time.
    /// </summary>
    internal static class ImportLieferanten
    {
        /// <summary>
        /// Stored under key "name" in the "Datei" section. FeldName also uses the key "name", but
        /// in the "FeldZuordnung" section, so the two settings stay apart.
        /// </summary>
        public static string ImportDatei
        {
            // Whatever text the caller passes is written as is; no check on the path or on its
            // existence happens here.
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.Datei", "name", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.Datei", "name", "");
            }
        }

        /// <summary>
        /// Separator for the supplier file, kept as plain text. Neither its length nor its content
        /// is checked, so an empty text is stored and read back like any other.
        /// </summary>
        public static string Trenner
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.Datei", "trenner", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.Datei", "trenner", "");
            }
        }

        /// <summary>
        /// Kept as text, not as a bool; reading it as a flag or as header content is left to the
        /// caller, and an unset option reads as an empty string.
        /// </summary>
        public static string Kopfzeile
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.Datei", "kopfzeile", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.Datei", "kopfzeile", "");
            }
        }

        /// <summary>
        /// Minimum file size for the supplier import, stored as text and turned into an int on each
        /// read; any text that does not convert gives 10.
        /// </summary>
        public static int MinGroesseDatei
        {
            set
            {
                // int.ToString() writes digits with an optional minus sign, so a written value
                // such as -5 converts back to -5 on the next read.
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.Datei", "mingroesse", value.ToString());
            }

            get
            {
                // "10" is passed as the default, so an unset option also yields 10 through the
                // normal conversion rather than through the catch.
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.LieferantenImport.Datei", "mingroesse", "10");
                int wert;
                try
                {
                    // Convert.ToInt32 accepts leading and trailing spaces, so " 12 " gives 12;
                    // "12.5" or "abc" throws FormatException and "3000000000" throws
                    // OverflowException, and both end in the catch below.
                    wert = Convert.ToInt32(ausgabe);
                }
                catch
                {
                    wert = 10;  // Fallback auf 10
                }
                return wert;
            }
        }

        /// <summary>
        /// Date and time of the supplier file at its last import, kept as text and parsed again on
        /// each read.
        /// </summary>
        public static DateTime DateiStandLetzterImport
        {
            set
            {
                // DateTime.ToString() uses the general format of the current culture, which keeps
                // whole seconds only; a time with milliseconds, such as 10:15:30.250, reads back
                // as 10:15:30 and then no longer equals the original value.
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.Datei", "letzter_stand_importdatei", value.ToString());
            }

            get
            {
                // The default is an empty text, and Convert.ToDateTime("") throws FormatException,
                // so an unset option ends in the catch and gives DateTime.MinValue.
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.LieferantenImport.Datei", "letzter_stand_importdatei", "");
                DateTime wert;
                try
                {
                    // Parsing uses the current culture, the same one the setter used when it wrote
                    // the text.
                    wert = Convert.ToDateTime(ausgabe);
                }
                catch
                {
                    // DateTime.MinValue is earlier than any real timestamp, so a check whether a
                    // file is newer than this value is true when nothing was stored.
                    wert = DateTime.MinValue;  // Fallback auf gar nichts
                }
                return wert;
            }
        }
        
        /// <summary>
        /// Script text for the CSV stage of the supplier import, key "csv" in the "Skripte"
        /// section; the text is stored whole, with no parsing here.
        /// </summary>
        public static string ScriptCSV
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.Skripte", "csv", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.Skripte", "csv", "");
            }
        }

        /// <summary>
        /// Script text for the second stage of the supplier import, stored under key "zaltetix"; an
        /// unset option reads as an empty string.
        /// </summary>
        public static string ScriptY42
        {
            // Writes the whole script text under key "zaltetix" and replaces the stored text.
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.Skripte", "zaltetix", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.Skripte", "zaltetix", "");
            }
        }

        /// <summary>
        /// Column mapping for the import identifier, key "import_kennung"; the mapping text is
        /// stored and returned raw, so its format is whatever the caller writes.
        /// </summary>
        public static string FeldImportKennung
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "import_kennung", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "import_kennung", "");
            }
        }

        /// <summary>
        /// Column mapping for the name, key "name" in "FeldZuordnung", separate from the file name
        /// under the same key in the "Datei" section.
        /// </summary>
        public static string FeldName
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "name", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "name", "");
            }
        }
        
        /// <summary>
        /// Column mapping key "kennung_marke"; ImportMarken has no property of this name, so the
        /// key exists only in the supplier and article sections.
        /// </summary>
        public static string FeldKennungMarke
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "kennung_marke", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "kennung_marke", "");
            }
        }

        /// <summary>
        /// First of ten free field mappings, keys "freifeld1" to "freifeld10". Each is a separate
        /// property with its own key, so no index or loop reaches them.
        /// </summary>
        public static string FeldFreifeld1
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld1", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld1", "");
            }
        }

        /// <summary>
        /// Key "freifeld2"; like all mappings here, an unset option and an explicitly empty mapping
        /// both read as an empty string and cannot be told apart.
        /// </summary>
        public static string FeldFreifeld2
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld2", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld2", "");
            }
        }

        /// <summary>
        /// Key "freifeld3"; the setter writes the text without trimming.
        /// </summary>
        public static string FeldFreifeld3
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld3", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld3", "");
            }
        }

        /// <summary>
        /// Key "freifeld4" in the supplier "FeldZuordnung" section.
        /// </summary>
        public static string FeldFreifeld4
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld4", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld4", "");
            }
        }

        /// <summary>
        /// Key "freifeld5"; its value is independent of the free field with the same key in
        /// ImportMarken and ImportArtikel, since the section names differ.
        /// </summary>
        public static string FeldFreifeld5
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld5", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld5", "");
            }
        }

        /// <summary>
        /// Key "freifeld6".
        /// </summary>
        public static string FeldFreifeld6
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld6", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld6", "");
            }
        }

        /// <summary>
        /// Key "freifeld7".
        /// </summary>
        public static string FeldFreifeld7
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld7", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld7", "");
            }
        }

        /// <summary>
        /// Key "freifeld8".
        /// </summary>
        public static string FeldFreifeld8
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld8", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld8", "");
            }
        }
                
        /// <summary>
        /// Key "freifeld9".
        /// </summary>
        public static string FeldFreifeld9
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld9", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld9", "");
            }
        }

        /// <summary>
        /// Key "freifeld10" is matched as a whole key, not as "freifeld1" with a suffix, so it
        /// holds its own value.
        /// </summary>
        public static string FeldFreifeld10
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld10", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.LieferantenImport.FeldZuordnung", "freifeld10", "");
            }
        }

    }

        /// <summary>
        /// Settings of the brand import, laid out like ImportLieferanten but under the prefix
        /// "CSVConnector.MarkenImport.", so both imports keep separate values under the same key
        /// names. There is no FeldKennungMarke here; the remaining mappings are the import
        /// identifier, the name and ten free fields.
        /// </summary>
        internal static class ImportMarken {
        /// <summary>
        /// Brand file name, key "name" in "CSVConnector.MarkenImport.Datei"; an unset option reads
        /// as an empty string.
        /// </summary>
        public static string ImportDatei
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.Datei", "name", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.Datei", "name", "");
            }
        }

        /// <summary>
        /// Separator for the brand file, independent of the supplier separator.
        /// </summary>
        public static string Trenner
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.Datei", "trenner", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.Datei", "trenner", "");
            }
        }

        /// <summary>
        /// Header setting of the brand file, kept as text like its supplier counterpart.
        /// </summary>
        public static string Kopfzeile
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.Datei", "kopfzeile", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.Datei", "kopfzeile", "");
            }
        }

        /// <summary>
        /// Minimum file size of the brand import, with default and fallback both 10, as in the
        /// supplier import.
        /// </summary>
        public static int MinGroesseDatei
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.Datei", "mingroesse", value.ToString());
            }

            get
            {
                // An unset option converts from the default "10"; text that fails to convert, such
                // as "zehn", reaches the catch and also gives 10.
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.MarkenImport.Datei", "mingroesse", "10");
                int wert;
                try
                {
                    wert = Convert.ToInt32(ausgabe);
                }
                catch
                {
                    wert = 10;  // Fallback auf 10
                }
                return wert;
            }
        }

        /// <summary>
        /// Date and time of the brand file at its last import, kept separately from the supplier
        /// import's value.
        /// </summary>
        public static DateTime DateiStandLetzterImport
        {
            set
            {
                // The stored text keeps whole seconds only, because DateTime.ToString() drops
                // fractions of a second.
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.Datei", "letzter_stand_importdatei", value.ToString());
            }

            get
            {
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.MarkenImport.Datei", "letzter_stand_importdatei", "");
                DateTime wert;
                try
                {
                    // An empty or malformed text throws here and leads to DateTime.MinValue; a
                    // null text would give DateTime.MinValue through Convert.ToDateTime itself.
                    wert = Convert.ToDateTime(ausgabe);
                }
                catch
                {
                    wert = DateTime.MinValue;  // Fallback auf gar nichts
                }
                return wert;
            }
        }

        /// <summary>
        /// CSV stage script of the brand import, key "csv" in "CSVConnector.MarkenImport.Skripte".
        /// </summary>
        public static string ScriptCSV
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.Skripte", "csv", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.Skripte", "csv", "");
            }
        }

        /// <summary>
        /// Second script text of the brand import, key "zaltetix"; it is read and written
        /// separately from the supplier import's script of the same name.
        /// </summary>
        public static string ScriptY42
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.Skripte", "zaltetix", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.Skripte", "zaltetix", "");
            }
        }

        /// <summary>
        /// Column mapping for the brand import identifier, key "import_kennung".
        /// </summary>
        public static string FeldImportKennung
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "import_kennung", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "import_kennung", "");
            }
        }

        /// <summary>
        /// Column mapping for the brand name, key "name" in the brand "FeldZuordnung" section.
        /// </summary>
        public static string FeldName
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "name", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "name", "");
            }
        }

        /// <summary>
        /// Free field mappings of the brand import run from "freifeld1" to "freifeld10", each with
        /// its own property.
        /// </summary>
        public static string FeldFreifeld1
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld1", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld1", "");
            }
        }

        /// <summary>
        /// Key "freifeld2".
        /// </summary>
        public static string FeldFreifeld2
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld2", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld2", "");
            }
        }

        /// <summary>
        /// Key "freifeld3".
        /// </summary>
        public static string FeldFreifeld3
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld3", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld3", "");
            }
        }

        /// <summary>
        /// Key "freifeld4".
        /// </summary>
        public static string FeldFreifeld4
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld4", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld4", "");
            }
        }

        /// <summary>
        /// Key "freifeld5".
        /// </summary>
        public static string FeldFreifeld5
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld5", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld5", "");
            }
        }

        /// <summary>
        /// Key "freifeld6".
        /// </summary>
        public static string FeldFreifeld6
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld6", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld6", "");
            }
        }

        /// <summary>
        /// Key "freifeld7".
        /// </summary>
        public static string FeldFreifeld7
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld7", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld7", "");
            }
        }

        /// <summary>
        /// Key "freifeld8".
        /// </summary>
        public static string FeldFreifeld8
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld8", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld8", "");
            }
        }

        /// <summary>
        /// Key "freifeld9".
        /// </summary>
        public static string FeldFreifeld9
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld9", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld9", "");
            }
        }

        /// <summary>
        /// Key "freifeld10", the last free field of the brand import.
        /// </summary>
        public static string FeldFreifeld10
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld10", value);
            }

            get
            {
                return brideTor.Option.LeseOption("CSVConnector.MarkenImport.FeldZuordnung", "freifeld10", "");
            }
        }
    }

    /// <summary>
    /// Monitoring settings: the group that receives notifications under "CSVConnector.Empfaenger"
    /// and three numbers under sections that start with "CSVConnector.Monitoring.". The class is
    /// not static, but every member shown is static and used through the type name.
    /// </summary>
    internal class Monitoring
    {
        /// <summary>
        /// Id of the group that receives notifications. The getter returns the stored id only when
        /// it converts to an int and a group with that id has a name; otherwise it returns the id
        /// of the standard group.
        /// </summary>
        public static int EmpfaengerBenachrichtigungen
        {
            set
            {
                // The id is written as given; whether the group exists is checked only later, when
                // the getter reads it.
                brideTor.Option.SchreibeOption("CSVConnector.Empfaenger", "benachrichtigungen", value.ToString());
            }

            get
            {
                int wert;
                // The standard group is built on every read, before the stored value is looked at,
                // so its id is ready for both fallback paths below.
                brideTor.Gruppe standard = new Gruppe("ad");  // hier: die Admins
                // "-1" is passed as the default, so an unset option goes through the same
                // conversion and group lookup as a stored id.
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.Empfaenger", "benachrichtigungen", "-1");
                try
                {
                    // A text that does not convert to an int, such as "abc", throws here and goes
                    // straight to the catch without a group lookup.
                    wert = Convert.ToInt32(ausgabe);

                    // The id is checked by building a brideTor.Gruppe from it and looking at its
                    // Name; a null, empty or blank name replaces the value with standard.Id.
                    if (string.IsNullOrWhiteSpace(new brideTor.Gruppe(wert).Name)) // ohne gefundenen Gruppennamen gilt die Standardgruppe
                    {
                        wert = standard.Id;
                    }
                }
                catch
                {
                    // The catch also takes exceptions from the group lookup above, so a failing
                    // lookup gives standard.Id as well.
                    wert = standard.Id;  // Fallback auf Admins
                }
                return wert;
            }
        }

        /// <summary>
        /// Data age limit in minutes. The default passed to LeseOption is "7", while text that does
        /// not convert gives 5.
        /// </summary>
        public static int DatenAlterMinuten
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.Monitoring.Daten", "alter_minuten", value.ToString());
            }

            get
            {
                // With "7" as the default, an unset option converts to 7; a stored "abc" goes to
                // the catch and gives 5, and a stored " 30 " gives 30.
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.Monitoring.Daten", "alter_minuten", "7");
                int wert;
                try
                {
                    wert = Convert.ToInt32(ausgabe);
                }
                catch
                {
                    wert = 5;  // Fallback auf 5
                }
                return wert;
            }
        }

        /// <summary>
        /// Start delay in minutes, stored under "nach_minuten" in "CSVConnector.Monitoring.Start".
        /// </summary>
        public static int StartNachMinuten
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.Monitoring.Start", "nach_minuten", value.ToString());
            }

            get
            {
                // An unset option converts from the default "15" and gives 15, while text that
                // does not convert, such as "15min", gives 2.
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.Monitoring.Start", "nach_minuten", "15");
                int wert;
                try
                {
                    wert = Convert.ToInt32(ausgabe);
                }
                catch
                {
                    wert = 2;  // Fallback auf 2
                }
                return wert;
            }
        }

        /// <summary>
        /// Minimum article count for monitoring, key "min" in "CSVConnector.Monitoring.Artikel".
        /// </summary>
        public static int MinArtikel
        {
            set
            {
                brideTor.Option.SchreibeOption("CSVConnector.Monitoring.Artikel", "min", value.ToString());
            }

            get
            {
                // Default and fallback are both 50, so an unset option and an unconvertible text
                // such as "viele" both give 50; "0" and negative numbers are returned as stored.
                String ausgabe = brideTor.Option.LeseOption("CSVConnector.Monitoring.Artikel", "min", "50");
                int wert;
                try
                {
                    wert = Convert.ToInt32(ausgabe);
                }
                catch
                {
                    wert = 50;  // Fallback
                }
                return wert;
            }
        }
    }


        /// <summary>
        /// Settings of the article import under the prefix "CSVConnector.ArtikelImport.": file
        /// settings in "Datei", two script texts in "Skripte" and column mappings in
        /// "FeldZuordnung". The file and script properties follow ImportLieferanten, while the
        /// mappings cover article data such as GTIN, prices, stock, variants, ten info fields and
        /// ten free fields.
        /// </summary>
        internal static class ImportArtikel
        {
            /// <summary>
            /// Article file name, key "name" in "CSVConnector.ArtikelImport.Datei".
            /// </summary>
            public static string ImportDatei
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.Datei", "name", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.Datei", "name", "");
                }
            }

            /// <summary>
            /// Separator for the article file, kept as raw text.
            /// </summary>
            public static string Trenner
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.Datei", "trenner", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.Datei", "trenner", "");
                }
            }

            /// <summary>
            /// Header setting of the article file, kept as text.
            /// </summary>
            public static string Kopfzeile
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.Datei", "kopfzeile", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.Datei", "kopfzeile", "");
                }
            }

            /// <summary>
            /// Minimum file size of the article import, with default and fallback 50 instead of the
            /// 10 used by the supplier and brand imports.
            /// </summary>
            public static int MinGroesseDatei
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.Datei", "mingroesse", value.ToString());
                }

                get
                {
                    // An unset option converts from "50"; text such as "50 KB" throws in the
                    // conversion and also gives 50.
                    String ausgabe = brideTor.Option.LeseOption("CSVConnector.ArtikelImport.Datei", "mingroesse", "50");
                    int wert;
                    try
                    {
                        wert = Convert.ToInt32(ausgabe);
                    }
                    catch
                    {
                        wert = 50;  // Fallback
                    }
                    return wert;
                }
            }

            /// <summary>
            /// Date and time of the article file at its last import, kept apart from the other
            /// imports' values.
            /// </summary>
            public static DateTime DateiStandLetzterImport
            {
                set
                {
                    // Written in the current culture's general format, which keeps whole seconds
                    // only.
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.Datei", "letzter_stand_importdatei", value.ToString());
                }

                get
                {
                    String ausgabe = brideTor.Option.LeseOption("CSVConnector.ArtikelImport.Datei", "letzter_stand_importdatei", "");
                    DateTime wert;
                    try
                    {
                        // An empty or malformed stored text throws here, and the catch then
                        // returns DateTime.MinValue.
                        wert = Convert.ToDateTime(ausgabe);
                    }
                    catch
                    {
                        wert = DateTime.MinValue;  // Fallback auf gar nichts
                    }
                    return wert;
                }
            }
            
            /// <summary>
            /// CSV stage script of the article import, key "csv" in
            /// "CSVConnector.ArtikelImport.Skripte".
            /// </summary>
            public static string ScriptCSV
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.Skripte", "csv", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.Skripte", "csv", "");
                }
            }

            /// <summary>
            /// Second script of the article import, key "zaltetix"; the text is stored and returned
            /// unchanged.
            /// </summary>
            public static string ScriptY42
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.Skripte", "zaltetix", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.Skripte", "zaltetix", "");
                }
            }

            /// <summary>
            /// Column mapping for the article import identifier, key "import_kennung".
            /// </summary>
            public static string FeldImportKennung
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "import_kennung", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "import_kennung", "");
                }
            }
            
            /// <summary>
            /// Column mapping for the GTIN, key "gtin"; the value is the mapping text, not a GTIN,
            /// and no check digit or length test happens here.
            /// </summary>
            public static string FeldGtin
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "gtin", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "gtin", "");
                }
            }

            /// <summary>
            /// Column mapping for the article number, key "artikel_nummer".
            /// </summary>
            public static string FeldArtikelNummer
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "artikel_nummer", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "artikel_nummer", "");
                }
            }

            /// <summary>
            /// Column mapping for the description, key "bezeichnung".
            /// </summary>
            public static string FeldBezeichnung
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "bezeichnung", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "bezeichnung", "");
                }
            }

            /// <summary>
            /// Column mapping for the additional text, key "zusatz".
            /// </summary>
            public static string FeldZusatz
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "zusatz", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "zusatz", "");
                }
            }

            /// <summary>
            /// Column mapping for the long text, key "langtext".
            /// </summary>
            public static string FeldLangtext
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "langtext", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "langtext", "");
                }
            }

            /// <summary>
            /// Column mapping for the brand identifier, key "kennung_marke", in the article section
            /// and apart from the supplier import's mapping with the same key.
            /// </summary>
            public static string FeldKennungMarke
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "kennung_marke", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "kennung_marke", "");
                }
            }

            /// <summary>
            /// Column mapping for the main supplier identifier, key "kennung_hauptlieferant".
            /// </summary>
            public static string FeldKennungHauptlieferant
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "kennung_hauptlieferant", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "kennung_hauptlieferant", "");
                }
            }

            /// <summary>
            /// Column mapping for the discount block, key "rabattsperre"; it is kept as text like
            /// every mapping, and nothing here turns it into a bool.
            /// </summary>
            public static string FeldRabattSperre
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "rabattsperre", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "rabattsperre", "");
                }
            }

            /// <summary>
            /// Column mapping key "bonusfaehig", also kept as text with no conversion.
            /// </summary>
            public static string FeldBonusFaehig
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "bonusfaehig", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "bonusfaehig", "");
                }
            }

            /// <summary>
            /// Column mapping for the sales unit, key "verkaufseinheit"; compare
            /// FeldVerpackungsEinheit, which uses the separate key "verpackungseinheit".
            /// </summary>
            public static string FeldVerkaufsEinheit
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "verkaufseinheit", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "verkaufseinheit", "");
                }
            }

            /// <summary>
            /// Column mapping for the weight, key "gewicht"; no unit or number format is checked
            /// here.
            /// </summary>
            public static string FeldGewicht
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "gewicht", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "gewicht", "");
                }
            }

            /// <summary>
            /// Column mapping for the price, key "preis"; since the setting is raw text, decimal
            /// separators and currency are left to whoever reads the column.
            /// </summary>
            public static string FeldPreis
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "preis", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "preis", "");
                }
            }
            /// <summary>
            /// Column mapping key "originalpreis", stored apart from "preis", so the two mappings
            /// can name different columns.
            /// </summary>
            public static string FeldOriginalPreis
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "originalpreis", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "originalpreis", "");
                }
            }

            /// <summary>
            /// Column mapping for VAT, key "mwst".
            /// </summary>
            public static string FeldMwSt
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "mwst", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "mwst", "");
                }
            }

            /// <summary>
            /// Column mapping key "gp_menge"; it and the keys "gp_bezug" and "gp_einheit" are three
            /// separate settings with no link between them in this code.
            /// </summary>
            public static string FeldGpMenge
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "gp_menge", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "gp_menge", "");
                }
            }

            /// <summary>
            /// Column mapping key "gp_bezug".
            /// </summary>
            public static string FeldGpBezug
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "gp_bezug", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "gp_bezug", "");
                }
            }

            /// <summary>
            /// Column mapping key "gp_einheit".
            /// </summary>
            public static string FeldGpEinheit
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "gp_einheit", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "gp_einheit", "");
                }
            }

            /// <summary>
            /// Column mapping key "variant_von_id", stored apart from the mapping under
            /// "varianten".
            /// </summary>
            public static string FeldVariantVonId
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "variant_von_id", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "variant_von_id", "");
                }
            }

            /// <summary>
            /// Column mapping key "varianten".
            /// </summary>
            public static string FeldVarianten
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "varianten", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "varianten", "");
                }
            }

            /// <summary>
            /// First of ten info field mappings, keys "info1" to "info10"; these are separate from
            /// the free fields "freifeld1" to "freifeld10" in the same section.
            /// </summary>
            public static string FeldInfo1
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info1", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info1", "");
                }
            }

            /// <summary>
            /// Key "info2".
            /// </summary>
            public static string FeldInfo2
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info2", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info2", "");
                }
            }

            /// <summary>
            /// Key "info3".
            /// </summary>
            public static string FeldInfo3
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info3", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info3", "");
                }
            }

            /// <summary>
            /// Key "info4".
            /// </summary>
            public static string FeldInfo4
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info4", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info4", "");
                }
            }

            /// <summary>
            /// Key "info5".
            /// </summary>
            public static string FeldInfo5
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info5", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info5", "");
                }
            }

            /// <summary>
            /// Key "info6".
            /// </summary>
            public static string FeldInfo6
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info6", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info6", "");
                }
            }

            /// <summary>
            /// Key "info7".
            /// </summary>
            public static string FeldInfo7
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info7", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info7", "");
                }
            }

            /// <summary>
            /// Key "info8".
            /// </summary>
            public static string FeldInfo8
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info8", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info8", "");
                }
            }

            /// <summary>
            /// Key "info9".
            /// </summary>
            public static string FeldInfo9
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info9", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info9", "");
                }
            }

            /// <summary>
            /// Key "info10", a whole key of its own rather than "info1" with a suffix.
            /// </summary>
            public static string FeldInfo10
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "info10", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "info10", "");
                }
            }

            /// <summary>
            /// Column mapping for stock, key "bestand"; kept as text, so nothing here converts it
            /// to a number.
            /// </summary>
            public static string FeldBestand
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "bestand", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "bestand", "");
                }
            }

            /// <summary>
            /// Column mapping for minimum stock, key "mindestbestand".
            /// </summary>
            public static string FeldMindestBestand
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "mindestbestand", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "mindestbestand", "");
                }
            }

            /// <summary>
            /// Column mapping for the product group, key "warengruppe".
            /// </summary>
            public static string FeldWarengruppe
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "warengruppe", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "warengruppe", "");
                }
            }

            /// <summary>
            /// Column mapping for the packaging unit, key "verpackungseinheit".
            /// </summary>
            public static string FeldVerpackungsEinheit
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "verpackungseinheit", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "verpackungseinheit", "");
                }
            }

            /// <summary>
            /// Free field mappings of the article import run from "freifeld1" to "freifeld10", each
            /// an independent property.
            /// </summary>
            public static string FeldFreifeld1
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld1", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld1", "");
                }
            }

            /// <summary>
            /// Key "freifeld2".
            /// </summary>
            public static string FeldFreifeld2
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld2", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld2", "");
                }
            }

            /// <summary>
            /// Key "freifeld3".
            /// </summary>
            public static string FeldFreifeld3
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld3", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld3", "");
                }
            }

            /// <summary>
            /// Key "freifeld4".
            /// </summary>
            public static string FeldFreifeld4
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld4", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld4", "");
                }
            }

            /// <summary>
            /// Key "freifeld5".
            /// </summary>
            public static string FeldFreifeld5
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld5", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld5", "");
                }
            }

            /// <summary>
            /// Key "freifeld6".
            /// </summary>
            public static string FeldFreifeld6
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld6", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld6", "");
                }
            }

            /// <summary>
            /// Key "freifeld7".
            /// </summary>
            public static string FeldFreifeld7
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld7", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld7", "");
                }
            }

            /// <summary>
            /// Key "freifeld8".
            /// </summary>
            public static string FeldFreifeld8
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld8", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld8", "");
                }
            }

            /// <summary>
            /// Key "freifeld9".
            /// </summary>
            public static string FeldFreifeld9
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld9", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld9", "");
                }
            }

            /// <summary>
            /// Key "freifeld10", the last mapping of the article import; an unset option reads as
            /// an empty string, like every mapping here.
            /// </summary>
            public static string FeldFreifeld10
            {
                set
                {
                    brideTor.Option.SchreibeOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld10", value);
                }

                get
                {
                    return brideTor.Option.LeseOption("CSVConnector.ArtikelImport.FeldZuordnung", "freifeld10", "");
                }
            }
        }
}
