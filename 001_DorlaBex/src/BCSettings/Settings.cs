using brideTor;

namespace DorlaBex.BCSettings
{
    /// <summary>
    /// Fertige Schnittstellen zu den Optionen (y42.optionen) des Connectors
    /// </summary>
    static class Settings
    {
        #region Feste Infos

        /// <summary>
        /// Liefert den Modulnamen
        /// </summary>
        public static string ModulName
        {
            get { return "Connector für GARROLIN ShopControl3"; }
        }

        /// <summary>
        /// Liefert die Eintragung wie dieser Connector in der Konfigurationsoberfläche in zaltetix angezeigt wird
        /// </summary>
        public static string MenueEintrag
        {
            get { return "GARROLIN ShopControl3"; }
        }

        /// <summary>
        /// Liefert die Modulkennung (Präfix aller Optionen und import_kennung der Daten)
        /// </summary>
        public static string ModulKennungOptionen
        {
            get { return "DorlaBex"; }
        }

        #endregion

        #region Optionen für die Einstellungen-Schleife

        public static bool IstInitialisiert
        {
            get { return Option.LeseOption(ModulKennungOptionen + ".Init", "", "0") == "1"; }
            set
            {
                string val = value ? "1" : "0";
                Option.SchreibeOption(ModulKennungOptionen + ".Init", "", val);
            }
        }

        /// <summary>
        /// Liefert den Script-Text der Artikel-Vorverarbeitung der CSV-Daten
        /// </summary>
        public static string ScriptArtikelCSV
        {
            get
            {
                return Option.LeseOption(ModulKennungOptionen + ".ArtikelImport.Skripte", "csv", "");
            }
            set
            {
                Option.SchreibeOption(ModulKennungOptionen + ".ArtikelImport.Skripte", "csv", value);
            }
        }

        /// <summary>
        /// Liefert den Script-Text der Artikel-Vorverarbeitung für zaltetix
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
        /// Liefert den Script-Text der Bestellung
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
        /// Liefert den Adressbuchempfänger (ID) für mehrere Funktionen (Bestellungen/MailRoutine/ConnectorSpezielles)
        /// </summary>
        public static int EmpfaengerBenachrichtigungen
        {
            get
            {
                int re;
                Gruppe standardEmpfaenger = new Gruppe("ad");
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
                Option.SchreibeOption(ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", value.ToString());
            }
        }

        /// <summary>
        /// Liefert die Mindestgröße (KB) der Datei, damit die Datei als Volltreffer (Komplettimport) angesehen wird
        /// </summary>
        public static int MinGroesseDatei
        {
            get { return LeseZahl(".ArtikelImport.Komplett", "mingroesse_datei", 50); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".ArtikelImport.Komplett", "mingroesse_datei", value.ToString()); }
        }

        /// <summary>
        /// Liefert die letzten X Minuten an dem die Datei im Zielverzeichnis geändert gewesen sein muss
        /// </summary>
        public static int MonitoringDatenAlterMinuten
        {
            get { return LeseZahl(".Monitoring.Daten", "alter_minuten", 20); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Monitoring.Daten", "alter_minuten", value.ToString()); }
        }

        /// <summary>
        /// Liefert die Anzahl an Minuten bis zu wann geprüft werden soll ob der ArtikelImport gestartet wurde
        /// </summary>
        public static int MonitoringStartNachMinuten
        {
            get { return LeseZahl(".Monitoring.Start", "nach_minuten", 15); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Monitoring.Start", "nach_minuten", value.ToString()); }
        }

        /// <summary>
        /// Liefert die Anzahl an Artikeln die mindestens in der Export-Datei sein müssen
        /// </summary>
        public static int MonitoringMinArtikel
        {
            get { return LeseZahl(".Monitoring.Artikel", "min", 50); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Monitoring.Artikel", "min", value.ToString()); }
        }

        /// <summary>
        /// Liefert den Wert für das Intervall des ImportArtikel-Timers (Wert in Sekunden)
        /// </summary>
        public static int TimerImportArtikel
        {
            get { return LeseZahl(".Timer.ImportArtikel", "", 60); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Timer.ImportArtikel", "", (value < 1 ? 1 : value).ToString()); }
        }

        /// <summary>
        /// Liefert den Wert für das Intervall des ExportBestellungen-Timers (Wert in Sekunden)
        /// </summary>
        public static int TimerExportBestellungen
        {
            get { return LeseZahl(".Timer.ExportBestellungen", "", 300); }
            set { Option.SchreibeOption(ModulKennungOptionen + ".Timer.ExportBestellungen", "", (value < 1 ? 1 : value).ToString()); }
        }

        #endregion

        /// <summary>
        /// Liest eine ganzzahlige Option, bei fehlender oder ungültiger Angabe gilt der Standardwert
        /// </summary>
        private static int LeseZahl(string schluessel, string parameter, int standard)
        {
            try
            {
                return System.Convert.ToInt32(Option.LeseOption(ModulKennungOptionen + schluessel, parameter, standard.ToString()));
            }
            catch
            {
                return standard;
            }
        }
    }
}
