using System;

namespace SelectlineConnector.Models
{
    /// <summary>
    /// Ein Staffelpreis aus ARPREIS: Preis ab der Menge mengeBis.
    /// </summary>
    public class ArtikelPreis
    {
        public float mengeBis { get; set; }
        public float preis { get; set; }
        public DateTime? VonDatum { get; set; }
    }
}
