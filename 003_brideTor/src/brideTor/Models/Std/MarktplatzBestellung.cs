/*
 * Maps a marketplace order header to std.marktplaetze_bestellungen through Dapper attributes, with
 * one property per column. MarktplatzBestellposition has an id_bestellung column of the same long
 * type as Id here. Each string column with a width passes every assigned value through MaxStr
 * before it reaches the backing field. ZahlungText, ZahlungZusatz, Kommentar and Versandart are
 * plain auto-properties with no such call. Status is a bare int whose named values are in
 * StatusMarktplatzBestellungen.
 */
using Dapper;
using System;

namespace brideTor.Models.Std
{
    [Table("marktplaetze_bestellungen", Schema = "std")]
    public class MarktplatzBestellung
    {

        [Column("id"), Key]
        public Int64 Id { get; set; }

        /// <summary>
        /// ReadOnly(true) keeps both timestamps out of Dapper inserts and updates, so a value set
        /// in code is not written back.
        /// </summary>
        [Column("erstellt_am"), ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am"), ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }



        private String importKennung;
        [Column("import_kennung")]
        public String ImportKennung
        {
            get
            {
                return importKennung;
            }
            set
            {
                importKennung = value.MaxStr(50);
            }
        }

        private String importId;
        [Column("import_id")]
        public String ImportId
        {
            get
            {
                return importId;
            }
            set
            {
                importId = value.MaxStr(50);
            }
        }


        /// <summary>
        /// This is nullable, unlike MarktplatzBestelltAm below, so an order can be stored without
        /// this timestamp.
        /// </summary>
        [Column("import_stand")]
        public DateTime? ImportStand { get; set; }


        /// <summary>
        /// This is a nullable long, so an order may be saved without a marketplace id.
        /// </summary>
        [Column("id_marktplatz")]
        public long? IdMarktplatz { get; set; }


        /// <summary>
        /// Nothing here restricts the value to the StatusMarktplatzBestellungen constants (NEU 0 up
        /// to ABGESCHLOSSEN 99999), so any int is accepted.
        /// </summary>
        [Column("status")]
        public int Status { get; set; }


        private String marktplatzIdKunde;
        [Column("marktplatz_id_kunde")]
        public String MarktplatzIdKunde
        {
            get
            {
                return marktplatzIdKunde;
            }
            set
            {
                marktplatzIdKunde = value.MaxStr(50);
            }
        }

        private String marktplatzKundennummer;
        [Column("marktplatz_kundennummer")]
        public String MarktplatzKundennummer
        {
            get
            {
                return marktplatzKundennummer;
            }
            set
            {
                marktplatzKundennummer = value.MaxStr(50);
            }
        }






        [Column("marktplatz_bestellt_am")]
        public DateTime MarktplatzBestelltAm { get; set; }



        private String marktplatzBestellnummer;
        [Column("marktplatz_bestellnummer")]
        public String MarktplatzBestellnummer
        {
            get
            {
                return marktplatzBestellnummer;
            }
            set
            {
                marktplatzBestellnummer = value.MaxStr(100);
            }
        }

        private String zaltetixBestellnummer;
        [Column("zaltetix_bestellnummer")]
        public String ZaltetixBestellnummer
        {
            get
            {
                return zaltetixBestellnummer;
            }
            set
            {
                zaltetixBestellnummer = value.MaxStr(100);
            }
        }


        /// <summary>
        /// Both address ids are nullable longs, so either address may be absent, and no address
        /// object is loaded with them.
        /// </summary>
        [Column("id_rechnungsadresse")]
        public long? IdRechnungsadresse { get; set; }

        [Column("id_lieferadresse")]
        public long? IdLieferadresse { get; set; }


        private String waehrung;
        [Column("waehrung")]
        public String Waehrung
        {
            get
            {
                return waehrung;
            }
            set
            {
                // The limit here is 3, the narrowest in the class; the other limits are 50 or 100.
                waehrung = value.MaxStr(3);
            }
        }


        private String zahlungKennung;
        [Column("zahlung_kennung")]
        public String ZahlungKennung
        {
            get
            {
                return zahlungKennung;
            }
            set
            {
                zahlungKennung = value.MaxStr(50);
            }
        }


        /// <summary>
        /// There is no MaxStr call on this property, ZahlungZusatz, Kommentar or Versandart, so
        /// their length is not bounded in this class.
        /// </summary>
        [Column("zahlung_text")]
        public String ZahlungText { get; set; }


        [Column("zahlung_zusatz")]
        public String ZahlungZusatz { get; set; }


        private String zahlungTransaktionskennung;
        [Column("zahlung_transaktionskennung")]
        public String ZahlungTransaktionskennung
        {
            get
            {
                return zahlungTransaktionskennung;
            }
            set
            {
                zahlungTransaktionskennung = value.MaxStr(100);
            }
        }


        [Column("kommentar")]
        public String Kommentar { get; set; }


        /// <summary>
        /// This is a non-nullable decimal, so an unset value is 0 rather than null.
        /// </summary>
        [Column("portokosten")]
        public decimal Portokosten { get; set; }


        [Column("versandart")]
        public String Versandart { get; set; }

    }
}
