using System.IO;
using System.Xml.Serialization;
using Dapper;


namespace DorlaBex.Models
{
    /// <summary>
    /// Extends the standard order with the addresses and payment id in the shape the XML export
    /// expects.
    /// </summary>
    public class ShopControl3Bestellung : brideTor.Models.Std.Bestellung
    {
        public System.Collections.Generic.List<brideTor.Models.Std.Bestellposition> bestellPositionen;

        /// <summary>
        /// Marked IgnoreSelect so Dapper queries that read the base order do not look for matching
        /// columns.
        /// </summary>
        [IgnoreSelect]
        public brideTor.Models.Std.Adresse RechnungsAdresse { get; set; }

        [IgnoreSelect]
        public brideTor.Models.Std.Adresse LieferAdresse { get; set; }

        /// <summary>
        /// lokale ID Nummer der Zahlungsart
        /// für die Kompatibilität zu ShopControl3
        /// </summary>
        [IgnoreSelect]
        public int IdZahlungsart { get; set; }

        /// <summary>
        /// Speichert diese Bestelldaten in die angegebene Datei
        /// </summary>
        /// <param name="FileName">Zieldatei</param>
        public void Save(string FileName)
        {
            // StreamWriter overwrites an existing file of the same name; the using block disposes
            // it even if serialization throws.
            using (var writer = new StreamWriter(FileName))
            {
                // GetType() rather than the base type, so the extra members of this class end up
                // in the XML.
                var serializer = new XmlSerializer(this.GetType());
                serializer.Serialize(writer, this);
                writer.Flush();
            }
        }
    }
}
