namespace SelectlineConnector.Models
{
    /// <summary>
    /// Ein Merkmal (MERKMAL) eines Artikels.
    /// </summary>
    public class Merkmal
    {
        public string Bezeichnung { get; set; }
    }
}
