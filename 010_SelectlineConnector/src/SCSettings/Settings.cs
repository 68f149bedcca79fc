using brideTor;

namespace SelectlineConnector.SCSettings
{
    /// <summary>
    /// Fertige Schnittstellen zum conf-File
    /// </summary>
    static class Settings
    {
        #region Feste Infos

        /// <summary>
        /// Liefert den Modulnamen des Skriptes
        /// </summary>
        public static string ModulName
        {
            get { return "Connector für Selectline"; }
        }

        /// <summary>
        /// Liefert die Eintragung wie dieser Connector in der Konfigurationsoberfläche in zaltetix angezeigt wird
        /// </summary>
        public static string MenueEintrag
        {
            get { return "SelectLine"; }
        }

        /// <summary>
        /// Liefert den doppelten Modulnamen
        /// </summary>
        public static string ModulKennungOptionen
        {
            // Prefix of every option key below, e.g. "SelectlineConnector.Init". Changing it
            // leaves all stored settings under the old keys unread.
            get { return "SelectlineConnector"; }
        }

        #endregion

        #region Optionen für die Einstellungen-Schleife

        public static bool IstInitialisiert
        {
            // Only the stored string "1" counts as initialised; unset reads "0". InitialisiereApp
            // loops until this is true.
            get { return Option.LeseOption(ModulKennungOptionen + ".Init", "", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".Init", "", val);
            }
        }

        /// <summary>
        /// Benutzt bei ArtikelImport als Matching?
        /// </summary>
        public static bool MatchingOptionEMailAdresse
        {
            // The boolean options here store "1" or "0"; any other stored text reads as false.
            get { return Option.LeseOption(ModulKennungOptionen + ".MatchingOptionen", "EmailAdresse", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".MatchingOptionen", "EmailAdresse", val);
            }
        }

        /// <summary>
        /// Benutzt bei ArtikelImport als Matching?
        /// </summary>
        public static bool MatchingOptionFirma
        {
            get { return Option.LeseOption(ModulKennungOptionen + ".MatchingOptionen", "Firma", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".MatchingOptionen", "Firma", val);
            }
        }

        /// <summary>
        /// Benutzt bei ArtikelImport als Matching?
        /// </summary>
        public static bool MatchingOptionName
        {
            get { return Option.LeseOption(ModulKennungOptionen + ".MatchingOptionen", "Name", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".MatchingOptionen", "Name", val);
            }
        }

        /// <summary>
        /// Benutzt bei ArtikelImport als Matching?
        /// </summary>
        public static bool MatchingOptionAdresse
        {
            get { return Option.LeseOption(ModulKennungOptionen + ".MatchingOptionen", "Adresse", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".MatchingOptionen", "Adresse", val);
            }
        }

        /// <summary>
        /// Was soll beim Datenimport passieren
        /// </summary>
        public static bool BestellungsOptionenUeberschreiben
        {
            // The three order options are separate keys; each setter writes only its own flag.
            get { return Option.LeseOption(ModulKennungOptionen + ".BestellungsOptionen", "Ueberschreiben", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".BestellungsOptionen", "Ueberschreiben", val);
            }
        }
        
        /// <summary>
        /// Was soll beim Datenimport passieren
        /// </summary>
        public static bool BestellungsOptionenVerwerfen
        {
            get { return Option.LeseOption(ModulKennungOptionen + ".BestellungsOptionen", "Verwerfen", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".BestellungsOptionen", "Verwerfen", val);
            }
        }
        
        /// <summary>
        /// Was soll beim Datenimport passieren
        /// </summary>
        public static bool BestellungsOptionenNeu
        {
            get { return Option.LeseOption(ModulKennungOptionen + ".BestellungsOptionen", "Neu", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".BestellungsOptionen", "Neu", val);
            }
        }

        /// <summary>
        /// Liefert die Belegtypkennung (eins Zeichen, weil die Datenbank das nur so tut)
        /// </summary>
        public static string Belegtypkennung
        {
            get
            {
                var tmp = Option.LeseOption(ModulKennungOptionen + ".Belegkennung", "");
                if (tmp != "")
                {
                    // Only the first character is returned, e.g. stored "RE" reads as "R"; an
                    // empty value stays empty.
                    tmp = tmp.Substring(0, 1);
                }
                return tmp;
            }
            set
            {
                string tmp = "";
                // Null or whitespace-only input is stored as empty; otherwise only the first
                // character is kept, so " X" is stored as a single space.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    tmp = value.Substring(0, 1);
                }
                Option.SchreibeOption(ModulKennungOptionen + ".Belegkennung", tmp);
            }
        }

        /// <summary>
        /// Liefert den Mandanten
        /// </summary>
        public static string Mandant
        {
            get
            {
                // Unset reads as an empty string.
                return Option.LeseOption(ModulKennungOptionen + ".Mandant", "", "");
            }
            set
            {
                Option.SchreibeOption(ModulKennungOptionen + ".Mandant", "", value);
            }
        }

