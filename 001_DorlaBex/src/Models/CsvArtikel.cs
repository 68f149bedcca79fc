/*
 * Holds one article record from the CSV file, with every field kept as a string. It is the type of
 * csvDaten, both parameter and return value, in the CSV script template that Script compiles, so a
 * user script can read and change any field before it is returned.
 */
namespace DorlaBex.Models
{
    /// <summary>
    /// Artikeldaten zum Auswerten aus der CSV-Datei
    /// </summary>
    public class CsvArtikel
    {
        /// <summary>
        /// No property has a default value, so each one stays null until it is set.
        /// </summary>
        public string Id { get; set; }
        public string LieferantenNummer { get; set; }
        public string LieferantenName { get; set; }
        public string MarkeNr { get; set; }
        public string MarkeName { get; set; }
        public string Gtin { get; set; }
        public string ArtikelNummer { get; set; }
        public string Bezeichnung { get; set; }
        public string Bezeichnung2 { get; set; }
        public string Zusatz { get; set; }
        public string GefahrenText { get; set; }
        public string RabattSperre { get; set; }
        public string BonusFaehig { get; set; }
        public string VerkaufsEinheit { get; set; }
        public string Gewicht { get; set; }
        /// <summary>
        /// Prices, weights, tax rates and the special price dates are text here as well; this class
        /// does no number or date parsing.
        /// </summary>
        public string Preis { get; set; }
        public string OriginalPreis { get; set; }
        public string StartSonderPreis { get; set; }
        public string EndeSonderPreis { get; set; }
        public string MwSt { get; set; }
        public string Uvp { get; set; }
        public string Gnp { get; set; }
        public string Vk2 { get; set; }
        public string Vk2Art { get; set; }
        public string GpMenge { get; set; }
        public string GpBezug { get; set; }
        public string GpEinheit { get; set; }
        public string Info1 { get; set; }
        public string Info2 { get; set; }
        public string Info3 { get; set; }
        public string Info4 { get; set; }
        public string Info5 { get; set; }
        /// <summary>
        /// IShopInfo1 to IShopInfo10 are ten separate properties rather than a collection, so a
        /// script must address each one by name.
        /// </summary>
        public string IShopInfo1 { get; set; }
        public string IShopInfo2 { get; set; }
        public string IShopInfo3 { get; set; }
        public string IShopInfo4 { get; set; }
        public string IShopInfo5 { get; set; }
        public string IShopInfo6 { get; set; }
        public string IShopInfo7 { get; set; }
        public string IShopInfo8 { get; set; }
        public string IShopInfo9 { get; set; }
        public string IShopInfo10 { get; set; }
        /// <summary>
        /// Stock figures such as Bestand, Zugang and Abgang are independent strings, and no total
        /// is computed from them.
        /// </summary>
        public string Bestand { get; set; }
        public string AnfangsBestand { get; set; }
        public string MindestBestand { get; set; }
        public string Zugang { get; set; }
        public string Abgang { get; set; }
        public string BestellteMenge { get; set; }
        public string VerpackungsEinheit { get; set; }
        public string LetzterEinkauf { get; set; }
        public string ErsterEinkauf { get; set; }
        public string IWarengruppe { get; set; }
        public string ShowInShop { get; set; }
        public string Warengruppe { get; set; }
        public string WarengruppenName { get; set; }
    }
}
