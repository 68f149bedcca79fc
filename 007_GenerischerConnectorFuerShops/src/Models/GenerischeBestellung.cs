/*
 * Holds one shop order in a shop-neutral form: payment method and status with four free payment
 * info fields, shipping details, billing and delivery addresses, and the ordered articles.
 */
using System.Collections.Generic;
using brideTor.Models.Std;

namespace GenerischerConnectorFuerShops.Models
{
    internal class GenerischeBestellung
    {
        public string Zahlungsmethode { get; set; }
        public string Zahlungsstatus { get; set; }
        public string Zahlungsinfo1 { get; set; }
        public string Zahlungsinfo2 { get; set; }
        public string Zahlungsinfo3 { get; set; }
        public string Zahlungsinfo4 { get; set; }
        public string Versandmethode { get; set; }
        /// <summary>
        /// Nullable, so a missing shipping cost can be told apart from a cost of zero.
        /// </summary>
        public decimal? Versandkosten { get; set; }
        public string Spediteur { get; set; }
        public string Pakettyp { get; set; }
        public string Versandnachricht { get; set; }
        public Adresse Rechnungsadresse { get; set; }
        public Adresse Lieferadresse { get; set; }
        /// <summary>
        /// The list is typed as the base article class, so it can also hold
        /// GenerischerArtikelBestellung items with a quantity and a note.
        /// </summary>
        public List<GenerischerArtikel> ArtikelListe { get; set; }
    }
}
