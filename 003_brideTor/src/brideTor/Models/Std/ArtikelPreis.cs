/*
 * Carries a nullable price and reference price; no table attribute.
 */
using Dapper;

namespace brideTor.Models.Std
{
    public class ArtikelPreis
    {
        public decimal? Preis { get; set; }
        public decimal? ReferenzPreis { get; set; }
    }
}
