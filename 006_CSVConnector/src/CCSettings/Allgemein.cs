/*
 * Exposes the module's fixed display name and options key, plus two values kept through Option: an
 * initialisation flag and the CSV import timer setting, which is stored as text and read back as
 * an integer.
 */
namespace CSVConnector.CCSettings
{
    using System;
    using brideTor;

    class Allgemein
    {
        public static string ModulName
        {
            get { return "zaltetix für CSV-Dateien"; }
        }

        public static string ModulKennungOptionen
        {
            get { return "CSVConnector"; }
        }

        public static bool IstInitialisiert
        {
            // Only the stored text "1" counts as initialised; "0" or any other value reads as
            // false.
            get { return Option.LeseOption("CSVConnector.Init", "", "0") == "1"; }
            set
            {
                string v = (value) ? "1" : "0";
                Option.SchreibeOption("CSVConnector.Init", "", v);
            }
        }

        public static int TimerImportCsv
        {
            get
            {
                int val;
                string txt = Option.LeseOption("CSVConnector.Timer.ImportCSV", "300");
                try
                {
                    val = Convert.ToInt32(txt);
                }
                catch
                {
                    // Stored text that cannot be converted falls back to 300.
                    val = 300;
                }
                return val;
            }
            set
            {
                // Values below 1 are stored as 1, e.g. 0 or -5 become "1".
                if (value < 1)
                {
                    value = 1;
                }
                Option.SchreibeOption("CSVConnector.Timer.ImportCSV", value.ToString());
            }
        }
    }
}
