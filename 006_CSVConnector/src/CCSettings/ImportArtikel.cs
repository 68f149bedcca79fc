/*
 * Static properties here read and write the article-import settings as text through Option, in
 * three sections built from Allgemein.ModulKennungOptionen plus ".ArtikelImport.Datei",
 * ".ArtikelImport.Skripte" or ".ArtikelImport.FeldZuordnung". Each getter and its setter use the
 * same section and key, so the key a setter writes is the one the matching getter asks for.
 * Nothing is cached here: every get or set calls Option again. Only MinGroesseDatei and
 * DateiStandLetzterImport convert their text, and each falls back to a fixed value when the
 * conversion throws. All other properties pass strings through unchanged.
 */
using System;
using brideTor;

namespace CSVConnector.CCSettings
{
    /// <summary>
    /// Being static, the class has no instance state: every caller reaches the same settings as
    /// ImportArtikel.X, and the only shared state is whatever Option holds behind these calls.
    /// </summary>
    static class ImportArtikel
    {
        #region Datei
        /// <summary>
        /// Name der CSV-Datei mit den Artikel-Daten
        /// </summary>
        public static string ImportDatei
        {
            // The section string is rebuilt on each access from Allgemein.ModulKennungOptionen, so
            // a different value there moves every property of this class to other sections at
            // once.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "name"); }
            // The name is handed on without checks or trimming, so an empty or invalid file name
            // is not rejected here; code that opens the file has to deal with that.
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "name", value); }
        }
        /// <summary>
        /// Trennzeichen der CSV-Datei
        /// </summary>
        public static string Trenner
        {
            // Kept as a string rather than a char, so a separator of several characters, or an
            // empty one, is not refused here; how the text is split is left to the code that reads
            // the file.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "trenner"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "trenner", value); }
        }
        /// <summary>
        /// Kopfzeile in der CSV-Datei?
        /// </summary>
        public static string Kopfzeile
        {
            // Typed as string, not bool: this class does not interpret the value, so the consuming
            // code decides which texts mean that a header row is present.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "kopfzeile"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "kopfzeile", value); }
        }
        /// <summary>
        /// Minimale Größe der Import-Datei, sonst Fehler!
        /// </summary>
        public static int MinGroesseDatei
        {
            get
            {
                // Unlike the plain string properties, this getter passes "50" as a third argument
                // to LeseOption, the same number the catch below falls back to.
                int grOut;
                string grIn = Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "mingroesse", "50");

                // Convert.ToInt32 parses with the current culture: "120" gives 120, while "abc"
                // throws FormatException and "9999999999" throws OverflowException, and both of
                // those reach the catch and give 50. A null string does not throw and converts to
                // 0, so only present but unparsable text takes the fallback.
                try { grOut = Convert.ToInt32(grIn); }
                catch { grOut = 50; }

                return grOut;
            }
            // The int is written with ToString(), so -5 is stored as "-5" and read back as -5;
            // neither direction checks the range, so a zero or negative minimum size is accepted
            // as it is.
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "mingroesse", value.ToString()); }
        }
        /// <summary>
        /// Alte Importdatei?
        /// </summary>
        public static DateTime DateiStandLetzterImport
        {
            get
            {
                DateTime zeitpunktOut;
                // The default handed to LeseOption here is the empty string, which
                // Convert.ToDateTime cannot parse.
                string zeitpunktIn = Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "letzter_stand_importdatei", "");

                // An empty or unparsable text makes Convert.ToDateTime throw FormatException, and
                // the catch maps it to DateTime.MinValue; a null string also yields MinValue,
                // without throwing. Either way the getter returns MinValue instead of failing.
                try { zeitpunktOut = Convert.ToDateTime(zeitpunktIn); }
                catch { zeitpunktOut = DateTime.MinValue; }

                return zeitpunktOut;
            }
            // DateTime.ToString() writes the value in the current culture's general format, which
            // has no fraction of a second, and the getter parses it with the current culture. So a
            // value read back can be up to a second earlier than the one set, and the round trip
            // depends on the culture being the same at write and read time.
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Datei", "letzter_stand_importdatei", value.ToString()); }
        }
        #endregion
        #region Skripte
        /// <summary>
        /// Script im CSV-Format
        /// </summary>
        public static string ScriptCSV
        {
            // The script is kept only as text under key "csv"; this class neither compiles nor
            // checks it, so a broken script is stored as freely as a working one.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Skripte", "csv"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Skripte", "csv", value); }
        }
        /// <summary>
        /// Script im ZALTETIX-Format
        /// </summary>
        public static string ScriptY42
        {
            // The key name is "zaltetix" even though the property is called ScriptY42. Renaming the
            // key would separate the property from scripts already stored.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Skripte", "zaltetix"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.Skripte", "zaltetix", value); }
        }
        #endregion
        #region FeldZuordnung
        /// <summary>
        /// Name des Feldes, das den eindeutigen Wert beinhaltet, um die Artikel bei einer zweiten Datei zu matchen
        /// </summary>
        public static string FeldImportKennung
        {
            // The properties from here to the end all store plain strings under their own key in
            // the ".ArtikelImport.FeldZuordnung" section. What each value means for the import is
            // decided by the code that reads it, not here.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "import_kennung"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "import_kennung", value); }
        }
        /// <summary>
        /// GTIN
        /// </summary>
        public static string FeldGtin
        {
            // No default argument is passed here, unlike in MinGroesseDatei, so an unset mapping
            // comes back as whatever LeseOption returns without one.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gtin"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gtin", value); }
        }
        /// <summary>
        /// Eigene Artikelnummer
        /// </summary>
        public static string FeldArtikelNummer
        {
            // The keys are lowercase with underscores ("artikel_nummer") and do not follow the
            // property names, so looking for a stored value means searching for the key string,
            // not the property name.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "artikel_nummer"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "artikel_nummer", value); }
        }
        /// <summary>
        /// Bezeichnung
        /// </summary>
        public static string FeldBezeichnung
        {
            // Each mapping has its own key, so setting FeldBezeichnung leaves FeldZusatz and
            // FeldLangtext as they were.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "bezeichnung"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "bezeichnung", value); }
        }
        /// <summary>
        /// Zusatz
        /// </summary>
        public static string FeldZusatz
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "zusatz"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "zusatz", value); }
        }
        /// <summary>
        /// Langtext
        /// </summary>
        public static string FeldLangtext
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "langtext"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "langtext", value); }
        }
        /// <summary>
        /// Kennung für die Zuordnung zur Marke
        /// </summary>
        public static string FeldKennungMarke
        {
            // The brand and main supplier mappings store only text; no brand or supplier is looked
            // up or checked here.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "kennung_marke"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "kennung_marke", value); }
        }
        /// <summary>
        /// Kennung für die Zuordnung zum Hauptlieferanten
        /// </summary>
        public static string FeldKennungHauptlieferant
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "kennung_hauptlieferant"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "kennung_hauptlieferant", value); }
        }
        /// <summary>
        /// Rabattsperre
        /// </summary>
        public static string FeldRabattSperre
        {
            // Rabattsperre and Bonusfähig are flag-like settings but stay strings here, so any
            // true or false reading of them happens in the consuming code.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "rabattsperre"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "rabattsperre", value); }
        }
        /// <summary>
        /// Bonusfähig
        /// </summary>
        public static string FeldBonusFaehig
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "bonusfaehig"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "bonusfaehig", value); }
        }
        /// <summary>
        /// Verkaufseinheit
        /// </summary>
        public static string FeldVerkaufsEinheit
        {
            // The sales unit and the weight are stored as text under "verkaufseinheit" and
            // "gewicht"; nothing here parses a unit or a number.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "verkaufseinheit"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "verkaufseinheit", value); }
        }
        /// <summary>
        /// Gewicht
        /// </summary>
        public static string FeldGewicht
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gewicht"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gewicht", value); }
        }
        /// <summary>
        /// Preis
        /// </summary>
        public static string FeldPreis
        {
            // Prices are stored as text, not parsed like MinGroesseDatei, so a value such as
            // "12,50" is passed on unchanged whatever the culture.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "preis"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "preis", value); }
        }
        /// <summary>
        /// Originalpreis
        /// </summary>
        public static string FeldOriginalPreis
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "originalpreis"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "originalpreis", value); }
        }
        /// <summary>
        /// MwSt
        /// </summary>
        public static string FeldMwSt
        {
            // The VAT mapping is stored under the key "mwst" and, like the prices, is kept only as
            // text.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "mwst"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "mwst", value); }
        }
        /// <summary>
        /// Grundpreis - Menge
        /// </summary>
        public static string FeldGpMenge
        {
            // FeldGpMenge, FeldGpBezug and FeldGpEinheit share the "gp_" key prefix and together
            // describe the base price, yet each is stored on its own, so a caller that changes one
            // has to set the others itself.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gp_menge"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gp_menge", value); }
        }
        /// <summary>
        /// Grundpreis - Bezug
        /// </summary>
        public static string FeldGpBezug
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gp_bezug"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gp_bezug", value); }
        }
        /// <summary>
        /// Grundpreis - Einheit
        /// </summary>
        public static string FeldGpEinheit
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gp_einheit"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "gp_einheit", value); }
        }
        /// <summary>
        /// Varianten von ID
        /// </summary>
        public static string FeldVariantVonId
        {
            // The keys "variant_von_id" and "varianten" are separate entries, so both variant
            // mappings can be set or left empty independently of each other.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "variant_von_id"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "variant_von_id", value); }
        }
        /// <summary>
        /// Varianten für ein Gespeichert werden sollen
        /// </summary>
        public static string FeldVarianten
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "varianten"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "varianten", value); }
        }
        /// <summary>
        /// Info1
        /// </summary>
        public static string FeldInfo1
        {
            // FeldInfo1 to FeldInfo10 follow one pattern, with keys "info1" to "info10" and the
            // digit appended without a separator, so "info1" and "info10" are distinct keys.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info1"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info1", value); }
        }
        /// <summary>
        /// Info2
        /// </summary>
        public static string FeldInfo2
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info2"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info2", value); }
        }
        /// <summary>
        /// Info3
        /// </summary>
        public static string FeldInfo3
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info3"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info3", value); }
        }
        /// <summary>
        /// Info4
        /// </summary>
        public static string FeldInfo4
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info4"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info4", value); }
        }
        /// <summary>
        /// Info5
        /// </summary>
        public static string FeldInfo5
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info5"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info5", value); }
        }
        /// <summary>
        /// Info6
        /// </summary>
        public static string FeldInfo6
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info6"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info6", value); }
        }
        /// <summary>
        /// Info7
        /// </summary>
        public static string FeldInfo7
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info7"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info7", value); }
        }
        /// <summary>
        /// Info8
        /// </summary>
        public static string FeldInfo8
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info8"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info8", value); }
        }
        /// <summary>
        /// Info9
        /// </summary>
        public static string FeldInfo9
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info9"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info9", value); }
        }
        /// <summary>
        /// Info10
        /// </summary>
        public static string FeldInfo10
        {
            // This is the last numbered info key; there is no indexed access, so an eleventh field
            // needs a new property with its own key string.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info10"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "info10", value); }
        }
        /// <summary>
        /// Bestand
        /// </summary>
        public static string FeldBestand
        {
            // Stock and minimum stock are stored as text under "bestand" and "mindestbestand" and
            // are not converted to numbers here.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "bestand"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "bestand", value); }
        }
        /// <summary>
        /// Mindestbestand
        /// </summary>
        public static string FeldMindestBestand
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "mindestbestand"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "mindestbestand", value); }
        }
        /// <summary>
        /// Kennung Warengruppe
        /// </summary>
        public static string FeldWarengruppe
        {
            // Like the brand and supplier mappings, the product group and packaging unit mappings
            // hold an identifier as text only.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "warengruppe"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "warengruppe", value); }
        }
        /// <summary>
        /// Kennung Verpackungs-Einheit
        /// </summary>
        public static string FeldVerpackungsEinheit
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "verpackungseinheit"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "verpackungseinheit", value); }
        }
        /// <summary>
        /// Freifeld #1
        /// </summary>
        public static string FeldFreifeld1
        {
            // FeldFreifeld1 to FeldFreifeld10 use keys "freifeld1" to "freifeld10", built like the
            // info keys, so each free field has its own stored value.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld1"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld1", value); }
        }
        /// <summary>
        /// Freifeld #2
        /// </summary>
        public static string FeldFreifeld2
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld2"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld2", value); }
        }
        /// <summary>
        /// Freifeld #3
        /// </summary>
        public static string FeldFreifeld3
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld3"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld3", value); }
        }
        /// <summary>
        /// Freifeld #4
        /// </summary>
        public static string FeldFreifeld4
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld4"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld4", value); }
        }
        /// <summary>
        /// Freifeld #5
        /// </summary>
        public static string FeldFreifeld5
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld5"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld5", value); }
        }
        /// <summary>
        /// Freifeld #6
        /// </summary>
        public static string FeldFreifeld6
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld6"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld6", value); }
        }
        /// <summary>
        /// Freifeld #7
        /// </summary>
        public static string FeldFreifeld7
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld7"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld7", value); }
        }
        /// <summary>
        /// Freifeld #8
        /// </summary>
        public static string FeldFreifeld8
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld8"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld8", value); }
        }
        /// <summary>
        /// Freifeld #9
        /// </summary>
        public static string FeldFreifeld9
        {
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld9"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld9", value); }
        }
        /// <summary>
        /// Freifeld #10
        /// </summary>
        public static string FeldFreifeld10
        {
            // "freifeld10" is the last key in the FeldZuordnung section written by this class; a
            // new mapping needs another property with its own key string.
            get { return Option.LeseOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld10"); }
            set { Option.SchreibeOption($"{Allgemein.ModulKennungOptionen}.ArtikelImport.FeldZuordnung", "freifeld10", value); }
        }
        #endregion
    }
}
