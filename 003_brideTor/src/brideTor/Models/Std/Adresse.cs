/*
 * Maps one row of the std.adressen table onto an object for Dapper, covering person name, e-mail,
 * phone, company, packstation and postal address as string columns. Each string property keeps a
 * private backing field and routes every assigned value through MaxStr with a fixed limit before
 * storing it. Dapper fills objects through these setters, so the limit applies both to values set
 * in code and to values read from the table. Only the key and the two timestamps are not strings.
 */
using Dapper;
using System;

namespace brideTor.Models.Std
{
    /// <summary>
    /// Table and schema must match the database, because Dapper builds its SQL from them and from
    /// the Column names below, not from the C# property names.
    /// </summary>
    [Table("adressen", Schema = "std")]
    public class Adresse
    {
        /// <summary>
        /// Key marks the primary key column that is used to find the row on update and delete.
        /// </summary>
        [Column("id"), Key()]
        public Int64 Id { get; set; }

        /// <summary>
        /// ReadOnly(true) keeps these two timestamps out of inserts and updates, so they only ever
        /// carry what was read from the row.
        /// </summary>
        [Column("erstellt_am"), ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am"), ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }

        private string titel = default;
        [Column("titel")]
        public string Titel { get { return titel; } set { titel = value.MaxStr(100); } }

        private string anrede = default;
        [Column("anrede")]
        public string Anrede { get { return anrede; } set { anrede = value.MaxStr(100); } }

        private string vorname = default;
        [Column("vorname")]
        public string Vorname { get { return vorname; } set { vorname = value.MaxStr(100); } }

        private string nachname = default;
        [Column("nachname")]
        public string Nachname { get { return nachname; } set { nachname = value.MaxStr(100); } }

        private string email = default;
        [Column("email")]
        public string EMail { get { return email; } set { email = value.MaxStr(100); } }

        private string telefon = default;
        [Column("telefon")]
        public string Telefon { get { return telefon; } set { telefon = value.MaxStr(100); } }

        private string firma = default;
        [Column("firma")]
        public string Firma { get { return firma; } set { firma = value.MaxStr(100); } }

        private string zusatz = default;
        [Column("zusatz")]
        public string Zusatz { get { return zusatz; } set { zusatz = value.MaxStr(100); } }

        private string dhlPackstationNummer = default;
        [Column("dhl_packstation_nummer")]
        public string DhlPackstationNummer { get { return dhlPackstationNummer; } set { dhlPackstationNummer = value.MaxStr(100); } }

        private string dhlPackstationKundenNummer = default;
        [Column("dhl_packstation_kundennummer")]
        public string DhlPackstationKundenNummer { get { return dhlPackstationKundenNummer; } set { dhlPackstationKundenNummer = value.MaxStr(100); } }

        private string kontakt = default;
        [Column("kontakt")]
        public string Kontakt { get { return kontakt; } set { kontakt = value.MaxStr(100); } }

        private string strasse = default;
        [Column("strasse")]
        public string Strasse { get { return strasse; } set { strasse = value.MaxStr(100); } }

        /// <summary>
        /// Hausnummer and Plz use a limit of 10 instead of the 100 used by most fields here.
        /// </summary>
        private string hausnummer = default;
        [Column("hausnummer")]
        public string Hausnummer { get { return hausnummer; } set { hausnummer = value.MaxStr(10); } }

        private string plz = default;
        [Column("plz")]
        public string Plz { get { return plz; } set { plz = value.MaxStr(10); } }

        private string stadt = default;
        [Column("stadt")]
        public string Stadt { get { return stadt; } set { stadt = value.MaxStr(100); } }

        private string land = default;
        [Column("land")]
        public string Land { get { return land; } set { land = value.MaxStr(100); } }

        /// <summary>
        /// A limit of 3, the shortest in this class.
        /// </summary>
        private string landIso3 = default;
        [Column("land_iso3")]
        public string LandIso3 { get { return landIso3; } set { landIso3 = value.MaxStr(3); } }
    }
}
