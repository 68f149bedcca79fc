/*
 * Lets the user pick a supplier import file and map its CSV header columns onto the stored import
 * fields. The constructor copies the stored file name, separator and header line into private
 * fields, and choosing a file only updates those fields, through separator detection and a read of
 * the file's first line. InitDialog rebuilds every combo box from the cached header, with a
 * placeholder at index 0 meaning the field is not mapped. Nothing reaches CCSettings until the OK
 * handler, which requires an import-key mapping and then writes the cached file data and all
 * mappings together.
 */
namespace CSVConnector.Dialoge.Einstellungen.Lieferantenimport
{
    using CsvHelper;
    using CsvHelper.Configuration;
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using brideTor;

    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// Column separator for the header; comes from settings, then from detection on the chosen
        /// file.
        /// </summary>
        private string trenner;
        /// <summary>
        /// Trimmed first line of the import file, e.g. "Nr;Name;Ort"; empty if the chosen file does
        /// not exist.
        /// </summary>
        private string kopfZeile;
        /// <summary>
        /// Path of the chosen import file; set as soon as a file is picked, even if reading it then
        /// fails.
        /// </summary>
        private string dateiName;

        public Dialog()
        {
            /*
             * Handbuchtext aufrufen
             */
            Handbuch = "admin";
            HilfeDatei = "lieferanten-import";

            /*
             * Zeichne den Dialog
             */
            InitializeComponent();

            // Working copies: these fields change on file selection and are written back to
            // settings only in Button_Click.
            this.trenner = CCSettings.ImportLieferanten.Trenner;
            this.kopfZeile = CCSettings.ImportLieferanten.Kopfzeile;
            this.dateiName = CCSettings.ImportLieferanten.ImportDatei;

            /*
             * Standardwerte in Dialog übernehmen
             */
            InitDialog();

            /*
             * Wenn der Dateiname noch nicht bekannt ist, direkt den Datei-Öffnen-Dialog aufrufen
             */
            if (String.IsNullOrWhiteSpace(this.label_Dateiname.Content.ToString()))
            {
                // Opens the file picker after a 100 ms delay; the continuation runs on a
                // thread-pool thread, so the call is marshalled back onto the UI thread with
                // Dispatcher.Invoke. Passing null for sender and event args works because the
                // handler uses neither.
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(delegate
                    {
                        Button_Auswaehlen_Click(null, null);
                    });
                });
            }

        }


        /// <summary>Standardwerte aus der Option in den Dialog laden</summary>
        private void InitDialog()
        {
            // Called from the constructor and after every file selection, so it rebuilds the whole
            // dialog state from the cached fields.
            this.label_Dateiname.Content = this.dateiName;

            /*
             * Header mit Ersetzungszeichen zu einer Liste verarbeiten
             */
            string header = this.kopfZeile;
            // Stays empty when no header is cached, leaving each combo box with only the
            // placeholder.
            ArrayList spalten = new ArrayList();
            if (!String.IsNullOrWhiteSpace(header))
            {
                using (var reader = new StringReader(header))
                using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                {
                    csv.Configuration.Delimiter = this.trenner;
                    // Read pulls the single line from the header text and ReadHeader turns it into
                    // the header record.
                    csv.Read();
                    csv.ReadHeader();

                    // Example: header "Nr;Name;Ort" with separator ";" yields the columns Nr, Name
                    // and Ort.
                    spalten = new ArrayList(csv.Context.HeaderRecord);
                }
            }

            // Preselection uses the mapping stored in settings, not the current combo box choice,
            // so unsaved selections are reset whenever InitDialog runs again.
            this.FuelleDropDown(this.liste.comboBox_Kennung, spalten, CCSettings.ImportLieferanten.FeldImportKennung);
            this.FuelleDropDown(this.liste.comboBox_Name, spalten, CCSettings.ImportLieferanten.FeldName);

            this.FuelleDropDown(this.liste.comboBox_KennungMarke, spalten, CCSettings.ImportLieferanten.FeldKennungMarke);

            this.FuelleDropDown(this.liste.comboBox_FreiFeld1, spalten, CCSettings.ImportLieferanten.FeldFreifeld1);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld2, spalten, CCSettings.ImportLieferanten.FeldFreifeld2);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld3, spalten, CCSettings.ImportLieferanten.FeldFreifeld3);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld4, spalten, CCSettings.ImportLieferanten.FeldFreifeld4);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld5, spalten, CCSettings.ImportLieferanten.FeldFreifeld5);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld6, spalten, CCSettings.ImportLieferanten.FeldFreifeld6);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld7, spalten, CCSettings.ImportLieferanten.FeldFreifeld7);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld8, spalten, CCSettings.ImportLieferanten.FeldFreifeld8);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld9, spalten, CCSettings.ImportLieferanten.FeldFreifeld9);
            this.FuelleDropDown(this.liste.comboBox_FreiFeld10, spalten, CCSettings.ImportLieferanten.FeldFreifeld10);


        }

        /// <summary>
        /// Dropdowns mit den Daten befüllen.
        /// Das erste Element in den aktuellen Wert setzen
        /// </summary>
        /// <param name="control">Control, in denen die ArrayList eingefügt wird</param>
        /// <param name="header">ArrayList mit den Spaltenüberschriften</param>
        /// <param name="feld">Name der Spalte, die ausgewählt sein muss</param>
        private void FuelleDropDown(ComboBox control, ArrayList header, string feld)
        {
            // Clearing first keeps repeated calls from piling up duplicate entries.
            control.Items.Clear();
            // Index 0 is always this placeholder; Button_Click stores an empty field name whenever
            // it is selected.
            control.Items.Add("Feld nicht in Importdatei vorhanden");

            foreach (var str in header)
            {
                control.Items.Add(str);
            }

            if (String.IsNullOrWhiteSpace(feld))
            {
                control.SelectedIndex = 0;
            }
            else
            {
                // Selects the item whose text equals the stored column name, if the current header
                // contains it.
                control.Text = feld;
            }
            // No match leaves SelectedIndex at -1, so the selection falls back to the placeholder,
            // e.g. a stored column "PLZ" missing from the new file shows as unmapped.
            if (control.SelectedIndex < 0)
            {
                control.SelectedIndex = 0;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            /*
             * Prüfen, ob die Mindestanforderungen erfüllt wurden.
             *  - Wichtig ist die Import-Kennung, denn über diese wird der Lieferant dann zugeordnet
             *  - Alle anderen Felder können auch in einem Skript verarbeitet werden
             */
            string w1 = this.liste.comboBox_Kennung.SelectedIndex == 0 ? "" : this.liste.comboBox_Kennung.Text;
            // The import key is the only required mapping; without it nothing is saved and the
            // dialog stays open.
            if (string.IsNullOrWhiteSpace(w1))
            {
                MessageBox.Show("Bitte ordnen Sie mindestens das Feld Import-Kennung zu.",
                              "Import-Kennung benötigt",
                              MessageBoxButton.OK,
                              MessageBoxImage.Information);
                return;
            }

            // The cached file data is persisted only here, so a file chosen in the picker has no
            // effect unless the dialog is confirmed.
            CCSettings.ImportLieferanten.ImportDatei = this.dateiName;
            CCSettings.ImportLieferanten.Kopfzeile = this.kopfZeile;
            CCSettings.ImportLieferanten.Trenner = this.trenner;

            // Each mapping is stored as the chosen column header, or an empty string when the
            // placeholder at index 0 is selected.
            CCSettings.ImportLieferanten.FeldImportKennung = this.liste.comboBox_Kennung.SelectedIndex == 0 ? "" : this.liste.comboBox_Kennung.Text;
            CCSettings.ImportLieferanten.FeldName = this.liste.comboBox_Name.SelectedIndex == 0 ? "" : this.liste.comboBox_Name.Text;

            CCSettings.ImportLieferanten.FeldKennungMarke = this.liste.comboBox_KennungMarke.SelectedIndex == 0 ? "" : this.liste.comboBox_KennungMarke.Text;

            CCSettings.ImportLieferanten.FeldFreifeld1 = this.liste.comboBox_FreiFeld1.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld1.Text;
            CCSettings.ImportLieferanten.FeldFreifeld2 = this.liste.comboBox_FreiFeld2.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld2.Text;
            CCSettings.ImportLieferanten.FeldFreifeld3 = this.liste.comboBox_FreiFeld3.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld3.Text;
            CCSettings.ImportLieferanten.FeldFreifeld4 = this.liste.comboBox_FreiFeld4.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld4.Text;
            CCSettings.ImportLieferanten.FeldFreifeld5 = this.liste.comboBox_FreiFeld5.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld5.Text;
            CCSettings.ImportLieferanten.FeldFreifeld6 = this.liste.comboBox_FreiFeld6.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld6.Text;
            CCSettings.ImportLieferanten.FeldFreifeld7 = this.liste.comboBox_FreiFeld7.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld7.Text;
            CCSettings.ImportLieferanten.FeldFreifeld8 = this.liste.comboBox_FreiFeld8.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld8.Text;
            CCSettings.ImportLieferanten.FeldFreifeld9 = this.liste.comboBox_FreiFeld9.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld9.Text;
            CCSettings.ImportLieferanten.FeldFreifeld10 = this.liste.comboBox_FreiFeld10.SelectedIndex == 0 ? "" : this.liste.comboBox_FreiFeld10.Text;

            this.Close();
        }

        private void Button_Auswaehlen_Click(object sender, RoutedEventArgs e)
        {
            // The first filter, all files, is preselected, so files of any extension are listed.
            var oDlg = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Lieferanten-Import Datei auswählen",
                Filter = "Alle Dateien|*.*|CSV Dateien (*.csv)|*.csv|DAT Dateien (*.dat)|*.dat|TXT Dateien (*.txt)|*.txt",
                DefaultExt = ".*"
            };

            string datei = this.dateiName;
            if ((!string.IsNullOrWhiteSpace(datei)))
            {
                // Starts the picker at the folder and file name currently cached.
                oDlg.InitialDirectory = Path.GetDirectoryName(datei);
                oDlg.FileName = datei;
            }

            if (oDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only a confirmed choice updates the cached file, separator and header.
                SpeichereDateiSettingsZwischen(oDlg.FileName);
            }

            // Runs even when the picker is cancelled, which redraws the dropdowns and resets their
            // selections to the stored mappings.
            InitDialog();
        }


        /// <summary>
        /// Prüft uns speichert das Trennzeichen und die Kopfzeile
        /// </summary>
        /// <param name="datei">Pfad zur Datei</param>
        private void SpeichereDateiSettingsZwischen(string datei)
        {
            // Assigned before the try, so the new path is kept even if detecting the separator or
            // reading the file fails.
            this.dateiName = datei;
            try
            {
                // The detected separator character becomes the delimiter used below and later in
                // InitDialog.
                this.trenner = Tools.ErkenneCsvSeparator(datei, 10, null).ToString();

                /*
                 * Die obere Zeile der Datei als Kopfzeile merken; Enter-Zeichen am Ende entfernen
                 * Encoding: Im CSV Helper habe ich festgestellt, dass nur das Encoding=1252 eine sichere Erkennung der Zeilen gibt.
                 * Hier soll Encoding1252 einzig der Erkennung der Kopfzeilen dienen.
                 */
                if (File.Exists(datei))
                {
                    // Code page 1252 is used only to read this header line.
                    using (StreamReader reader = new StreamReader(datei, System.Text.Encoding.GetEncoding(1252)))
                    {
                        using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                        {
                            csv.Configuration.Delimiter = this.trenner;
                            csv.Read();
                            csv.ReadHeader();

                            // RawRecord is the first line as read, including its line break, which
                            // Trim removes along with surrounding blanks.
                            this.kopfZeile = csv.Context.RawRecord.Trim();
                        }
                    }
                }
                else
                {
                    // A missing file leaves no header, so InitDialog offers only the placeholder.
                    this.kopfZeile = "";
                }
            }
            catch (Exception)
            {
                // Any failure in the steps above ends in this notice; the fields may then hold the
                // new path with the old header.
                MessageBox.Show("Auf die von Ihnen ausgewählte Datei kann leider nicht zugegriffen werden.\n\nEvtl haben Sie diese Datei noch in einem anderen Programm geöffnet. Falls dies der Fall sein sollte, schließen Sie es bitte.",
                                "Import-Kennung benötigt",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing to settings, dropping any file chosen in this session.
            this.Close();
        }

        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Opens the script editor modally; it saves its scripts to settings itself,
            // independently of this dialog's OK button.
            var s = new Script();
            s.ShowDialog();
        }
    }
}
