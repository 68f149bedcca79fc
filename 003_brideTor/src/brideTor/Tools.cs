/*
 * Collects stand-alone helpers used across the modules: MD5 hashes as hex text, deleting and
 * copying directories, a temporary data folder with a copy of y42-DB.cfg, a test for locked files,
 * GTIN check digits, comparing dictionaries, guessing a CSV separator, and country lookups by ISO2
 * code. Only the country lookups share state: a list built once from Laender_Tools, which both
 * ISO2 converters search through SucheLand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using brideTor.Models.Tools;

namespace brideTor
{
    /// <summary>
    /// Allgemeine Hilfsfunktionen der Module.
    /// </summary>
    public static class Tools
    {
        public static string CreateMD5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The text is hashed as UTF-8 bytes, so equal strings always give the same
                // 32-character result.
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }
        }

        public static string CreateMD5(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Two uppercase hex digits per byte, so the 16 bytes of an MD5 give 32 characters.
        /// </summary>
        private static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static void RecursiveDeleteDir(string pfad)
        {
            if (Directory.Exists(pfad))
            {
                // Deletes the folder with all its contents; a folder that does not exist is not an
                // error.
                Directory.Delete(pfad, true);
            }
        }

        public static void DirectoryCopy(string quelle, string ziel, bool mitUnterverzeichnissen)
        {
            Directory.CreateDirectory(ziel);
            foreach (string datei in Directory.GetFiles(quelle))
            {
                // Files that already exist in the target are overwritten.
                File.Copy(datei, Path.Combine(ziel, Path.GetFileName(datei)), true);
            }
            if (mitUnterverzeichnissen)
            {
                foreach (string verz in Directory.GetDirectories(quelle))
                {
                    DirectoryCopy(verz, Path.Combine(ziel, Path.GetFileName(verz)), true);
                }
            }
        }

        /// <summary>
        /// Neues temporaeres Datenverzeichnis mit einer Kopie der y42-DB.cfg (fuer WartungsModul und Restart);
        /// "" bei einem Fehler.
        /// </summary>
        public static string ErstelleTemporaeresDatenverzeichnis()
        {
            try
            {
                // The GUID in the name keeps calls from sharing a folder; the trailing separator
                // lets callers append file names directly.
                string verz = Path.Combine(Path.GetTempPath(), "_y42_" + Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(verz);
                File.Copy(Path.Combine(Datenverzeichnis.Pfad, "y42-DB.cfg"), Path.Combine(verz, "y42-DB.cfg"));
                return verz;
            }
            catch
            {
                // Any failure, such as a missing y42-DB.cfg, gives an empty string instead of an
                // exception.
                return "";
            }
        }

        public static bool IsFileLocked(string datei)
        {
            try
            {
                // An exclusive read-write open fails while another handle is open; on success the
                // handle is closed at once.
                using (File.Open(datei, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                // FileNotFoundException is an IOException too, so a missing file also yields true.
                return true;
            }
        }

        /// <summary>
        /// GTIN-8, -12, -13 oder -14 mit richtiger Pruefziffer.
        /// </summary>
        public static bool IstGTINKorrekt(string gtin)
        {
            // Only plain digit strings of length 8, 12, 13 or 14 are checked; null or any other
            // input is false.
            if (string.IsNullOrEmpty(gtin) || !new[] { 8, 12, 13, 14 }.Contains(gtin.Length) || !gtin.All(char.IsDigit))
            {
                return false;
            }
            int summe = 0;
            // Example 12345670: from the second-to-last digit leftward, 7*3 + 6 + 5*3 + 4 + 3*3 +
            // 2 + 1*3 = 60, and (10 - 0) % 10 = 0 matches the last digit.
            for (int i = 0; i < gtin.Length - 1; i++)
            {
                // von rechts gezaehlt: die Ziffer neben der Pruefziffer zaehlt dreifach
                summe += (gtin[gtin.Length - 2 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            }
            return (10 - summe % 10) % 10 == gtin[gtin.Length - 1] - '0';
        }

        public static bool SindDictionariesGleich<TKey, TValue>(IDictionary<TKey, TValue> a, IDictionary<TKey, TValue> b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            // Equal counts, plus every key of a found in b with an equal value, means the key sets
            // are the same.
            return a.Count == b.Count && a.All(e => b.TryGetValue(e.Key, out TValue wert) && Equals(e.Value, wert));
        }

        /// <summary>
        /// Das Trennzeichen, das in jeder der ersten Zeilen am haeufigsten vorkommt.
        /// </summary>
        public static char ErkenneCsvSeparator(string datei, int anzahlZeilen = 10, char[] kandidaten = null)
        {
            kandidaten = kandidaten ?? new[] { ';', ',', '\t', '|' };
            // Blank lines are skipped, and at most anzahlZeilen lines are read.
            List<string> zeilen = File.ReadLines(datei).Where(z => z.Trim() != "").Take(anzahlZeilen).ToList();
            char separator = kandidaten[0];
            int besteAnzahl = 0;
            foreach (char kandidat in kandidaten)
            {
                List<int> anzahl = zeilen.Select(z => z.Count(c => c == kandidat)).ToList();
                // A candidate is scored by its lowest count over all lines, so it must appear in
                // every line; ties keep the earlier candidate. Example: lines a;b;c and a,b;c give
                // ';' a minimum of 1 and ',' a minimum of 0, so ';' wins. With no lines, the first
                // candidate is returned.
                if (anzahl.Count > 0 && anzahl.Min() > besteAnzahl)
                {
                    besteAnzahl = anzahl.Min();
                    separator = kandidat;
                }
            }
            return separator;
        }

        /// <summary>
        /// Deutsche Bezeichnung des Landes zum ISO2-Code; der Code selbst, wenn er unbekannt ist.
        /// </summary>
        public static string LaenderBezeichnungMitCountryCode(string iso2)
        {
            CountryCodes land = SucheLand(iso2);
            return land == null ? iso2 : land.Bezeichnung;
        }

        public static string CountryISO2Convert(string iso2)
        {
            CountryCodes land = SucheLand(iso2);
            return land == null ? iso2 : land.ISO3;
        }

        private static readonly List<CountryCodes> laender = new Laender_Tools().CountryCodes;

        private static CountryCodes SucheLand(string iso2)
        {
            // The code is trimmed and compared without regard to case, so ' de ' and 'DE' find the
            // same entry.
            return laender.FirstOrDefault(l => string.Equals(l.ISO2, iso2?.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
