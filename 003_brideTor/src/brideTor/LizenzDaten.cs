using System;

namespace brideTor
{
    /// <summary>
    /// Eine Lizenz, wie sie der Lizenz-Server liefert und wie sie lokal gespeichert wird.
    /// </summary>
    public class LizenzDaten
    {
        public string Nummer { get; set; }
        public int Anz_benutzer { get; set; }
        public string Programm { get; set; }
        public string Text { get; set; }
        public DateTime? Aktiviert_am { get; set; }
        public string Dauer { get; set; }
        public DateTime? Gueltig_bis { get; set; }
        public string Installationskennung { get; set; }
        public string Daten { get; set; }
        public bool LizenzAbgelaufen { get; set; }
        public bool ServerProblem { get; set; }
    }
}
