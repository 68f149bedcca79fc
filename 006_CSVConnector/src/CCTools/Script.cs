/*
 * Holds C# source fragments that wrap script bodies written by users: a HEADER_ constant, a body
 * and the matching FOOTER_ constant concatenated give a complete public class Script with one
 * BearbeiteX method for each entity and direction. The header opens that method and declares its
 * parameters, which the body can read and change. The footer returns the first entity parameter,
 * closes the method, and adds the LogMsg property and a Log helper. A body therefore has to leave
 * braces balanced, and it may call Log to collect messages.
 */
using CSScriptLibrary;
using System;

namespace CSVConnector.CCTools
{
    static class Script
    {
        /// <summary>
        /// HEADER and FOOTER open and close class Script with no BearbeiteX method between them, so
        /// a body placed there has to declare its own members.
        /// </summary>
        private const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";
        /// <summary>
        /// Log appends the text plus two newlines to LogMsg, which starts as null and is treated as
        /// empty when concatenated, so Log("a") followed by Log("b") leaves "a\n\nb\n\n". The
        /// doubled quotes are verbatim-string escapes and become single quotes in the generated
        /// code.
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
        
        /// <summary>
        /// The body runs inside BearbeiteArtikel with zaehler, the CSV article, the brideTor
        /// article and refArtikel in scope; changes to csvArtikel reach the caller through the
        /// footer's return.
        /// </summary>
        public const string HEADER_ARTIKEL_CSV = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Artikel BearbeiteArtikel(int zaehler, CSVConnector.Models.CSV.Artikel csvArtikel, brideTor.Models.Std.Artikel y42Artikel, brideTor.Models.Std.Artikel refArtikel)
                {
";
        /// <summary>
        /// The footer always ends the method with return csvArtikel, so a body that returns earlier
        /// only makes this statement unreachable, which C# reports as a warning, not an error.
        /// </summary>
        public const string FOOTER_ARTIKEL_CSV = @"
                    return csvArtikel;
                }
                " + @"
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
        /// Same layout as the CSV article header, but all three article parameters are brideTor
        /// models, and the footer returns artikelNeu.
        /// </summary>
        public const string HEADER_ARTIKEL_Y42 = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Std.Artikel artikelNeu, brideTor.Models.Std.Artikel artikelAlt, brideTor.Models.Std.Artikel refArtikel)
                {
";
        public const string FOOTER_ARTIKEL_Y42 = @"
                    return artikelNeu;
                }
                " + @"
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
        /// The brand headers have no reference parameter, only zaehler and two brand objects.
        /// </summary>
        public const string HEADER_MARKEN_CSV = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Marke BearbeiteMarke(int zaehler, CSVConnector.Models.CSV.Marke csvMarke, brideTor.Models.Std.Marke y42Marke)
                {
";
        public const string FOOTER_MARKEN_CSV = @"
                    return csvMarke;
                }
                " + @"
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
        /// Here the footer returns markeNeu, the first brand argument.
        /// </summary>
        public const string HEADER_MARKEN_Y42 = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Marke BearbeiteMarke(int zaehler, brideTor.Models.Std.Marke markeNeu, brideTor.Models.Std.Marke markeAlt)
                {
";
        public const string FOOTER_MARKEN_Y42 = @"
                    return markeNeu;
                }
                " + @"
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
        /// The supplier variants mirror the brand ones, with three parameters each.
        /// </summary>
        public const string HEADER_LIEFERANTEN_CSV = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Lieferant BearbeiteLieferant(int zaehler, CSVConnector.Models.CSV.Lieferant csvLieferant, brideTor.Models.Std.Lieferant y42Lieferant)
                {
";
        public const string FOOTER_LIEFERANTEN_CSV = @"
                    return csvLieferant;
                }
                " + @"
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";


        public const string HEADER_LIEFERANTEN_Y42 = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Lieferant BearbeiteLieferant(int zaehler, brideTor.Models.Std.Lieferant lieferantNeu, brideTor.Models.Std.Lieferant lieferantAlt)
                {
";
        /// <summary>
        /// Like every footer, this one joins two verbatim literals, which C# combines into a single
        /// constant at compile time.
        /// </summary>
        public const string FOOTER_LIEFERANTEN_Y42 = @"
                    return lieferantNeu;
                }
                " + @"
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
