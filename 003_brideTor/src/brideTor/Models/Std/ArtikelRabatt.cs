/*
 * Maps a row of std.artikel_rabatte, tying an article id to a price list id with percentage, value
 * and quantity decimals, plus the same import fields as Artikel.
 */
using Dapper;
using System;

namespace brideTor.Models.Std
{
    [Table("artikel_rabatte", Schema = "std")]
    public class ArtikelRabatt
    {
        [Column("id"), Key()]
        public Int64 Id { get; set; }

        [Column("erstellt_am"), ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am"), ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }

        /// <summary>
        /// Import identifiers use a limit of 50 through MaxStr; ImportStand is nullable.
        /// </summary>
        private string importKennung = default;
        [Column("import_kennung")]
        public string ImportKennung { get { return importKennung; } set { importKennung = value.MaxStr(50); } }

        private string importId = default;
        [Column("import_id")]
        public string ImportId { get { return importId; } set { importId = value.MaxStr(50); } }

        [Column("import_stand")]
        public DateTime? ImportStand { get; set; }

        [Column("id_preisliste")]
        public Int64 IdPreisliste { get; set; }

        [Column("id_artikel")]
        public Int64 IdArtikel { get; set; }

        /// <summary>
        /// Prozent, Wert and Anzahl are non-nullable decimals, so an object built in code has 0 in
        /// each until it is set.
        /// </summary>
        [Column("prozent")]
        public decimal Prozent { get; set; }

        [Column("wert")]
        public decimal Wert { get; set; }

        [Column("anzahl")]
        public decimal Anzahl { get; set; }
    }
}
