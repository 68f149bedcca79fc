/*
 * Text wrapped around a user script. HEADER opens a public Script class and its BerechneKategorien
 * method with res set to null. The script body goes in between, and FOOTER returns res and adds
 * LogMsg with a Log helper.
 */
using System;
using System.Collections.Generic;
using brideTor;

namespace ShopwareConnector.Skripte
{
    internal class Marktplatzkategorien
    {
		public const string HEADER = @"
            using System;
            using System.Collections.Generic;
            using brideTor;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public List<string> BerechneKategorien(int zaehler, brideTor.Models.Std.Artikel artikel, brideTor.Models.Std.Marke marke, decimal? preis, decimal? referenzPreis, decimal? lagerBestand)
                {
                    List<string> res = null;
";

		/// <summary>
		/// Log appends the text and two newlines to LogMsg; since LogMsg starts null, the first
		/// call yields just the text followed by the newlines.
		/// </summary>
		public const string FOOTER = @"
                    return res;
                }

                public string LogMsg { get; set; }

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
