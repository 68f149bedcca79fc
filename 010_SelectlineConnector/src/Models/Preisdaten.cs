/*
 * Holds one price row with no logic; Menge, Preis and Kalkulationswert are nullable decimals and
 * BisDatum a nullable date, so a missing value stays null rather than zero.
 */
using System;

namespace SelectlineConnector.Models
{
    /// <summary>
    /// Eine Zeile der SelectLine-Preistabelle ARPREIS.
    /// </summary>
    public class Preisdaten
    {
        public string Artikelnummer { get; set; }
        public string Preistyp { get; set; }
        public string TypNummer { get; set; }
        public decimal? Menge { get; set; }
        public DateTime? BisDatum { get; set; }
        public decimal? Preis { get; set; }
        public string Mengenstaffel { get; set; }
        public decimal? Kalkulationswert { get; set; }
    }
}
