/*
 * Holds one article row as plain properties with no logic of its own. Text and codes are strings,
 * while amounts, dates and flags use nullable types so that a missing value can stay null.
 */
using System;

namespace SelectlineConnector.Models
{
    /// <summary>
    /// Ein Artikel aus der SelectLine-Tabelle ART (mit Hersteller, Lieferant und Langtext), wie ihn die Artikel-Abfrage
    /// des Imports liefert. Info1 bis Info20 füllt das Selectline-Skript (z.B. aus den Freifeldern), der Import übernimmt
    /// sie in Info_1 bis Info_20 des zaltetix-Artikels.
    /// </summary>
    public class Artikel
    {
        /// <summary>
        /// ART_ID is a plain int, so an unset id reads as 0 rather than null.
        /// </summary>
        public int ART_ID { get; set; }
        public string Artikelnummer { get; set; }
        public string Artikelgruppe { get; set; }
        public string EANNummer { get; set; }
        public string SSVerkauf { get; set; }
        public string Bezeichnung { get; set; }
        public string Zusatz { get; set; }
        public string Matchcode { get; set; }
        public string Mengeneinheit { get; set; }
        public string Preismengeneinheit { get; set; }
        /// <summary>
        /// The nullable decimals let a missing factor, unit or weight stay null instead of becoming
        /// 0.
        /// </summary>
        public decimal? Preismengenfaktor { get; set; }
        public string Preisverweis { get; set; }
        public decimal? Preiseinheit { get; set; }
        public decimal? Gewicht { get; set; }
        public string Herstellername { get; set; }
        public string Herstellernummer { get; set; }
        public string Lieferantenname { get; set; }
        public string Lieferantennummer { get; set; }
        /// <summary>
        /// Lieferant is a separate string, apart from the supplier's name and number above.
        /// </summary>
        public string Lieferant { get; set; }
        public string HstArtikelnummer { get; set; }
        public string FreierText1 { get; set; }
        public string FreierText2 { get; set; }
        public decimal? FreieZahl1 { get; set; }
        public decimal? FreieZahl2 { get; set; }
        public decimal? FreieZahl3 { get; set; }
        public decimal? FreieZahl4 { get; set; }
        public DateTime? FreiesDatum1 { get; set; }
        public DateTime? FreiesDatum2 { get; set; }
        /// <summary>
        /// The nullable flags have three states: true, false, or null when no value was set.
        /// </summary>
        public bool? FreiesKennzeichen1 { get; set; }
        public bool? FreiesKennzeichen2 { get; set; }
        public bool? FreiesKennzeichen3 { get; set; }
        public bool? FreiesKennzeichen4 { get; set; }
        public bool? ShopAktiv { get; set; }
        public bool? Rabattfaehig { get; set; }
        public bool? Inaktiv { get; set; }
        public string Langtext { get; set; }

        /// <summary>
        /// The twenty info fields are all strings and start out null until the script assigns them.
        /// </summary>
        public string info1 { get; set; }
        public string info2 { get; set; }
        public string info3 { get; set; }
        public string info4 { get; set; }
        public string info5 { get; set; }
        public string info6 { get; set; }
        public string info7 { get; set; }
        public string info8 { get; set; }
        public string info9 { get; set; }
        public string info10 { get; set; }
        public string info11 { get; set; }
        public string info12 { get; set; }
        public string info13 { get; set; }
        public string info14 { get; set; }
        public string info15 { get; set; }
        public string info16 { get; set; }
        public string info17 { get; set; }
        public string info18 { get; set; }
        public string info19 { get; set; }
        public string info20 { get; set; }
    }
}