        /// <summary>
        /// Liefert den Benutzernamen
        /// </summary>
        public static string SqlBenutzer
        {
            get
            {
                // Kept in plain text, unlike the password below.
                return Option.LeseOption(ModulKennungOptionen + ".SqlAuth", "Benutzername", "");
            }
            set
            {
                Option.SchreibeOption(ModulKennungOptionen + ".SqlAuth", "Benutzername", value);
            }
        }

        /// <summary>
        /// Liefert das Kennwort
        /// </summary>
        public static string SqlKennwort
        {
            get
            {
                // The option holds the encoded form; read and write only through this property so
                // Decodiere and Codiere stay paired.
                string tmp = Option.LeseOption(ModulKennungOptionen + ".SqlAuth", "Kennwort", "");
                tmp = VerschluesselungBenutzer.Decodiere(tmp);
                return tmp;
            }
            set
            {
                string tmp = VerschluesselungBenutzer.Codiere(value);
                Option.SchreibeOption(ModulKennungOptionen + ".SqlAuth", "Kennwort", tmp);
            }
        }

        /// <summary>
        /// Zeigt an ob der Connector unter dem Windwosbenutzer auf den Mandanten-Datenbank zugreift oder nicht
        /// </summary>
        public static bool SqlWindowsAuth
        {
            get
            {
                // Unlike the flags above this uses "true"/"false", compared case-sensitively:
                // stored "True" or "1" reads as false.
                return Option.LeseOption(ModulKennungOptionen + ".SqlAuth", "WindowsAuth", "false") == "true";
            }
            set
            {
                if (value)
                {
                    Option.SchreibeOption(ModulKennungOptionen + ".SqlAuth", "WindowsAuth", "true");
                }
                else
                {
                    Option.SchreibeOption(ModulKennungOptionen + ".SqlAuth", "WindowsAuth", "false");
                }
            }
        }

        /// <summary>
        /// Liefert den Script-Namen der Artikel-Vorverarbeitung für Selectline
        /// </summary>
        public static string ScriptArtikelSL
        {
            get
            {
                // Stores only the script name; unset is empty.
                return Option.LeseOption(ModulKennungOptionen + ".ArtikelImport.Skripte", "sl", "");
            }
            set
            {
                Option.SchreibeOption(ModulKennungOptionen + ".ArtikelImport.Skripte", "sl", value);
            }
        }

        /// <summary>
        /// Liefert den Script-Namen der Artikel-Vorverarbeitung für zaltetix
        /// </summary>
        public static string ScriptArtikelY42
        {
            get
            {
                return Option.LeseOption(ModulKennungOptionen + ".ArtikelImport.Skripte", "zaltetix", "");
            }
            set
            {
                Option.SchreibeOption(ModulKennungOptionen + ".ArtikelImport.Skripte", "zaltetix", value);
            }
        }

        /// <summary>
        /// Liefert den Script-Namen der Bestellung
        /// </summary>
        public static string ScriptBestellung
        {
            get
            {
                return Option.LeseOption(ModulKennungOptionen + ".BestellungExport.Skript", "", "");
            }
            set
            {
                Option.SchreibeOption(ModulKennungOptionen + ".BestellungExport.Skript", "", value);
            }
        }

