/*
 * Maps one order line of std.bestellpositionen: the ids of its order and article, text copies of
 * the article's import keys, brand, number and name, plus quantity, price and VAT. Most of the
 * class is shipping, tracking and payment data held twice, once for the WWS side and once for the
 * MP side. Each of those values is paired with a nullable geaendert_am timestamp of its own.
 */
using Dapper;
using System;

namespace brideTor.Models.Std
{
    [Table("bestellpositionen", Schema = "std")]
    public class Bestellposition
    {
        [Column("id"), Key()]
        public Int64 Id { get; set; }

        [Column("erstellt_am"), ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am"), ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }

        /// <summary>
        /// IdBestellung and IdArtikel are non-nullable, so a line always carries both ids, with 0
        /// if they were never set.
        /// </summary>
        [Column("id_bestellung")]
        public Int64 IdBestellung { get; set; }

        [Column("id_artikel")]
        public Int64 IdArtikel { get; set; }

        /// <summary>
        /// The article's import keys, brand, number and name are stored on the line itself as text,
        /// with a limit of 50 for the keys and 100 for the rest.
        /// </summary>
        private string artikelImportKennung = default;
        [Column("artikel_import_kennung")]
        public string ArtikelImportKennung { get { return artikelImportKennung; } set { artikelImportKennung = value.MaxStr(50); } }

        private string artikelImportId = default;
        [Column("artikel_import_id")]
        public string ArtikelImportId { get { return artikelImportId; } set { artikelImportId = value.MaxStr(50); } }

        private string artikelMarke = default;
        [Column("artikel_marke")]
        public string ArtikelMarke { get { return artikelMarke; } set { artikelMarke = value.MaxStr(100); } }

        private string artikelNummer = default;
        [Column("artikel_nummer")]
        public string ArtikelNummer { get { return artikelNummer; } set { artikelNummer = value.MaxStr(100); } }

        private string artikelBezeichnung = default;
        [Column("artikel_bezeichnung")]
        public string ArtikelBezeichnung { get { return artikelBezeichnung; } set { artikelBezeichnung = value.MaxStr(100); } }

        [Column("anzahl")]
        public decimal Anzahl { get; set; }

        [Column("preis")]
        public decimal Preis { get; set; }

        /// <summary>
        /// MwStId and MwSatz are kept on the line; MwSatz is its own decimal, separate from the
        /// article's Steuersatz property.
        /// </summary>
        [Column("mwst_id")]
        public Int64 MwStId { get; set; }

        [Column("mwst_satz")]
        public decimal MwSatz { get; set; }

        /// <summary>
        /// InWWSExportiertAm is nullable, while InWWsVerarbeitet is a plain Int32 that starts at 0.
        /// </summary>
        [Column("in_wws_exportiert_am")]
        public DateTime? InWWSExportiertAm { get; set; }

        [Column("in_wws_verarbeitet")]
        public Int32 InWWsVerarbeitet { get; set; } = 0;

        /// <summary>
        /// From here on, each shipping, tracking and payment value comes in a WWS and an MP
        /// variant, each followed by a nullable geaendert_am column. Setting a value does not touch
        /// its timestamp, which has to be assigned separately.
        /// </summary>
        [Column("versendet_am_wws")]
        public DateTime? VersendetAm_WWS { get; set; }

        [Column("versendet_am_wws_geaendert_am")]
        public DateTime? VersendetAm_WWS_geaendertAm { get; set; }

        [Column("versendet_am_mp")]
        public DateTime? VersendetAm_MP { get; set; }

        [Column("versendet_am_mp_geaendert_am")]
        public DateTime? VersendetAm_MP_geaendertAm { get; set; }

        /// <summary>
        /// Carrier names and tracking texts allow 255 characters, the largest limit in this class.
        /// </summary>
        private string versendetMit_WWS = default;
        [Column("versendet_mit_wws")]
        public string VersendetMit_WWS { get { return versendetMit_WWS; } set { versendetMit_WWS = value.MaxStr(255); } }

        [Column("versendet_mit_wws_geaendert_am")]
        public DateTime? VersendetMit_WWS_geaendertAm { get; set; }

        private string versendetMit_MP = default;
        [Column("versendet_mit_mp")]
        public string VersendetMit_MP { get { return versendetMit_MP; } set { versendetMit_MP = value.MaxStr(255); } }

        [Column("versendet_mit_mp_geaendert_am")]
        public DateTime? VersendetMit_MP_geaendert_am { get; set; }

        private string tracking_WWS = default;
        [Column("tracking_wws")]
        public string Tracking_WWS { get { return tracking_WWS; } set { tracking_WWS = value.MaxStr(255); } }

        [Column("tracking_wws_geaendert_am")]
        public DateTime? Tracking_WWS_geaendertAm { get; set; }

        private string tracking_MP = default;
        [Column("tracking_mp")]
        public string Tracking_MP { get { return tracking_MP; } set { tracking_MP = value.MaxStr(255); } }

        [Column("tracking_mp_geaendert_am")]
        public DateTime? Tracking_MP_geaendertAm { get; set; }

        [Column("bezahlt_am_wws")]
        public DateTime? BezahltAm_WWS { get; set; }

        [Column("bezahlt_am_wws_geaendert__am")]
        public DateTime? BezahltAm_WWS_geaendertAm { get; set; }

        [Column("bezahlt_am_mp")]
        public DateTime? BezahltAm_MP { get; set; }

        [Column("bezahlt_am_mp_geaendert_am")]
        public DateTime? BezahltAm_MP_geaendertAm { get; set; }
    }
}
