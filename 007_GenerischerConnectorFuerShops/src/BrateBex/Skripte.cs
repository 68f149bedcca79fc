/*
 * Holds C# source fragments that are put around script code before the script engine runs it. The
 * export header opens a public Script class and a BearbeiteArtikel method. That method gets a
 * counter, the source Artikel and a GenerischerArtikelExport. The export footer returns that
 * export object, closes the method and adds a LogMsg property and a Log helper. HEADER and FOOTER
 * build the same class without the method, so the code between them must declare its own members.
 */
using GenerischerConnectorFuerShops.Models;
using brideTor.Models.Std;

namespace GenerischerConnectorFuerShops.BrateBex
{
    internal static class Skripte
    {
        public const string HEADER_EXPORTFEED = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public GenerischerConnectorFuerShops.Models.GenerischerArtikelExport BearbeiteArtikel(int zaehler,  brideTor.Models.Std.Artikel y42Artikel, GenerischerConnectorFuerShops.Models.GenerischerArtikelExport generischerExportArtikel)
                {
";
        private const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

        public const string FOOTER_EXPORTFEED = @"
                    return generischerExportArtikel;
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

    }
}
