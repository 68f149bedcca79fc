/*
 * Holds one article as a flat set of auto-properties, all of type string, so no value is parsed,
 * range-checked or validated here, and any property left unset stays null.
 */
namespace CSVConnector.Models.CSV
{
    public class Artikel
    {

        public string ImportKennung { get; set; }

        public string Gtin { get; set; }
        
        public string ArtikelNummer { get; set; }

        public string Bezeichnung { get; set; }
        
        public string Zusatz { get; set; }
        
        public string LangText { get; set; }
        
        public string KennungMarke { get; set; }
        
        public string KennungHauptlieferant { get; set; }
        
        /// <summary>
        /// RabattSperre and BonusFaehig are strings rather than bool, so any text, including an
        /// empty string, is accepted.
        /// </summary>
        public string RabattSperre { get; set; }
        
        public string BonusFaehig { get; set; }
        
        public string VerkaufsEinheit { get; set; }
        
        public string Gewicht { get; set; }
        
        /// <summary>
        /// Preis and OriginalPreis are text, so their decimal separator and number format are
        /// whatever the source string contained.
        /// </summary>
        public string Preis { get; set; }
        
        public string OriginalPreis { get; set; }
        
        public string MwStKennung { get; set; }
        
        public string GpMenge { get; set; }
        
        public string GpBezug { get; set; }
        
        public string GpEinheit { get; set; }
        
        /// <summary>
        /// Varianten is a single string, not a collection, and VarianteVonId is likewise held as
        /// text.
        /// </summary>
        public string VarianteVonId { get; set; }
        
        public string Varianten { get; set; }
        
        /// <summary>
        /// Info1 to Info15 are fifteen separate string slots with no indexer, so code touching them
        /// must name each property.
        /// </summary>
        public string Info1 { get; set; }
        
        public string Info2 { get; set; }
        
        public string Info3 { get; set; }
        
        public string Info4 { get; set; }
        
        public string Info5 { get; set; }
        
        public string Info6 { get; set; }
        
        public string Info7 { get; set; }
        
        public string Info8 { get; set; }
        
        public string Info9 { get; set; }
        
        public string Info10 { get; set; }
        
        public string Info11 { get; set; }
        
        public string Info12 { get; set; }
        
        public string Info13 { get; set; }
        
        public string Info14 { get; set; }
        
        public string Info15 { get; set; }
        
        /// <summary>
        /// FreiFeld1 to FreiFeld10 follow the same pattern; Lieferant and Marke carry the same ten
        /// FreiFeld properties.
        /// </summary>
        public string FreiFeld1 { get; set; }
        
        public string FreiFeld2 { get; set; }
        
        public string FreiFeld3 { get; set; }
        
        public string FreiFeld4 { get; set; }
        
        public string FreiFeld5 { get; set; }
        
        public string FreiFeld6 { get; set; }
        
        public string FreiFeld7 { get; set; }
        
        public string FreiFeld8 { get; set; }
        
        public string FreiFeld9 { get; set; }
        
        public string FreiFeld10 { get; set; }
        
        /// <summary>
        /// Bestand and MindestBestand are strings, so comparing stock against the minimum needs a
        /// numeric conversion first; compared as text, "10" sorts before "9".
        /// </summary>
        public string Bestand { get; set; }

        public string MindestBestand { get; set; }
        
        public string Warengruppe { get; set; }

    }
}
