/*
 * Adds export data to the base article: description, extra text, stock, reference price, group
 * key, manufacturer number, delivery time, optional shipping cost and currency. BearbeiteArtikel
 * scripts receive this object and return it.
 */
namespace GenerischerConnectorFuerShops.Models
{
    public class GenerischerArtikelExport : GenerischerArtikel
    {
        public string Beschreibung { get; set; }
        public string Zusatz { get; set; }
        public decimal Bestand { get; set; }
        public decimal ReferenzPreis { get; set; }
        public string ArtikelgruppeKennung { get; set; }
        public string ArtikelnummerHersteller { get; set; }
        public string Lieferzeit { get; set; }
        public decimal? Versandkosten { get; set; }
        public string Waehrung { get; set; }
    }
}
