// Ersatz für XFakt, die Automatisierungs-Bibliothek (COM) der Warenwirtschaft SelectLine. Die echte
// Bibliothek kommt nur mit dem SelectLine-Programm und spricht mit ihm; dieser schlichte Ersatz enthält
// nur, was der SelectlineConnector aufruft (AppClass.SQLServer, GetMandant, NeuerBelegAuto;
// IOleBeleg.SetAdresse/CreatePos/GetField/Save; OlePos.SetEingabeMenge/SetArtikel/SetEinzelPreis/
// SetSteuerProzent/Save), damit das Programm ohne SelectLine baut und startet:
// - SQL-Server und Mandant kommen aus den Umgebungsvariablen XFAKT_SQLSERVER (ohne: "(local)") und
//   XFAKT_MANDANT statt aus der SelectLine-Installation bzw. deren Mandantenauswahl;
// - Belege werden nur im Speicher angelegt und nummeriert (je Belegtyp fortlaufend ab 1) und mit
//   Save in AppClass.Belege abgelegt, nicht in die SelectLine-Datenbank geschrieben.
using System;
using System.Collections.Generic;

namespace XFakt
{
    public class AppClass
    {
        /// <summary>
        /// Die gespeicherten Belege dieses Prozesses.
        /// </summary>
        public static List<IOleBeleg> Belege { get; } = new List<IOleBeleg>();

        private static readonly Dictionary<string, int> letzteNummer = new Dictionary<string, int>();

        /// <summary>
        /// Name des SQL-Servers mit den Mandantendatenbanken.
        /// </summary>
        public string SQLServer
        {
            get { return Environment.GetEnvironmentVariable("XFAKT_SQLSERVER") ?? "(local)"; }
        }

        /// <summary>
        /// Der gewählte Mandant (SelectLine zeigt dazu seine Auswahl).
        /// </summary>
        public object GetMandant()
        {
            return Environment.GetEnvironmentVariable("XFAKT_MANDANT") ?? "";
        }

        /// <summary>
        /// Legt einen neuen Beleg des Typs mit der nächsten freien Nummer an.
        /// </summary>
        public IOleBeleg NeuerBelegAuto(string belegtyp, object vorlage)
        {
            lock (letzteNummer)
            {
                letzteNummer.TryGetValue(belegtyp, out int nummer);
                letzteNummer[belegtyp] = ++nummer;
                return new Beleg(belegtyp, nummer.ToString());
            }
        }
    }

    public interface IOleBeleg
    {
        void SetAdresse(string adressnummer);
        OlePos CreatePos(string positionstyp);
        object GetField(string feldname);
        void Save();
    }

    internal class Beleg : IOleBeleg
    {
        private readonly Dictionary<string, object> felder = new Dictionary<string, object>();

        /// <summary>
        /// Positionen nach Positionsnummer; eine gleiche Nummer ersetzt die frühere Position.
        /// </summary>
        public SortedDictionary<int, OlePos> Positionen { get; } = new SortedDictionary<int, OlePos>();

        public Beleg(string belegtyp, string belegnummer)
        {
            felder["Belegtyp"] = belegtyp;
            felder["Belegnummer"] = belegnummer;
        }

        public void SetAdresse(string adressnummer)
        {
            felder["Adressnummer"] = adressnummer;
        }

        public OlePos CreatePos(string positionstyp)
        {
            return new OlePos(this, positionstyp);
        }

        public object GetField(string feldname)
        {
            felder.TryGetValue(feldname, out object wert);
            return wert;
        }

        public void Save()
        {
            lock (AppClass.Belege)
            {
                AppClass.Belege.Add(this);
            }
        }
    }

    public class OlePos
    {
        private readonly Beleg beleg;

        public string Positionstyp { get; }
        public string EingabeMenge { get; private set; }
        public string Artikel { get; private set; }
        public double EinzelPreis { get; private set; }
        public double SteuerProzent { get; private set; }

        internal OlePos(Beleg beleg, string positionstyp)
        {
            this.beleg = beleg;
            Positionstyp = positionstyp;
        }

        public void SetEingabeMenge(string menge)
        {
            EingabeMenge = menge;
        }

        public void SetArtikel(string artikelnummer)
        {
            Artikel = artikelnummer;
        }

        public void SetEinzelPreis(double preis)
        {
            EinzelPreis = preis;
        }

        public void SetSteuerProzent(double prozent)
        {
            SteuerProzent = prozent;
        }

        /// <summary>
        /// Legt die Position unter der Nummer in den Beleg.
        /// </summary>
        public void Save(int positionsnummer)
        {
            beleg.Positionen[positionsnummer] = this;
        }
    }
}
