/*
 * Adds an ordered quantity, as a decimal, and a note to the base article.
 */
namespace GenerischerConnectorFuerShops.Models
{
    public class GenerischerArtikelBestellung : GenerischerArtikel
    {
        public decimal Anzahl { get; set; }
        public string Notiz { get; set; }
    }
}
