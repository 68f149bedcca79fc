/*
 * Exposes the supplier import settings as static properties, each of which reads or writes one
 * option through brideTor.Option and holds no state of its own. The section is
 * Allgemein.ModulKennungOptionen plus a suffix, and the key picks the value. Three suffixes are
 * used: .Datei for the file settings, .Skripte for the scripts and .FeldZuordnung for the field
 * mappings. String getters pass an empty default. The int and DateTime getters convert the stored
 * text and substitute a fixed value when conversion throws.
 */
using System;

namespace CSVConnector.CCSettings
{
    internal static class ImportLieferanten
    {
        /// <summary>
        /// Stored under key "name" in .LieferantenImport.Datei. FeldName uses the same key "name"
        /// but in .FeldZuordnung, so only the section suffix keeps the two values apart.
        /// </summary>
        public static string ImportDatei
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "name", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "name", value); }
        }

        public static string Trenner
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "trenner", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "trenner", value); }
        }


        public static string Kopfzeile
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "kopfzeile", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "kopfzeile", value); }
        }

        /// <summary>
        /// The setter stores value.ToString() and the getter parses it back, so any int
        /// round-trips, including 0 and negative numbers. No range check is applied in either
        /// direction.
        /// </summary>
        public static int MinGroesseDatei
        {
            get
            {
                int erg;
                // The default "10" equals the catch fallback below, so the default text and an
                // unparsable value both end at 10.
                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "mingroesse", "10");
                try
                {
                    // Convert.ToInt32 returns 0 for null. It throws FormatException for text such
                    // as "" or "abc", and OverflowException for "3000000000". Both exceptions are
                    // caught, so stored "abc" yields 10.
                    erg = Convert.ToInt32(wert);
                }
                catch (Exception)
                {
                    erg = 10;
                }
                return erg;
            }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "mingroesse", value.ToString()); }
        }

        /// <summary>
        /// The getter returns DateTime.MinValue when the stored text cannot be converted, so
        /// callers can compare against MinValue to tell that no usable value is stored.
        /// </summary>
        public static DateTime DateiStandLetzterImport
        {
            get
            {
                DateTime erg;
                // Unlike MinGroesseDatei, the default here is "". Convert.ToDateTime cannot parse
                // "", so if the default comes back, the catch produces MinValue.
                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "letzter_stand_importdatei", "");
                try
                {
                    // Parses with the current culture, matching the setter's value.ToString().
                    // Text written under one culture may fail to parse, or yield a different date,
                    // under another culture.
                    erg = Convert.ToDateTime(wert);
                }
                catch (Exception)
                {
                    erg = DateTime.MinValue;
                }

                return erg;
            }

            // DateTime.ToString() in the general format drops fractional seconds, so the value
            // read back is truncated to whole seconds. An exact comparison with the original
            // DateTime can therefore differ.
            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Datei", "letzter_stand_importdatei", value.ToString()); }
        }
        /// <summary>
        /// The .LieferantenImport.Skripte section holds each script under its own key. This one
        /// uses "csv" with an empty default.
        /// </summary>
        public static string ScriptCSV
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Skripte", "csv", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Skripte", "csv", value); }
        }

        /// <summary>
        /// The property name and the key differ. Renaming the key "zaltetix" would leave values
        /// already stored under it unread.
        /// </summary>
        public static string ScriptY42
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Skripte", "zaltetix", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Skripte", "zaltetix", value); }
        }

        /// <summary>
        /// All field mapping properties share the .FeldZuordnung section and differ only by key,
        /// each with an empty default.
        /// </summary>
        public static string FeldImportKennung
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "import_kennung", ""); }

            set
            {
                brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "import_kennung", value);
            }
        }

        public static string FeldName
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "name", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "name", value); }
        }

        /// <summary>
        /// Only the supplier settings have the kennung_marke key; ImportMarken has no counterpart.
        /// </summary>
        public static string FeldKennungMarke
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "kennung_marke", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "kennung_marke", value); }
        }


        /// <summary>
        /// FeldFreifeld1 to FeldFreifeld10 use keys freifeld1 to freifeld10, without zero padding.
        /// Each key is spelled out in both accessors, so adding a field means a new property with
        /// both strings written out.
        /// </summary>
        public static string FeldFreifeld1
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld1", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld1", value); }
        }

        public static string FeldFreifeld2
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld2", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld2", value); }
        }

        public static string FeldFreifeld3
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld3", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld3", value); }
        }

        public static string FeldFreifeld4
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld4", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld4", value); }
        }

        public static string FeldFreifeld5
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld5", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld5", value); }
        }

        public static string FeldFreifeld6
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld6", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld6", value); }
        }


        public static string FeldFreifeld7
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld7", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld7", value); }
        }

        public static string FeldFreifeld8
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld8", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld8", value); }
        }

        public static string FeldFreifeld9
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld9", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld9", value); }
        }

        public static string FeldFreifeld10
        {
            get { return brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld10", ""); }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.FeldZuordnung", "freifeld10", value); }
        }
    }
}
