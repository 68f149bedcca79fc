namespace SelectlineConnector.Models
{
    /// <summary>
    /// Ein Hersteller aus der SelectLine-Tabelle Liefer.
    /// </summary>
    public class Lieferant
    {
        public string Herstellernummer { get; set; }
        public string Name { get; set; }
    }
}
