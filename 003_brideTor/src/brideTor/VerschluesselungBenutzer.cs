namespace brideTor
{
    /// <summary>
    /// Verschluesselt Zugangsdaten, die in den globalen Optionen stehen (Schluessel der Installation).
    /// </summary>
    public static class VerschluesselungBenutzer
    {
        public static string Codiere(string klartext)
        {
            return VerschluesselungAES.Codiere(klartext);
        }

        /// <summary>
        /// Ein Wert, der kein Schluesseltext ist (z.B. ein Vorgabewert), kommt unveraendert zurueck.
        /// </summary>
        public static string Decodiere(string text)
        {
            string klartext = VerschluesselungAES.Decodiere(text);
            return klartext == "" ? text : klartext;
        }
    }
}
