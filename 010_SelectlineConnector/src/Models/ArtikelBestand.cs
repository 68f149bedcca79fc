namespace SelectlineConnector.Models
{
    /// <summary>
    /// Summe der Lagerbestände eines Artikels (SL_vLagerbestand); ohne Lagerzeilen leer.
    /// </summary>
    public class ArtikelBestand
    {
        public decimal? Bestand { get; set; }
    }
}
