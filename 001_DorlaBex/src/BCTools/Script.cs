using System;

namespace DorlaBex.BCTools
{
    // Skriptvorlgen
    internal static class Script
    {
        // Allgemeiner Header für Scripts
        private const string HEADER = "\r\n            using System;\r\n            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!\r\n            public class Script\r\n            {";


        // Alles nach dem Klassenheader
        private const string FOOTER = "\r\n                public string LogMsg {get;set;}\r\n                private void Log(string text)\r\n                {\r\n                    /*\r\n                     * Einfach nur den String zum Log hinzufügen\r\n                     */     \r\n                    LogMsg += text + \"\\n\\n\";\r\n                }\r\n            }";


        // Header und Footer für Artikelscript
        public const string HEADER_ARTIKEL_CSV = "\r\n            using System;\r\n            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!\r\n            public class Script\r\n            {\r\n                public DorlaBex.Models.CsvArtikel BearbeiteDaten(int zaehler, DorlaBex.Models.CsvArtikel csvDaten, brideTor.Models.Std.Artikel y42Artikel)\r\n                {\r\n";

        // Alles nach dem Klassenheader
        public const string FOOTER_ARTIKEL_CSV = "\r\n                    return csvDaten;\r\n                }\r\n                \r\n                public string LogMsg {get;set;}\r\n                private void Log(string text)\r\n                {\r\n                    /*\r\n                     * Einfach nur den String zum Log hinzufügen\r\n                     */     \r\n                    LogMsg += text + \"\\n\\n\";\r\n                }\r\n            }";


        // Header und Footer für Artikelscript
        public const string HEADER_ARTIKEL_Y42 = "\r\n            using System;\r\n            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!\r\n            public class Script\r\n            {\r\n                public brideTor.Models.Std.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Std.Artikel artikelNeu, brideTor.Models.Std.Artikel artikelAlt)\r\n                {\r\n";


        // Alles nach dem Klassenheader
        public const string FOOTER_ARTIKEL_Y42 = "\r\n                    return artikelNeu;\r\n                }\r\n                \r\n                public string LogMsg {get;set;}\r\n                private void Log(string text)\r\n                {\r\n                    /*\r\n                     * Einfach nur den String zum Log hinzufügen\r\n                     */     \r\n                    LogMsg += text + \"\\n\\n\";\r\n                }\r\n            }";
 

        // Header und Footer für Bestellscript
        public const string HEADER_BESTELLUNG = "\r\n            using System;\r\n            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!\r\n            public class Script\r\n            {\r\n                public DorlaBex.Models.ShopControl3Bestellung BearbeiteBestellung(int zaehler, DorlaBex.Models.ShopControl3Bestellung bestellung)\r\n                {\r\n";


        // Alles nach dem Klassenheader
        public const string FOOTER_BESTELLUNG = "\r\n                    return bestellung;\r\n                }\r\n                \r\n                public string LogMsg {get;set;}\r\n                private void Log(string text)\r\n                {\r\n                    /*\r\n                     * Einfach nur den String zum Log hinzufügen\r\n                     */     \r\n                    LogMsg += text + \"\\n\\n\";\r\n                }\r\n            }";
    }
}
