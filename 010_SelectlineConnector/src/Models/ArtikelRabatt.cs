namespace SelectlineConnector.Models
{
    /// <summary>
    /// Eine Rabattstaffel aus MENGRABP: Rabatt wert ab der Menge abMenge.
    /// </summary>
    public class ArtikelRabatt
    {
        public float abMenge { get; set; }
        public float wert { get; set; }
    }
}
