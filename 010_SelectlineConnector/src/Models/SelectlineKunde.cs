/*
 * Maps one customer row for the Dapper CRUD helpers. [Table] gives dbo.KUNDEN, and [Key] makes
 * Nummer the column that Get, Update and Delete match on.
 */
using Dapper;

namespace SelectlineConnector.Models
{
    /// <summary>
    /// Ein Kunde in der SelectLine-Tabelle KUNDEN, Schlüssel ist die Kundennummer.
    /// </summary>
    [Table("KUNDEN", Schema = "dbo")]
    public class SelectlineKunde
    {
        /// <summary>
        /// Because the key is a string, Insert writes Nummer with the other columns and returns
        /// null, since only int or long keys count as generated.
        /// </summary>
        [Key]
        public string Nummer { get; set; }
        public string Email { get; set; }
        public string Anrede { get; set; }
        public string Firma { get; set; }
        public string Strasse { get; set; }
        public string Ort { get; set; }
        public string PLZ { get; set; }
        public string Titel { get; set; }
        public string Name { get; set; }
        public string Vorname { get; set; }
        public string Telefon1 { get; set; }
        public string Zusatz { get; set; }
        public string Land { get; set; }
    }
}
