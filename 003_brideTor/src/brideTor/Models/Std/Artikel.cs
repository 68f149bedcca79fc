/*
 * Maps one row of std.artikel and adds two computed values that reach into the database. The
 * Steuersatz property looks up the tax rate currently in force for SteuersatzKennung on every
 * read. CheckDaten joins most descriptive fields, including that rate, into one string and passes
 * it to Tools.CreateMD5, also on every read. Because CheckDaten is getter-only and excluded from
 * selects, it is written out with the row but never loaded back. The lookups share one lazily
 * created NpgsqlConnection per Artikel instance, which is opened and closed around each query.
 */
using Dapper;
using Npgsql;
using System;
using System.Linq;

namespace brideTor.Models.Std
{
    [Table("artikel", Schema = "std")]
    public class Artikel
    {
        // Datenbankverbindung
        NpgsqlConnection __dbConnection = null;
        /// <summary>
        /// Creates the connection on first use from DB.ConnectionString and returns the same
        /// instance afterwards. It is never opened here, so callers must Open and Close it
        /// themselves, as HoleSteuersatz does.
        /// </summary>
        NpgsqlConnection DBConnection {
            get {
                if (__dbConnection == null)
                {
                    __dbConnection = new NpgsqlConnection(DB.ConnectionString);
                }
                return __dbConnection;
            }
            }

        [Column("id"), Key()]
        public Int64 Id { get; set; }

