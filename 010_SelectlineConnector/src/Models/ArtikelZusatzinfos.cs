namespace SelectlineConnector.Models
{
    /// <summary>
    /// Ergebnis der eigenen SQL-Abfrage (Option SelectlineConnector.ZusatzfelderSql, Parameter @ArtikelId) je Artikel.
    /// </summary>
    public class ArtikelZusatzinfos
    {
        public decimal? mindestbestand { get; set; }
    }
}
