/*
 * Holds C# source fragments that wrap script text into a compilable public class named Script.
 * Each header opens braces that only its matching footer closes, so a script body has to be placed
 * between the pair to produce balanced code.
 */
using RalvaVik.Dialogs;
using RalvaVik.Models;
using System;
using brideTor.Models.CompareOp;
using brideTor.Models.Std;

namespace RalvaVik.WELRAVIOTools
{
    internal static class Script
    {
        #region HEADER/FOOTER
        /// <summary>
        /// Ends inside the open class body, so the script supplies whole members.
        /// </summary>
        private const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

        /// <summary>
        /// In the verbatim string the doubled quotes produce a normal "\n\n" literal, so Log
        /// appends two line breaks after each message.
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
        #endregion

        #region BESTAND
        /// <summary>
        /// Opens BerechneBestand with bestand starting at zero; script statements assign it.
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
        /// Returns bestand and closes the method before adding the Log helper.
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
