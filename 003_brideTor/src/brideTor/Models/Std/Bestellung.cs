/*
 * Maps the order header of std.bestellungen: import source fields, the marketplace id with its
 * customer and order numbers, the ids of the billing and delivery addresses, currency, payment
 * data, comment, postage and shipping method. Postage payment and order status are each kept for a
 * WWS side and an MP side, and every one of these values has its own nullable geaendert_am
 * timestamp. Bestellposition carries an IdBestellung column of the same Int64 type as Id here.
 */
using Dapper;
using System;

namespace brideTor.Models.Std
{
    [Table("bestellungen", Schema = "std")]
    public class Bestellung
    {
        [Column("id"), Key()]
        public Int64 Id { get; set; }

        [Column("erstellt_am"), ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am"), ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }

        private string importKennung = default;
        [Column("import_kennung")]
        public string ImportKennung { get { return importKennung; } set { importKennung = value.MaxStr(50); } }

        private string importId = default;
        [Column("import_id")]
        public string ImportId { get { return importId; } set { importId = value.MaxStr(50); } }

        [Column("import_stand")]
        public DateTime? ImportStand { get; set; }

        /// <summary>
        /// IdMarktplatz is nullable, while MarktplatzBestelltAm below is a plain DateTime that is
        /// DateTime.MinValue when never set.
        /// </summary>
        [Column("id_marktplatz")]
        public Int64? IdMarktplatz { get; set; }

        private string marktplatzIdKunde = default;
        [Column("marktplatz_id_kunde")]
        public string MarktplatzIdKunde { get { return marktplatzIdKunde; } set { marktplatzIdKunde = value.MaxStr(50); } }

        private string marktplatzKundennummer = default;
        [Column("marktplatz_kundennummer")]
        public string MarktplatzKundennummer { get { return marktplatzKundennummer; } set { marktplatzKundennummer = value.MaxStr(50); } }

        [Column("marktplatz_bestellt_am")]
        public DateTime MarktplatzBestelltAm { get; set; }

        private string marktplatzBestellnummer = default;
        [Column("marktplatz_bestellnummer")]
        public string MarktplatzBestellnummer { get { return marktplatzBestellnummer; } set { marktplatzBestellnummer = value.MaxStr(100); } }

        /// <summary>
        /// Both order numbers allow 100 characters, while the marketplace customer fields allow 50.
        /// </summary>
        private string zaltetixBestellnummer = default;
        [Column("zaltetix_bestellnummer")]
        public string ZaltetixBestellnummer { get { return zaltetixBestellnummer; } set { zaltetixBestellnummer = value.MaxStr(100); } }

        /// <summary>
        /// Address ids are nullable Int64, the same type as Adresse.Id, so an order may carry
        /// neither address.
        /// </summary>
        [Column("id_rechnungsadresse")]
        public Int64? IdRechnungsadresse { get; set ; }

        [Column("id_lieferadresse")]
        public Int64? IdLieferadresse { get; set; }

        /// <summary>
        /// A limit of 3 for the currency code.
        /// </summary>
        private string waehrung = default;
        [Column("waehrung")]
        public string Waehrung { get { return waehrung; } set { waehrung = value.MaxStr(3); } }

        private string zahlungKennung = default;
        [Column("zahlung_kennung")]
        public string ZahlungKennung { get { return zahlungKennung; } set { zahlungKennung = value.MaxStr(50); } }

        /// <summary>
        /// ZahlungText, ZahlungZusatz, Kommentar and Versandart have no setter limit.
        /// </summary>
        [Column("zahlung_text")]
        public string ZahlungText { get; set; }

        [Column("zahlung_zusatz")]
        public string ZahlungZusatz { get; set; }

        private string zahlungTransaktionskennung = default;
        [Column("zahlung_transaktionskennung")]
        public string ZahlungTransaktionskennung { get { return zahlungTransaktionskennung; } set { zahlungTransaktionskennung = value.MaxStr(100); } }

        [Column("kommentar")]
        public string Kommentar { get; set; }

        /// <summary>
        /// Portokosten is non-nullable and starts at 0.
        /// </summary>
        [Column("portokosten")]
        public decimal Portokosten { get; set; }

        /// <summary>
        /// Each porto_bezahlt_am value has its own geaendert_am partner, which must be set
        /// separately.
        /// </summary>
        [Column("porto_bezahlt_am_wws")]
        public DateTime? PortoBezahltAm_WWS { get; set; }

        [Column("porto_bezahlt_am_wws_geaendert_am")]
        public DateTime? PortoBezahltAm_WWS_geaendertAm { get; set; }

        [Column("porto_bezahlt_am_mp")]
        public DateTime? PortoBezahltAm_Mp { get; set; }

        [Column("porto_bezahlt_am_mp_geaendert_am")]
        public DateTime? PortoBezahltAm_Mp_geaendertAm { get; set; }

        [Column("versandart")]
        public string Versandart { get; set; }

        /// <summary>
        /// Status values are nullable Int32 for both sides; this class attaches no names to the
        /// numbers.
        /// </summary>
        [Column("status_wws")]
        public Int32? Status_WWS { get; set; }

        [Column("status_wws_geaendert_am")]
        public DateTime? Status_WWS_geaendertAm { get; set; }

        [Column("status_mp")]
        public Int32? Status_MP { get; set; }

        [Column("status_mp_geaendert_am")]
        public DateTime? Status_MP_geaendertAm { get; set; }
    }
}
