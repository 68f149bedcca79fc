/*
 * Static accessors that read and write settings through Option, with every key prefixed by
 * "idealoConnector." plus AktModul.Kennung. Most getters fall back to a default when the stored
 * value is missing or cannot be converted. The credentials are encoded with
 * VerschluesselungBenutzer on write and decoded on read, and "fehler" is returned if decoding
 * throws. The recipient group falls back to the ID of Gruppe("ad"), and the import interval falls
 * back to 300 seconds.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using brideTor;

namespace IdealoConnector.ISettings
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal static class Settings
    {
        /// <summary>
        /// Held only in memory, never stored as an option, and read by APIAdresse on every access.
        /// </summary>
        public static bool idealo_sandbox;

        public static string ModulName => "zaltetix Connector für idealo";

        public static string MenueEintrag => "idealo";

        public static string ModulKennungOptionen => "idealoConnector." + AktModul.Kennung;

        public static bool IstInitialisiert
        {
            // Only the stored string "1" counts as initialised, and a missing value reads as "0".
            get => Option.LeseOption(ModulKennungOptionen + ".Init", "", "0") == "1"; 
            set
            {
                var setze = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".Init", "", setze);
            }
        }

        /// <summary>
        /// idealo_sandbox is not stored here and must be set before this is read. The live address can be
        /// pointed elsewhere by the option .APIAdresse (e.g. at a test server).
        /// </summary>
        public static string APIAdresse => idealo_sandbox ? "https://orders-sandbox.idealo.com" : Option.LeseOption(ModulKennungOptionen + ".APIAdresse", "https://orders.idealo.com");

        // clientId für die API-Authorisierung
        public static string ClientId
        {
            get
            {
                // Any exception while decoding returns the literal "fehler", so callers get a
                // string rather than an exception.
                try { return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth", "clientId", "")); }
                catch { return "fehler"; }
            }
            set => Option.SchreibeOption(ModulKennungOptionen + ".Auth", "clientId", VerschluesselungBenutzer.Codiere(value));
        }

        // clientPasswort für die API-Authorisierung
        public static string ClientPasswort
        {
            get
            {
                // Same decoding fallback as ClientId.
                try { return VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Auth", "clientPasswort", "")); }
                catch { return "fehler"; }
            }
            set => Option.SchreibeOption(ModulKennungOptionen + ".Auth", "clientPasswort", VerschluesselungBenutzer.Codiere(value));       
        }

        // die ID der Gruppe, die die Benachrichtigungen erhält
        public static int EmpfaengerBenachrichtigungen
        {
            get
            {
                int gruppenId;
                // Supplies the fallback ID and is constructed even when the stored ID turns out to
                // be valid.
                Gruppe gruppe = new Gruppe("ad");
                string wert = Option.LeseOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", "-1");
                // A stored ID is kept only if it converts and new Gruppe(id) has a non-blank Name.
                // A value such as "abc" throws in Convert and ends in the fallback.
                try { gruppenId = Convert.ToInt32(wert); if (string.IsNullOrWhiteSpace(new Gruppe(gruppenId).Name)) gruppenId = gruppe.Id; }
                catch { gruppenId = gruppe.Id; }
                return gruppenId;
            }
            set => Option.SchreibeOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", value.ToString());
        }

        // Zeitabstand in Sekunden, wie oft der Bestellimport gestartet wird
        // Standardwert: 300sek
        public static int TimerImportBestellungen
        {
            get
            {
                int sekunden;
                string wert = Option.LeseOption(ModulKennungOptionen + ".Timer.ImportBestellungen", "300");
                // Non-numeric or out-of-range text such as "5min" throws and yields 300. The
                // getter does not apply the setter's lower bound, so a stored "0" reads back as 0.
                try { sekunden = Convert.ToInt32(wert); }
                catch { sekunden = 300; }
                return sekunden;
            }
            set
            {
                // For example, 0 or -5 are stored as "1".
                if (value < 1) value = 1; // nicht schneller als jede Sekunde ausführbar
                Option.SchreibeOption(ModulKennungOptionen + ".Timer.ImportBestellungen", value.ToString());
            }
        }
    }
}
