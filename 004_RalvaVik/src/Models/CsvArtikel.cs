/*
 * Holds one CSV article row entirely as strings, with no parsing or checks, so prices, tax, dates
 * and the stock flag stay text; the stock script compiled in Script receives one as its csvDaten
 * parameter.
 */
namespace RalvaVik.Models
{
    public class CsvArtikel
    {
        public string Hersteller { get; set; }
        public string HerstellerArtNr { get; set; }
        public string DraneRoArtNr { get; set; }
        public string Massstab { get; set; }
        public string Bezeichnung { get; set; }
        public string GTIN { get; set; }
        public string EKNetto { get; set; }
        public string AngebotsPreis { get; set; }
        public string UVP { get; set; }
        public string USt { get; set; }
        public string Verkaufseinheit { get; set; }
        public string Hinweis { get; set; }
        public string Erscheinungsdatum { get; set; }
        public string AufLager { get; set; }
        public string StandVom { get; set; }
    }
}
