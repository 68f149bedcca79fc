/*
 * Holds C# source fragments that are wrapped around a user script so that together they form one
 * compilable public class named Script. Each header opens the class, and the article-export header
 * also opens a BearbeiteShopwareArtikel method that receives counter, article, product, prices and
 * stock. The matching footer closes that code and adds a LogMsg property with a Log helper that
 * scripts can call.
 */
namespace ShopwareConnector.Skripte
{
    internal static class ExportArtikel
    {
        private const string HEADER = @"
            using System;
            using System.Collections.Generic;

            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

        /// <summary>
        /// Doubled quotes are how a verbatim string holds one quote, so the generated Log appends
        /// the text followed by two newlines to LogMsg.
        /// </summary>
        private const string FOOTER = @"
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";


        public const string HEADER_ARTIKEL_EXPORT = @"
            using System;
            using System.Collections.Generic;

            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product.Product BearbeiteShopwareArtikel(int zaehler, brideTor.Models.Std.Artikel y42Artikel, ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product.Product swArtikel, decimal? preis, decimal? referenzPreis, decimal? lagerBestand)
                {
";

        /// <summary>
        /// The script body placed before this footer runs inside the method, and the product
        /// returned is swArtikel, so the body can change it in place or assign a new one.
        /// </summary>
        public const string FOOTER_ARTIKEL_EXPORT = @"
                    return swArtikel;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";
    }
}