        /// <summary>
        /// Liefert den Wert ob auch offene Bestellungen für die Artikelverfügbarkeit mit beachtet werden sollen
        /// </summary>
        public static bool OffeneBestellungenBeachten
        {
            get
            {
                // Unset defaults to "1", so open orders count unless switched off.
                string val = Option.LeseOption(ModulKennungOptionen + ".ArtikelImport.OffeneBestellungenBeachten", "", "1");
                return val == "1";
            }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".ArtikelImport.OffeneBestellungenBeachten", "", val);
            }
        }

        /// <summary>
        /// Liefert den Adressbuchempfänger (ID) für mehrere Funktionen (Bestellungen/MailRoutine/ConnectorSpezielles)
        /// </summary>
        public static int EmpfaengerBenachrichtigungen
        {
            get
            {
                int re;
                // Built on every read, even when the stored id is used.
                Gruppe standardEmpfaenger = new Gruppe("ad");
                // An unset value reads "-1". Text that is not a valid Int32, e.g. "abc" or a
                // number too large, throws and falls back to the id of the "ad" group, as does an
                // id whose group has an empty or whitespace name.
                string val = Option.LeseOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", "-1");
                try
                {
                    re = System.Convert.ToInt32(val);
                    //prüfe noch ob die Gruppe auch so existiert (könnte gelöscht sein)
                    if (string.IsNullOrWhiteSpace(new Gruppe(re).Name))
                    {
                        re = standardEmpfaenger.Id; //setze sie hart auf den Admin zurück
                    }
                }
                catch
                {
                    re = standardEmpfaenger.Id;
                }
                return re;
            }
            set
            {

                // Stored without checking that the group exists; the getter does that check.
                Option.SchreibeOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", value.ToString());
            }
        }

        /// <summary>
        /// Liefert die Mindestgröße der Datei, damit die Datei als Volltreffer (Komplettimport) angesehen wird
        /// </summary>
        public static int MinGroesseDatei
        {
            get
            {
                int re;
                // Non-numeric or out-of-range text falls back to 50, the same as the unset
                // default.
                string val = Option.LeseOption(ModulKennungOptionen + ".ArtikelImport.Komplett", "mingroesse_datei", "50");
                try
                {
                    // Negative numbers pass unchanged.
                    re = System.Convert.ToInt32(val);
                }
                catch
                {
                    re = 50;
                }
                return re;
            }
            set
            {

                Option.SchreibeOption(ModulKennungOptionen + ".ArtikelImport.Komplett", "mingroesse_datei", value.ToString());
            }
        }

        /// <summary>
        /// Liefert die letzten X Minuten an dem die Datei im Zielverzeichnis geändert gewesen sein muss
        /// </summary>
        public static int MonitoringDatenAlterMinuten
        {
            get
            {
                int re;
                // Unset or non-numeric values give 20 minutes.
                string val = Option.LeseOption(ModulKennungOptionen + ".Monitoring.Daten", "alter_minuten", "20");
                try
                {
                    re = System.Convert.ToInt32(val);
                }
                catch
                {
                    re = 20;
                }
                return re;
            }
            set
            {

                Option.SchreibeOption(ModulKennungOptionen + ".Monitoring.Daten", "alter_minuten", value.ToString());
            }
        }

        /// <summary>
        /// Liefert die ANzahl an Minuten bis zu wann geprüft werden soll ob der ArtikelImport gestartet wurde
        /// </summary>
        public static int MonitoringStartNachMinuten
        {
            get
            {
                int re;
                // Unset reads as 15 minutes.
                string val = Option.LeseOption(ModulKennungOptionen + ".Monitoring.Start", "nach_minuten", "15");
                try
                {
                    re = System.Convert.ToInt32(val);
                }
                catch
                {
                    re = 2;
                }
                return re;
            }
            set
            {

                Option.SchreibeOption(ModulKennungOptionen + ".Monitoring.Start", "nach_minuten", value.ToString());
            }
        }

        /// <summary>
        /// Liefert die Anzahl an Artikeln die mindestens in der Export-Datei sein müssen
        /// </summary>
        public static int MonitoringMinArtikel
        {
            get
            {
                int re;
                // Unset or non-numeric values give 50 articles.
                string val = Option.LeseOption(ModulKennungOptionen + ".Monitoring.Artikel", "min", "50");
                try
                {
                    re = System.Convert.ToInt32(val);
                }
                catch
                {
                    re = 50;
                }
                return re;
            }
            set
            {

                Option.SchreibeOption(ModulKennungOptionen + ".Monitoring.Artikel", "min", value.ToString());
            }
        }

        /// <summary>
        /// Liefert den Wert für das Intervall des ImportArtikel-Timers (Wert in Sekunden)
        /// </summary>
        public static int TimerImportArtikel
        {
            get
            {
                int re;
                // Value in seconds: unset or non-numeric gives 60, one run per minute.
                string val = Option.LeseOption(ModulKennungOptionen + ".Timer.ImportArtikel", "60");
                try
                {
                    re = System.Convert.ToInt32(val);
                }
                catch
                {
                    re = 60;
                }
                return re;
            }
            set
            {
                // Values below one second are stored as 1, e.g. 0 or -5 become 1; the getter does
                // not repeat this check.
                if (value < 1)
                {
                    value = 1;
                }

                // Read and written with the two-argument Option calls; keep both forms in step.
                Option.SchreibeOption(ModulKennungOptionen + ".Timer.ImportArtikel", value.ToString());
            }
        }

        /// <summary>
        /// Liefert den Wert für das Intervall des ExportBestellungen-Timers (Wert in Sekunden)
        /// </summary>
        public static int TimerExportBestellungen
        {
            get
            {
                int re;
                // Unset or non-numeric gives 300 seconds, five minutes.
                string val = Option.LeseOption(ModulKennungOptionen + ".Timer.ExportBestellungen", "300");
                try
                {
                    re = System.Convert.ToInt32(val);
                }
                catch
                {
                    re = 300;
                }
                return re;
            }
            set
            {
                // Same lower bound of one second as TimerImportArtikel.
                if (value < 1)
                {
                    value = 1;
                }

                Option.SchreibeOption(ModulKennungOptionen + ".Timer.ExportBestellungen", value.ToString());
            }
        }
        #endregion
    }
}