        /// <summary>
        /// ReadOnly(true) keeps erstellt_am, geaendert_am and stand_daten out of inserts and
        /// updates, so they only hold values read from the row.
        /// </summary>
        [Column("erstellt_am"), ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am"), ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }

        [Column("stand_daten"), ReadOnly(true)]
        public DateTime StandDaten { get; set; }

        /// <summary>
        /// ImportKennung, ImportId and ImportStand do not feed into the CheckDaten string.
        /// </summary>
        private string importKennung = default;
        [Column("import_kennung")]
        public string ImportKennung { get { return importKennung; } set { importKennung = value.MaxStr(50); } }

        private string importId = default;
        [Column("import_id")]
        public string ImportId { get { return importId; } set { importId = value.MaxStr(50); } }

        [Column("import_stand")]
        public DateTime? ImportStand { get; set; }

        /// <summary>
        /// Recomputed on every read and has no setter. IgnoreSelect keeps it out of SELECT lists,
        /// so a loaded object never holds the stored check_daten value, only the one derived from
        /// its current fields. Each read also queries the tax rate through Steuersatz.
        /// </summary>
        [Column("check_daten"), IgnoreSelect]
        public string CheckDaten { get { return MD5Daten(); } }

        /// <summary>
        /// A limit of 32, the length of an MD5 digest written as hexadecimal text.
        /// </summary>
        private string checkSystemdienst = default;
        [Column("check_systemdienst")]
        public string CheckSystemdienst { get { return checkSystemdienst; } set { checkSystemdienst = value.MaxStr(32); } }

        [Column("hauptlieferant_id")]
        public Int64? HauptlieferantId { get; set; }

        [Column("marke_id")]
        public Int64? MarkeId { get; set; }

        /// <summary>
        /// Article numbers use a limit of 40, while Gtin below uses 14.
        /// </summary>
        private string artikelnummer = default;
        [Column("artikelnummer")]
        public string Artikelnummer { get { return artikelnummer; } set { artikelnummer = value.MaxStr(40); } }

        private string artikelnummerHersteller = default;
        [Column("artikelnummer_hersteller")]
        public string ArtikelnummerHersteller { get { return artikelnummerHersteller; } set { artikelnummerHersteller = value.MaxStr(40); } }

        /// <summary>
        /// Warnhinweis and Langtext have no setter limit and are assigned as given.
        /// </summary>
        [Column("warnhinweis")]
        public string Warnhinweis { get; set; }

        private string gtin = default;
        [Column("gtin")]
        public string Gtin { get { return gtin; } set { gtin = value.MaxStr(14); } }

        private string bezeichnung = default;
        [Column("bezeichnung")]
        public string Bezeichnung { get { return bezeichnung; } set { bezeichnung = value.MaxStr(100); } }

        private string zusatz = default;
        [Column("zusatz")]
        public string Zusatz { get { return zusatz; } set { zusatz = value.MaxStr(1000); } }

        [Column("langtext")]
        public string Langtext { get; set; }

        /// <summary>
        /// These four decimals are non-nullable, so a new Artikel starts with 0 in each; Gewicht,
        /// Uvp and GrundpreisMenge below are nullable.
        /// </summary>
        [Column("mindestbestand")]
        public decimal Mindestbestand { get; set; }

        [Column("verkaufseinheit")]
        public decimal Verkaufseinheit { get; set; }

        [Column("verpackungseinheit")]
        public decimal Verpackungseinheit { get; set; }

        [Column("preiseinheit")]
        public decimal Preiseinheit { get; set; }

        [Column("gewicht")]
        public decimal? Gewicht { get; set; }

        [Column("uvp")]
        public decimal? Uvp { get; set; }

        /// <summary>
        /// Key for the rate lookup done by HoleSteuersatz; that lookup runs each time Steuersatz or
        /// CheckDaten is read.
        /// </summary>
        [Column("steuersatz_kennung")]
        public int SteuersatzKennung { get; set; }

        [Column("grundpreis_menge")]
        public decimal? GrundpreisMenge { get; set; }

        [Column("grundpreis_bezug_menge")]
        public int? GrundpreisBezugMenge { get; set; }

        private string grundpreisBezugEinheit = default;
        [Column("grundpreis_bezug_einheit")]
        public string GrundpreisBezugEinheit { get { return grundpreisBezugEinheit; } set { grundpreisBezugEinheit = value.MaxStr(10); } }

        private string artikelgruppeKennung = default;
        [Column("artikelgruppe_kennung")]
        public string ArtikelgruppeKennung { get { return artikelgruppeKennung;  } set { artikelgruppeKennung = value.MaxStr(50); } }

        /// <summary>
        /// Rabattfaehig and Bonusfaehig are stored as int, not bool, and enter CheckDaten through
        /// int.ToString.
        /// </summary>
        [Column("rabattfaehig")]
        public int Rabattfaehig { get; set; }

        [Column("bonusfaehig")]
        public int Bonusfaehig { get; set; }

        /// <summary>
        /// VarianteVonId and Varianten are left out of the CheckDaten string.
        /// </summary>
        [Column("variante_von_id")]
        public Int64? VarianteVonId { get; set; }

        private string varianten = default;
        [Column("varianten")]
        public string Varianten { get { return varianten; } set { varianten = value.MaxStr(300); } }

        [Column("erste_lagerbuchung")]
        public DateTime? ErsteLagerbuchung { get; set; }

        /// <summary>
        /// Twenty free text columns, Info_1 to Info_20, each with a limit of 300 and all part of
        /// CheckDaten.
        /// </summary>
        private string info_1 = default;
        [Column("info_1")]
        public string Info_1 { get { return info_1; } set { info_1 = value.MaxStr(300); } }

        private string info_2 = default;
        [Column("info_2")]
        public string Info_2 { get { return info_2; } set { info_2 = value.MaxStr(300); } }

        private string info_3 = default;
        [Column("info_3")]
        public string Info_3 { get { return info_3; } set { info_3 = value.MaxStr(300); } }

        private string info_4 = default;
        [Column("info_4")]
        public string Info_4 { get { return info_4; } set { info_4 = value.MaxStr(300); } }

        private string info_5 = default;
        [Column("info_5")]
        public string Info_5 { get { return info_5; } set { info_5 = value.MaxStr(300); } }

        private string info_6 = default;
        [Column("info_6")]
        public string Info_6 { get { return info_6; } set { info_6 = value.MaxStr(300); } }

        private string info_7 = default;
        [Column("info_7")]
        public string Info_7 { get { return info_7; } set { info_7 = value.MaxStr(300); } }

        private string info_8 = default;
        [Column("info_8")]
        public string Info_8 { get { return info_8; } set { info_8 = value.MaxStr(300); } }

        private string info_9 = default;
        [Column("info_9")]
        public string Info_9 { get { return info_9; } set { info_9 = value.MaxStr(300); } }

        private string info_10 = default;
        [Column("info_10")]
        public string Info_10 { get { return info_10; } set { info_10 = value.MaxStr(300); } }

        private string info_11 = default;
        [Column("info_11")]
        public string Info_11 { get { return info_11; } set { info_11 = value.MaxStr(300); } }

        private string info_12 = default;
        [Column("info_12")]
        public string Info_12 { get { return info_12; } set { info_12 = value.MaxStr(300); } }

        private string info_13 = default;
        [Column("info_13")]
        public string Info_13 { get { return info_13; } set { info_13 = value.MaxStr(300); } }

        private string info_14 = default;
        [Column("info_14")]
        public string Info_14 { get { return info_14; } set { info_14 = value.MaxStr(300); } }

        private string info_15 = default;
        [Column("info_15")]
        public string Info_15 { get { return info_15; } set { info_15 = value.MaxStr(300); } }

        private string info_16 = default;
        [Column("info_16")]
        public string Info_16 { get { return info_16; } set { info_16 = value.MaxStr(300); } }

        private string info_17 = default;
        [Column("info_17")]
        public string Info_17 { get { return info_17; } set { info_17 = value.MaxStr(300); } }

        private string info_18 = default;
        [Column("info_18")]
        public string Info_18 { get { return info_18; } set { info_18 = value.MaxStr(300); } }

        private string info_19 = default;
        [Column("info_19")]
        public string Info_19 { get { return info_19; } set { info_19 = value.MaxStr(300); } }

        private string info_20 = default;
        [Column("info_20")]
        public string Info_20 { get { return info_20; } set { info_20 = value.MaxStr(300); } }

        /// <summary>
        /// Aktuell gültiger Steuersatz zur Steuersatzkennung
        /// </summary>
        [NotMapped]
        public decimal Steuersatz { get { return HoleSteuersatz(SteuersatzKennung); } }

        /// <summary>
        /// Prüfsumme über die Daten dieses Datensatzes ermitteln
        /// </summary>
        /// <returns></returns>
        private string MD5Daten()
        {
            // Each value is followed by a "|", including the last. Null strings and empty nullable
            // values both turn into empty text, so null and "" give the same input; for example,
            // HauptlieferantId null and MarkeId 7 start the string as "|7|". decimal and DateTime
            // values use ToString() with the current culture, so 1.5 may appear as "1.5" or "1,5"
            // and the result can differ between machines. Reading Steuersatz here runs a database
            // query.
            return brideTor.Tools.CreateMD5(
                this.HauptlieferantId.ToString() + "|" +
                this.MarkeId.ToString() + "|" +
                this.Artikelnummer + "|" +
                this.ArtikelnummerHersteller+ "|" +
                this.Warnhinweis + "|" +
                this.Gtin + "|" +
                this.Bezeichnung + "|" +
                this.Zusatz + "|" +
                this.Langtext + "|" +
                this.Mindestbestand.ToString() + "|" +
                this.Verkaufseinheit.ToString() + "|" +
                this.Verpackungseinheit.ToString() + "|" +
                this.Preiseinheit.ToString() + "|" +
                this.Gewicht.ToString() + "|" +
                this.Uvp.ToString() + "|" +
                this.SteuersatzKennung.ToString() + "|" +
                this.Steuersatz.ToString() + "|" +
                this.GrundpreisMenge.ToString() + "|" +
                this.GrundpreisBezugMenge.ToString() + "|" +
                this.GrundpreisBezugEinheit + "|" +
                this.ArtikelgruppeKennung + "|" +
                this.Rabattfaehig.ToString() + "|" +
                this.Bonusfaehig.ToString() + "|" +
                this.ErsteLagerbuchung.ToString() + "|" +

                this.Info_1 + "|" +
                this.Info_2 + "|" +
                this.Info_3 + "|" +
                this.Info_4 + "|" +
                this.Info_5 + "|" +
                this.Info_6 + "|" +
                this.Info_7 + "|" +
                this.Info_8 + "|" +
                this.Info_9 + "|" +
                this.Info_10 + "|" +
                this.Info_11 + "|" +
                this.Info_12 + "|" +
                this.Info_13 + "|" +
                this.Info_14 + "|" +
                this.Info_15 + "|" +
                this.Info_16 + "|" +
                this.Info_17 + "|" +
                this.Info_18 + "|" +
                this.Info_19 + "|" +
                this.Info_20 + "|"
                );
        }

        /// <summary>
        /// Called from the Steuersatz property. Returns the Satz of the newest Steuersatz row for
        /// the given Kennung whose gueltig_ab is not after y42.utc_now(). Example: with rows valid
        /// from two past dates and one future date, the later past date wins, because the where
        /// clause filters out the future row.
        /// </summary>
        private decimal HoleSteuersatz(int steuersatzKennung)
        {
            // The finally block closes the shared connection even when the query throws, so the
            // next call can open it again.
            try
            {
                // Verbindung öffnen
                DBConnection.Open();

                // GetList takes the where clause and a parameter object. ORDER BY gueltig_ab DESC
                // puts the most recent rate first, and FirstOrDefault keeps only that one, or null
                // when no row matches.
                Steuersatz steuersatz = DBConnection.GetList<Models.Std.Steuersatz>(
                    $"where kennung = @kennung AND gueltig_ab <= y42.utc_now() ORDER BY gueltig_ab DESC",
                    new {kennung = steuersatzKennung}
                    ).FirstOrDefault();

                if (steuersatz == null)
                {
                    // With no rate in force for the Kennung, 100 is returned instead of an error,
                    // and that value also goes into CheckDaten.
                    return 100;
                }
                else
                {
                    return steuersatz.Satz;
                }
             
            }
            finally
            {
                // Verbindung schließen
                DBConnection.Close();
            }
        }
    }
}
