/*
 * Holds C# source fragments that wrap a user script into a compilable class. Code placed between
 * HEADER_ARTIKEL_EXPORT and FOOTER_ARTIKEL_EXPORT becomes the body of BearbeiteShopwareArtikel,
 * which gets a counter, the y42 article and the Shopware article. The body ends by returning
 * swArtikel unless the script returns earlier. Both footers add a LogMsg property and a Log
 * helper.
 */
using System;

namespace ShopwareConnector.Skripte
{
    static class ExportArtikel
    {
        /// <summary>
        /// Opens a bare Script class with no method, for code that declares its own members before
        /// FOOTER.
        /// </summary>
        const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

        /// <summary>
        /// In the verbatim string, the doubled quotes become single quotes in the script, so Log
        /// appends text followed by "\n\n".
        /// </summary>
        const string FOOTER = @"
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";





        /// <summary>
        /// The script text placed after this header runs inside BearbeiteShopwareArtikel and can
        /// change swArtikel directly.
        /// </summary>
        public const string HEADER_ARTIKEL_EXPORT = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public ShopwareConnector.ShopwareApi.v5.Models.Shopware.Article.Article BearbeiteShopwareArtikel(int zaehler, brideTor.Models.Std.Artikel y42Artikel, ShopwareConnector.ShopwareApi.v5.Models.Shopware.Article.Article swArtikel)
                {
";


        /// <summary>
        /// Closes the method with return swArtikel, so a script that changes the article in place
        /// needs no return statement of its own.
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
