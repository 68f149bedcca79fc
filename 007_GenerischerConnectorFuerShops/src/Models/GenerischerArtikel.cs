/*
 * Holds the article fields shared by the order and export models: ZaltetixId, article number,
 * GTIN, name, price and VAT, with VAT stored as a string.
 */
namespace GenerischerConnectorFuerShops.Models
{
    public class GenerischerArtikel
    {
        public string ZaltetixId { get; set; }
        public string ArtikelNummer { get; set; }
        public string GTIN { get; set; }
        public string Bezeichnung { get; set; }
        public decimal Preis { get; set; }
        public string MwSt { get; set; }
    }
}
