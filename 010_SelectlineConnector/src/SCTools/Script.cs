/*
 * Holds C# source fragments that are placed around user snippets so that the result compiles into
 * a public class named Script. Each header opens that class and, except the private HEADER, a
 * method whose parameters the snippet can read and change. The matching footer returns that
 * method's object parameter, closes the method and adds a LogMsg property with a Log helper.
 * Header and footer must come from the same pair, because only the matching footer closes the
 * method and braces its header leaves open.
 */
using System;

namespace SelectlineConnector.SCTools
{
    /// <summary>
    /// The fragments are verbatim strings, so each doubled quote in a footer becomes a single quote
    /// in the generated source. Log therefore appends the text plus two newlines to LogMsg. LogMsg
    /// starts as null, and appending to null simply yields the first text. HEADER and FOOTER open
    /// and close only the class, with no method in between.
    /// </summary>
    internal static class Script
    {
        /// <summary>
        /// <br>Code-Block, welcher vor allen Snippets eingefügt wird</br>
        /// <br>Wichtig: Für jeden Adapter muss eine eigener Code-Block verwendet werden</br>
        /// <br>Siehe HEADER_ARTIKEL_SL, HEADER_ARTIKEL_Y42, HEADER_BESTELLUNG</br>
        /// </summary>
        private const string HEADER =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

        /// <summary>
        /// Code-Block, welche nach allen Snippets eingefügt wird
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
        /// <br>Code-Block, welcher vor allen Artikel-Snippets eingefügt wird</br>
        /// </summary>
        public const string HEADER_ARTIKEL_SL =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public SelectlineConnector.Models.Artikel BearbeiteDaten(int zaehler, SelectlineConnector.Models.Artikel artikelDaten, SelectlineConnector.Models.ArtikelZusatzinfos artikelZusatzinfos, brideTor.Models.Std.Artikel y42Artikel)
                {
";

        /// <summary>
        /// Code-Block, welche nach allen Artikel-Snippets eingefügt wird
        /// </summary>
        public const string FOOTER_ARTIKEL_SL =
            @"
                    return artikelDaten;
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
        /// <br>Code-Block, welcher vor allen Artikel-Snippets eingefügt wird</br>
        /// </summary>
        public const string HEADER_ARTIKEL_Y42 =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Std.Artikel artikelNeu, brideTor.Models.Std.Artikel artikelAlt)
                {
";

        /// <summary>
        /// Code-Block, welche nach allen Artikel-Snippets eingefügt wird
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
        /// Opens BearbeiteBestellung with a counter named zaehler and the order object. The body
        /// ends open, so the snippet's statements run inside it. FOOTER_BESTELLUNG then returns
        /// bestellung, which means a snippet can either change that object or assign a new one to
        /// the parameter. A snippet that returns early still compiles, but any code of its own that
        /// leaves a brace unbalanced breaks the generated class.
        /// </summary>
        public const string HEADER_BESTELLUNG =
            @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public SelectlineConnector.Models.SelectlineBestellung BearbeiteBestellung(int zaehler, SelectlineConnector.Models.SelectlineBestellung bestellung)
                {
";

        /// <summary>
        /// Code-Block, welche nach allen Bestellungs-Snippets eingefügt wird
        /// </summary>
        public const string FOOTER_BESTELLUNG =
            @"
                    return bestellung;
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
