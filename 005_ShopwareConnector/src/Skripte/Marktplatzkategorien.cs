/*
 * Holds C# source fragments meant to wrap a script body. HEADER opens a public Script class and
 * its BerechneKategorien method and declares res. FOOTER returns res, closes the method, adds
 * LogMsg with a Log helper and closes the class. The text placed between them must assign res, and
 * it may call Log.
 */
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
                public List<string> BerechneKategorien(int zaehler, brideTor.Models.Std.Artikel artikel, brideTor.Models.Std.Marke marke, decimal? preis, decimal? referenzPreis, decimal? lagerBestand, brideTor.Models.Std.Lieferant hauptLieferant)
                {
                    List<string> res = null;
";

		/// <summary>
		/// Starts by closing BerechneKategorien with "return res;", so the inserted body must leave
		/// its braces balanced. Log appends the text plus two newlines to LogMsg.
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
