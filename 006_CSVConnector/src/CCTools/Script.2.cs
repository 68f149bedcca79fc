/*
 * Holds pairs of C# source fragments that wrap a script body into a compilable class. Each HEADER_
 * constant opens a public class Script and leaves a BearbeiteArtikel, BearbeiteMarke or
 * BearbeiteLieferant method open. The script text goes between a header and its matching FOOTER_,
 * which returns the method's main parameter and closes the class. Every footer also adds a public
 * LogMsg property and a private Log helper, so script code can call Log and the collected text can
 * be read from outside. The CSV variants return a CSVConnector.Models.CSV object, and the Y42
 * variants a brideTor.Models object.
 */
namespace CSVConnector.CCTools
{
    /// <summary>
    /// Klasse für Skript-Konstanten
    /// </summary>
    static class Script
    {
        /// <summary>
        /// Opens only the class, with no method, so inserted code must declare its own members; it
        /// pairs with FOOTER, which closes just the class.
        /// </summary>
        private const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

        /// <summary>
        /// The doubled quotes in the verbatim string become single quotes, so the generated Log
        /// appends the C# escape for two line breaks after each text. LogMsg starts as null, and in
        /// C# null plus a string yields the string, so the first Log call needs no setup.
        /// </summary>
        private const string FOOTER =
            @"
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
        /// Ends right after the method's opening brace, so the script body becomes the method body
        /// and can change csvArtikel or return early. This header works only with
        /// FOOTER_ARTIKEL_CSV, whose return names the csvArtikel parameter declared here.
        /// </summary>
        public const string HEADER_ARTIKEL_CSV =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Artikel BearbeiteArtikel(int zaehler, CSVConnector.Models.CSV.Artikel csvArtikel, brideTor.Models.Artikel y42Artikel, brideTor.Models.Artikel refArtikel)
                {
";

        /// <summary>
        /// A body without its own return falls through to this return, so the caller gets the CSV
        /// article as the script left it.
        /// </summary>
        public const string FOOTER_ARTIKEL_CSV =
            @"
                    return csvArtikel;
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

        /// <summary>
        /// Same shape as the CSV variant, but all three article parameters are brideTor articles,
        /// and the body works on artikelNeu.
        /// </summary>
        public const string HEADER_ARTIKEL_Y42 =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Artikel artikelNeu, brideTor.Models.Artikel artikelAlt, brideTor.Models.Artikel refArtikel)
                {
";

        /// <summary>
        /// Returns artikelNeu; paired with any other header, that name would not exist and the
        /// script would not compile.
        /// </summary>
        public const string FOOTER_ARTIKEL_Y42 =
            @"
                    return artikelNeu;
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

        /// <summary>
        /// Unlike the article headers, the brand method has no reference parameter, only the
        /// counter, the CSV brand and one brideTor brand.
        /// </summary>
        public const string HEADER_MARKEN_CSV =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Marke BearbeiteMarke(int zaehler, CSVConnector.Models.CSV.Marke csvMarke, brideTor.Models.Marke y42Marke)
                {
";

        /// <summary>
        /// Returns csvMarke, as the script left it, when the body does not return first.
        /// </summary>
        public const string FOOTER_MARKEN_CSV =
            @"
                    return csvMarke;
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

        /// <summary>
        /// Takes two brideTor brands; the body works on markeNeu, which FOOTER_MARKEN_Y42 returns.
        /// </summary>
        public const string HEADER_MARKEN_Y42 =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Marke BearbeiteMarke(int zaehler, brideTor.Models.Marke markeNeu, brideTor.Models.Marke markeAlt)
                {
";

        /// <summary>
        /// Returns markeNeu after the body and closes both the method and the class.
        /// </summary>
        public const string FOOTER_MARKEN_Y42 =
            @"
                    return markeNeu;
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

        /// <summary>
        /// Same parameter layout as the CSV brand header, with a CSV supplier and one brideTor
        /// supplier.
        /// </summary>
        public const string HEADER_LIEFERANTEN_CSV =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Lieferant BearbeiteLieferant(int zaehler, CSVConnector.Models.CSV.Lieferant csvLieferant, brideTor.Models.Lieferant y42Lieferant)
                {
";

        /// <summary>
        /// Returns csvLieferant, so it must follow HEADER_LIEFERANTEN_CSV.
        /// </summary>
        public const string FOOTER_LIEFERANTEN_CSV =
            @"
                    return csvLieferant;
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

        /// <summary>
        /// Takes two brideTor suppliers; the body works on lieferantNeu, which
        /// FOOTER_LIEFERANTEN_Y42 returns.
        /// </summary>
        public const string HEADER_LIEFERANTEN_Y42 =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Lieferant BearbeiteLieferant(int zaehler, brideTor.Models.Lieferant lieferantNeu, brideTor.Models.Lieferant lieferantAlt)
                {
";

        /// <summary>
        /// Returns lieferantNeu and adds the same logging members as every other footer.
        /// </summary>
        public const string FOOTER_LIEFERANTEN_Y42 =
            @"
                    return lieferantNeu;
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
