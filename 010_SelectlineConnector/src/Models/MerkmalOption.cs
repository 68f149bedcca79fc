namespace SelectlineConnector.Models
{
    /// <summary>
    /// Eine Ausprägung (MERKMALD) eines Merkmals einer Variante.
    /// </summary>
    public class MerkmalOption
    {
        public string Bezeichnung { get; set; }
    }
}
