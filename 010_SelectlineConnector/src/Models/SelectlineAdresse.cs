/*
 * Holds one address row of the SelectLine table dbo.ADRESSEN as plain settable strings. The
 * [Table] attribute names that table and schema, so the Dapper CRUD helpers can build their SQL
 * from these property names as columns.
 */
using Dapper;

namespace SelectlineConnector.Models
{
    /// <summary>
    /// Eine Zusatzadresse in SelectLine (hier die Lieferadresse eines Belegs, Adresstyp "Q" + Belegtyp + Belegnummer).
    /// </summary>
    [Table("ADRESSEN", Schema = "dbo")]
    public class SelectlineAdresse
    {
        public string Adresstyp { get; set; }
        public string Anrede { get; set; }
        public string EMail { get; set; }
        public string Firma { get; set; }
        public string Land { get; set; }
        public string Name { get; set; }
        public string Ort { get; set; }
        public string PLZ { get; set; }
        public string Strasse { get; set; }
        public string Telefon { get; set; }
        public string Titel { get; set; }
        public string Vorname { get; set; }
        public string Zusatz { get; set; }
    }
}
