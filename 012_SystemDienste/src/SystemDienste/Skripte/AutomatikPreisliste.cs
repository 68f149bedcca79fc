/*
 * Holds C# source text, as string constants, that a script engine joins with user-written code and
 * compiles into a public class named Script. There are two template pairs. With HEADER_PREISLISTE
 * and FOOTER_PREISLISTE, the script becomes the body of one method. With HEADER and FOOTER, the
 * script supplies whole class members. Both footers declare the same properties and the same
 * helpers (Preis, ReferenzPreis, Rabatt, LagerBestand, OffeneBestellungen and Log), so script code
 * in either form can call them. Preise, ReferenzPreise and Bestaende are read by the helpers
 * without a null check, so they must be set on the compiled instance before any helper that uses
 * them runs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace SystemDienste.Skripte
{

    /// <summary>
    /// Has no runtime logic, and correctness depends on how the braces of the pieces balance.
    /// HEADER_PREISLISTE leaves both the class and BerechnePreis open, and FOOTER_PREISLISTE begins
    /// by closing that method. The joined text therefore compiles only if the script's own braces
    /// balance. HEADER leaves only the class open and FOOTER starts directly with members, so a
    /// script placed between those two must consist of complete members. A mistake in any of these
    /// strings shows up only when the engine compiles the joined text, not when this project
    /// builds.
    /// </summary>
    internal static class AutomatikPreisliste
    {

        /// <summary>
        /// The user script is placed between this header and FOOTER_PREISLISTE and becomes the body
        /// of BerechnePreis. It is compiled as a method body, not as whole members, so C# requires
        /// it to assign both preis and referenzPreis on every path, or the compile fails. Inside
        /// the script, zaehler, anzahl and artikel are available as parameters. The using for
        /// brideTor.Models.Std is needed because Artikel and ArtikelRabatt are resolved from that
        /// namespace, so the compiling engine must reference that assembly. In the verbatim string,
        /// doubled quotes become single quotes in the generated source.
        /// </summary>
        public const string HEADER_PREISLISTE = @"
            using System;
            using System.Runtime;
            using System.Collections.Generic;
            using brideTor.Models.Std;

            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public void BerechnePreis(int zaehler, decimal anzahl, out decimal? preis, out decimal? referenzPreis, brideTor.Models.Std.Artikel artikel)
                {
";
        /// <summary>
        /// Closes BerechnePreis, then declares the data the helpers read. Preis and ReferenzPreis
        /// walk the SortedDictionary for the given list id in ascending key order and keep the
        /// value of the last tier whose key is at most anzahl. For tiers 1→10, 10→9 and 50→8,
        /// anzahl 25 gives 9. Anzahl 0.5 or an unknown list id gives null, and a tier stored with a
        /// null value also yields null. The one-argument overloads use quantity 1. Rabatt returns
        /// an amount, not a percentage. For each matching entry, a positive Wert replaces the
        /// result; otherwise that entry's Prozent is applied to Preis at the same anzahl.
        /// </summary>
        public const string FOOTER_PREISLISTE = @"
                }
                
                public string LogMsg {get;set;}
                public Dictionary<long, SortedDictionary<decimal, decimal?>> Preise { get; set; }
                public Dictionary<long, SortedDictionary<decimal, decimal?>> ReferenzPreise { get; set; }
                public Dictionary<long, decimal?> Bestaende {get; set;}
                public decimal Bestellungen {get; set;}
                public IEnumerable<ArtikelRabatt> Rabatte {get; set;}

                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }

                private decimal? Preis(long preislistenId)
                {
                    /* Den Preis bei 1 Stück zurück geben */     
                    return Preis(preislistenId, 1);
                }

                private decimal? Preis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (Preise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = Preise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                 */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }
                    return result;
                }

                private decimal? ReferenzPreis(long preislistenId)
                {
                    /* Den ReferenzPreis bei 1 Stück zurück geben */     
                    return ReferenzPreis(preislistenId, 1);
                }

                private decimal? ReferenzPreis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (ReferenzPreise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = ReferenzPreise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                 */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }

                    return result;
                }

                private decimal Rabatt(long preislistenId, decimal anzahl)
                {
                    decimal result = 0;
                    var preis = Preis(preislistenId, anzahl);
                    /* Nur dann etwas machen, wenn es überhaupt einen Preis gibt) */
                    if (preis != null)
                    {
                        /*
                         * Über alle Rabatt-Einträge dieses Artikels (sind für alle Preislisten gleich)
                         */
                        if (Rabatte != null) {
                            foreach (var r in Rabatte)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var rabattAnzahl = r.Anzahl;
                                // Der gültige Rabatt in %
                                var rabattProzent = Convert.ToDecimal(r.Prozent); // null -> 0
                                // Der gültige Rabatt als fester Wert
                                var rabattWert = Convert.ToDecimal(r.Wert); // null -> 0

                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Rabatt für 1 Stück ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Rabatt für 1 Stück!
                                 */
                                if (rabattAnzahl <= anzahl)
                                {
                                    /*
                                    * Wenn es ein fester Rabatt ist, dann einfach zurück geben.
                                    * Ansonsten den Rabatt anhand der Prozente und dem aktuellen Preis ermitteln
                                    */
                                    if (rabattWert > 0)
                                    {
                                        result = rabattWert;
                                    } else
                                    {
                                        // ACHTUNG! preis ist vom Typ decimal? - result ist vom Typ decimal.
                                        // Um Typ-Fehler zu verhindern müssen wir EXPLIZIT wandeln!
                                        result = Convert.ToDecimal(preis) * (rabattProzent / 100);
                                    }
                                }
                            }
                        }
                    }
                    return result;
                }


                private decimal? LagerBestand(long lagerId, bool allowNull = true)
                {
                    decimal? wert;
                    Bestaende.TryGetValue(lagerId, out wert);
                    if ((wert == null) && (!allowNull)) {
                      wert = 0;
                    }
                    return wert;
                }

                private decimal OffeneBestellungen()
                {
                    return Bestellungen;
                }
    
            }";

        /// <summary>
        /// Opens the Script class without opening a method, as the counterpart to HEADER_PREISLISTE
        /// for scripts that define their own members. It carries the same usings as
        /// HEADER_PREISLISTE. Nothing here fixes a method signature, so the members of the compiled
        /// class come entirely from the script text plus FOOTER.
        /// </summary>
        private const string HEADER = @"
            using System;
            using System.Runtime;
            using System.Collections.Generic;
            using brideTor.Models.Std;

            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";
        /// <summary>
        /// Holds the same members and helper bodies as FOOTER_PREISLISTE, minus the leading brace
        /// that closes BerechnePreis, so both must be changed together to keep helper behaviour the
        /// same in both script forms. Rabatt does not sort Rabatte, so the winning entry is the
        /// last matching one in the order supplied. For example, take a tier price of 9 and anzahl
        /// 20, with entries {Anzahl 1, Prozent 5} then {Anzahl 10, Wert 2}. The first entry gives
        /// 0.45, and the second overrides it with 2. No price, null Rabatte or no matching entry
        /// gives 0. LagerBestand returns null for an absent or null entry unless allowNull is
        /// false, in which case it returns 0.
        /// </summary>
        private const string FOOTER = @"
                public string LogMsg {get;set;}
                public Dictionary<long, SortedDictionary<decimal, decimal?>> Preise { get; set; }
                public Dictionary<long, SortedDictionary<decimal, decimal?>> ReferenzPreise { get; set; }
                public Dictionary<long, decimal?> Bestaende {get; set;}
                public decimal Bestellungen {get; set;}
                public IEnumerable<ArtikelRabatt> Rabatte {get; set;}

                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }

                private decimal? Preis(long preislistenId)
                {
                    /* Den Preis bei 1 Stück zurück geben */     
                    return Preis(preislistenId, 1);
                }

                private decimal? Preis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (Preise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = Preise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                 */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }
                    return result;
                }

                private decimal? ReferenzPreis(long preislistenId)
                {
                    /* Den ReferenzPreis bei 1 Stück zurück geben */     
                    return ReferenzPreis(preislistenId, 1);
                }

                private decimal? ReferenzPreis(long preislistenId, decimal anzahl)
                {
                    decimal? result = null;
                    /* Nur dann etwas machen, wenn es die gewünschte Preisliste überhaupt gibt) */
                    if (ReferenzPreise.ContainsKey(preislistenId))
                    {
                        /*
                         * Über alle Preis-Einträge dieser Preisliste
                         */
                        var preisRDic = ReferenzPreise[preislistenId];
                        if (preisRDic != null) {
                            foreach (var preisR in preisRDic)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var preisAnzahl = preisR.Key;
                                // Der gültige Preis
                                var preisWert = preisR.Value;
                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Stückpreis ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Preis für 1 Stück!
                                 */
                                if (preisAnzahl <= anzahl)
                                {
                                    result = preisWert;
                                }
                            }
                        }
                    }

                    return result;
                }

                private decimal Rabatt(long preislistenId, decimal anzahl)
                {
                    decimal result = 0;
                    var preis = Preis(preislistenId, anzahl);
                    /* Nur dann etwas machen, wenn es überhaupt einen Preis gibt) */
                    if (preis != null)
                    {
                        /*
                         * Über alle Rabatt-Einträge dieses Artikels (sind für alle Preislisten gleich)
                         */
                        if (Rabatte != null) {
                            foreach (var r in Rabatte)
                            {
                                // Die Anzahl ab der der Preis gilt
                                var rabattAnzahl = r.Anzahl;
                                // Der gültige Rabatt in %
                                var rabattProzent = Convert.ToDecimal(r.Prozent); // null -> 0
                                // Der gültige Rabatt als fester Wert
                                var rabattWert = Convert.ToDecimal(r.Wert); // null -> 0

                                /*
                                 * ACHTUNG! Die Anzahl ist AUFSTEIGEND SORTIERT - die holen wir so!
                                 * D.h. es kann sein, dass wir zuerst den Rabatt für 1 Stück ermitteln und den dann so lange anpassen,
                                 * bis wir die LETZTE Stückzahl erreicht haben, die noch zutrifft.
                                 * Deshalb müssen wir die Schleife über alle Einträge laufen lassen und dürfen NICHT nach dem 1. Treffer abbrechen.
                                 * Würden wir dies tun, hätten wir nur der Rabatt für 1 Stück!
                                 */
                                if (rabattAnzahl <= anzahl)
                                {
                                    /*
                                    * Wenn es ein fester Rabatt ist, dann einfach zurück geben.
                                    * Ansonsten den Rabatt anhand der Prozente und dem aktuellen Preis ermitteln
                                    */
                                    if (rabattWert > 0)
                                    {
                                        result = rabattWert;
                                    } else
                                    {
                                        // ACHTUNG! preis ist vom Typ decimal? - result ist vom Typ decimal.
                                        // Um Typ-Fehler zu verhindern müssen wir EXPLIZIT wandeln!
                                        result = Convert.ToDecimal(preis) * (rabattProzent / 100);
                                    }
                                }
                            }
                        }
                    }
                    return result;
                }


                private decimal? LagerBestand(long lagerId, bool allowNull = true)
                {
                    decimal? wert;
                    Bestaende.TryGetValue(lagerId, out wert);
                    if ((wert == null) && (!allowNull)) {
                      wert = 0;
                    }
                    return wert;
                }

                private decimal OffeneBestellungen()
                {
                    return Bestellungen;
                }
    
            }";
    }
}
