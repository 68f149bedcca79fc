/*
 * Holds C# source fragments meant to go around a script body for the script engine. HEADER_BESTAND
 * opens a public Script class and a BerechneBestand method with bestand starting at 0.
 * FOOTER_BESTAND returns bestand, closes the method and adds LogMsg with a Log helper.
 */
using System;

namespace RalvaVik.WELRAVIOTools
{
    internal static class Script
    {
        /// <summary>
        /// HEADER and FOOTER form the same class shell without any method, so code placed between
        /// them must declare its own members.
        /// </summary>
        private const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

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


        #region Methoden - Skriptteilstücke
        /// <summary>
        /// Body code placed after this sees zaehler, csvDaten and y42Artikel and sets bestand,
        /// which the footer returns.
        /// </summary>
        public const string HEADER_BESTAND = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public decimal BerechneBestand(int zaehler, RalvaVik.Models.CsvArtikel csvDaten, brideTor.Models.Std.Artikel y42Artikel)
                {
                    decimal bestand = 0;
";
        /// <summary>
        /// The doubled quotes hold a single quote in a verbatim string, so the generated Log
        /// appends each text followed by two newlines.
        /// </summary>
        public const string FOOTER_BESTAND = @"
                    return bestand;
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
        #endregion
    }
}
