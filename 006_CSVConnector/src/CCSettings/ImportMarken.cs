/*
 * Exposes the brand import settings in the same shape as ImportLieferanten, but every section
 * starts with .MarkenImport instead of .LieferantenImport, so the two classes never read or write
 * each other's values. Each property is a direct pass-through to brideTor.Option. The file, script
 * and mapping settings sit under the .Datei, .Skripte and .FeldZuordnung suffixes. There is no
 * kennung_marke mapping here. The numeric and date getters recover from conversion errors with
 * fixed values.
 */
using System;

namespace CSVConnector.CCSettings
{
    internal static class ImportMarken
    {
        /// <summary>
        /// Key "name" appears twice, here under .Datei and again under .FeldZuordnung for FeldName;
        /// the suffix is what distinguishes them.
        /// </summary>
        public static string ImportDatei
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "name", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "name", value); }
        }

        public static string Trenner
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "trenner", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "trenner", value); }
        }


        public static string Kopfzeile
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "kopfzeile", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "kopfzeile", value); }
        }

        /// <summary>
        /// Returns an int parsed from stored text and writes back value.ToString(). Nothing limits
        /// the value, so zero or negative sizes are kept as given.
        /// </summary>
        public static int MinGroesseDatei
        {
            get
            {
                int erg;
                // The default text "10" and the catch value 10 agree, so a default read and a
                // parse failure give the same result.
                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "mingroesse", "10");
                try
                {
                    // Throws FormatException on "" or non-numeric text and OverflowException
                    // beyond the int range; both are caught. Null converts to 0 without an
                    // exception.
                    erg = Convert.ToInt32(wert);
                }
                catch (Exception)
                {
                    erg = 10;
                }
                return erg;
            }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "mingroesse", value.ToString()); }
        }

        /// <summary>
        /// Yields DateTime.MinValue whenever the stored text cannot be turned into a DateTime,
        /// which is the value to test for when nothing usable is stored.
        /// </summary>
        public static DateTime DateiStandLetzterImport
        {
            get
            {
                DateTime erg;
                // The empty default is not a valid date, so a returned default ends in the catch
                // rather than in a parsed value.
                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "letzter_stand_importdatei", "");
                try
                {
                    // Uses the current culture for parsing, the same culture the setter's
                    // ToString() uses. A change of culture between write and read can make the
                    // text unreadable or misread.
                    erg = Convert.ToDateTime(wert);
                }
                catch (Exception)
                {
                    erg = DateTime.MinValue;
                }

                return erg;
            }

            // Stored without fractional seconds, so a value read back equals the original only
            // down to whole seconds.
            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Datei", "letzter_stand_importdatei", value.ToString()); }
        }
        /// <summary>
        /// Script texts live in the .MarkenImport.Skripte section; "csv" is one key there, with an
        /// empty default.
        /// </summary>
        public static string ScriptCSV
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Skripte", "csv", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Skripte", "csv", value); }
        }

        /// <summary>
        /// Values are stored under the key "zaltetix". Changing the key would orphan the scripts
        /// already stored.
        /// </summary>
        public static string ScriptY42
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Skripte", "zaltetix", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Skripte", "zaltetix", value); }
        }

        /// <summary>
        /// Mapping entries start here and all use the .MarkenImport.FeldZuordnung section. Only the
        /// key changes between properties.
        /// </summary>
        public static string FeldImportKennung
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "import_kennung", ""); }

            set
            {
                brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "import_kennung", value);
            }
        }

        public static string FeldName
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "name", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "name", value); }
        }

        /// <summary>
        /// Keys run freifeld1 through freifeld10 with no zero padding. Each is written literally in
        /// its getter and setter, so both strings must match.
        /// </summary>
        public static string FeldFreifeld1
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld1", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld1", value); }
        }

        public static string FeldFreifeld2
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld2", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld2", value); }
        }

        public static string FeldFreifeld3
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld3", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld3", value); }
        }

        public static string FeldFreifeld4
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld4", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld4", value); }
        }

        public static string FeldFreifeld5
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld5", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld5", value); }
        }

        public static string FeldFreifeld6
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld6", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld6", value); }
        }


        public static string FeldFreifeld7
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld7", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld7", value); }
        }

        public static string FeldFreifeld8
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld8", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld8", value); }
        }

        public static string FeldFreifeld9
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld9", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld9", value); }
        }

        public static string FeldFreifeld10
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld10", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".MarkenImport.FeldZuordnung", "freifeld10", value); }
        }
    }
}
