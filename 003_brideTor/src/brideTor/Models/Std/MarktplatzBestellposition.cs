/*
 * Maps one line item of a marketplace order to the table std.marktplaetze_bestellpositionen
 * through Dapper attributes, with one property per column. Plain properties pass straight through.
 * Each string property has a private backing field, and its setter passes every assigned value
 * through MaxStr with that column's limit before storing it.
 */
using Dapper;
using System;

namespace brideTor.Models.Std
{
    [Table("marktplaetze_bestellpositionen", Schema = "std")]
    public class MarktplatzBestellposition
    {

        [Column("id"), Key]
        public Int64 Id { get; set; }

        /// <summary>
        /// Both timestamps carry ReadOnly(true), so the Dapper mapping reads them but leaves them
        /// out of inserts and updates.
        /// </summary>
        [Column("erstellt_am"), ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am"), ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }


        [Column("id_bestellung")]
        public long IdBestellung { get; set; }

        [Column("id_artikel")]
        public long IdArtikel { get; set; }


        private String artikelImportKennung;
        [Column("artikel_import_kennung")]
        public String ArtikelImportKennung
        {
            get
            {
                return artikelImportKennung;
            }
            set
            {
                // The limit here is 50, while ArtikelMarke, ArtikelNummer and ArtikelBezeichnung
                // use 100, so a change to a column width needs the matching MaxStr argument
                // changed too.
                artikelImportKennung = value.MaxStr(50);
            }
        }

        private String artikelImportId;
        [Column("artikel_import_id")]
        public String ArtikelImportId
        {
            get
            {
                return artikelImportId;
            }
            set
            {
                artikelImportId = value.MaxStr(50);
            }
        }

        private String artikelMarke;
        [Column("artikel_marke")]
        public String ArtikelMarke
        {
            get
            {
                return artikelMarke;
            }
            set
            {
                artikelMarke = value.MaxStr(100);
            }
        }

        private String artikelNummer;
        [Column("artikel_nummer")]
        public String ArtikelNummer
        {
            get
            {
                return artikelNummer;
            }
            set
            {
                artikelNummer = value.MaxStr(100);
            }
        }

        private String artikelBezeichnung;
        [Column("artikel_bezeichnung")]
        public String ArtikelBezeichnung
        {
            get
            {
                return artikelBezeichnung;
            }
            set
            {
                artikelBezeichnung = value.MaxStr(100);
            }
        }


        [Column("anzahl")]
        public decimal Anzahl { get; set; }

        [Column("preis")]
        public decimal Preis { get; set; }

        /// <summary>
        /// The tax id and the rate are stored side by side, so each row keeps its own rate value
        /// next to the id.
        /// </summary>
        [Column("mwst_id")]
        public long MwStId { get; set; }

        [Column("mwst_satz")]
        public decimal MwSatz { get; set; }


        /// <summary>
        /// This timestamp is nullable, so a row can be saved before it is set. The processed flag
        /// below is a plain int with no range check.
        /// </summary>
        [Column("in_wws_exportiert_am")]
        public DateTime? InWWSExportiertAm { get; set; }

        [Column("in_wws_verarbeitet")]
        public int InWWsVerarbeitet { get; set; }

    }
}
