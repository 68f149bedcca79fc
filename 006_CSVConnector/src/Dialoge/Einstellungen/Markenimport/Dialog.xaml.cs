/*
 * Lets the user pick a brand import file, detects its delimiter and header line, and maps the
 * header's column names to the import fields through drop-downs. The constructor copies the stored
 * file name, delimiter and raw header line from CCSettings.ImportMarken into fields. Choosing a
 * file overwrites only those fields, and InitDialog rebuilds every drop-down from them. Nothing is
 * written back to CCSettings until the OK handler runs, and that handler requires a mapped import
 * key; cancelling leaves the settings as they were. The script button opens the separate Script
 * dialog, which saves its own settings.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CSScriptLibrary;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using brideTor;
using brideTor.Models;

namespace CSVConnector.Dialoge.Einstellungen.Markenimport
{
    /// <summary>
    /// Dialog zur Konfiguration der Import-Einstellungen
    /// </summary>
    public partial class Dialog
    {
        // Temporäre Spreicherung auf alte Importdatei
        string trenner;
        /// <summary>
        /// Raw header line as read from the file; InitDialog parses it again with trenner to obtain
        /// the column names.
        /// </summary>
        string kopfZeile;
        /// <summary>
        /// Full path of the chosen import file; it is shown in the label and written to the
        /// settings only on OK.
        /// </summary>
        string dateiName;

        /// <summary>
        /// Constructor
        /// </summary>
        public Dialog()
        {
            this.Handbuch = "admin"; // Eigenes Handbuch bereitstellen
            this.HilfeDatei = "marken-import"; // Hilfedatei = Dateiname html
            InitializeComponent();

            // Working copies of the stored settings: the file chooser changes these, and only
            // Button_Click saves them back.
            trenner = CCSettings.ImportMarken.Trenner;
            kopfZeile = CCSettings.ImportMarken.Kopfzeile;
            dateiName = CCSettings.ImportMarken.ImportDatei;

            InitDialog();

            // An empty label means no import file has been configured yet, so the file chooser
            // opens by itself once the window has had time to load.
            if (string.IsNullOrWhiteSpace(label_Dateiname.Content.ToString()))
            {
                // Verzögert aufrufen, damit das Fenster geladen ist, bevor die Dateiauswahl geöffnet wird
                _ = Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() =>
                  {
                      // Called with a null sender and null arguments; the handler does not use
                      // either.
                      Button_Auswaehlen_Click(null, null);
                  }));
            }
        }

        /// <summary>
        /// Fenster mit Einstellungen füllen
        /// </summary>
        private void InitDialog()
        {
            label_Dateiname.Content = dateiName;

            string csvData = kopfZeile;

            var header = new System.Collections.ArrayList();
            // Without a stored header the column list stays empty, and every drop-down then offers
            // only the placeholder entry.
            if (!string.IsNullOrWhiteSpace(csvData))
            {
                using (var r = new StringReader(csvData))
                {
                    // The header line is parsed as a one-line CSV with the stored delimiter, so
                    // quoted column names keep embedded delimiters. CsvHelper needs Read to be
                    // called before ReadHeader.
                    using var csv = new CsvReader(r, CultureInfo.InvariantCulture);
                    csv.Configuration.Delimiter = trenner;
                    _ = csv.Read(); // https://stackoverflow.com/a/54826713
                    _ = csv.ReadHeader();
                    header = new System.Collections.ArrayList(csv.Context.HeaderRecord);
                }
            }

            // Each drop-down gets the same column list and preselects the column name stored for
            // its field. These names come from CCSettings, not from selections made earlier in
            // this dialog.
            FuelleDropDown(liste.comboBox_Kennung, header, CCSettings.ImportMarken.FeldImportKennung);
            FuelleDropDown(liste.comboBox_Name, header, CCSettings.ImportMarken.FeldName);
            FuelleDropDown(liste.comboBox_FreiFeld1, header, CCSettings.ImportMarken.FeldFreifeld1);
            FuelleDropDown(liste.comboBox_FreiFeld2, header, CCSettings.ImportMarken.FeldFreifeld2);
            FuelleDropDown(liste.comboBox_FreiFeld3, header, CCSettings.ImportMarken.FeldFreifeld3);
            FuelleDropDown(liste.comboBox_FreiFeld4, header, CCSettings.ImportMarken.FeldFreifeld4);
            FuelleDropDown(liste.comboBox_FreiFeld5, header, CCSettings.ImportMarken.FeldFreifeld5);
            FuelleDropDown(liste.comboBox_FreiFeld6, header, CCSettings.ImportMarken.FeldFreifeld6);
            FuelleDropDown(liste.comboBox_FreiFeld7, header, CCSettings.ImportMarken.FeldFreifeld7);
            FuelleDropDown(liste.comboBox_FreiFeld8, header, CCSettings.ImportMarken.FeldFreifeld8);
            FuelleDropDown(liste.comboBox_FreiFeld9, header, CCSettings.ImportMarken.FeldFreifeld9);
            FuelleDropDown(liste.comboBox_FreiFeld10, header, CCSettings.ImportMarken.FeldFreifeld10);
        }

        /// <summary>
        /// Dropdown-Feld mit allen Spaltenköpfen füllen
        /// </summary>
        /// <param name="control"></param>
        /// <param name="header"></param>
        /// <param name="feld"></param>
        private void FuelleDropDown(ComboBox control, ArrayList header, string feld)
        {
            // Index 0 is always the "not mapped" placeholder, so real columns start at index 1.
            // Button_Click relies on this and stores an empty string for index 0.
            control.Items.Clear();
            _ = control.Items.Add("Feld nicht in Importdatei vorhanden");
            foreach (var spalte in header)
            {
                _ = control.Items.Add(spalte);
            }

            if (string.IsNullOrWhiteSpace(feld))
            {
                control.SelectedIndex = 0;
            }
            else
            {
                // Setting Text selects the item with that text if one exists. Example: for header
                // "Nr;Name" the items are placeholder (0), Nr (1) and Name (2), so a stored "Nr"
                // selects index 1.
                control.Text = feld;
            }

            if (control.SelectedIndex < 0)
            {
                control.SelectedIndex = 0; // Falls wir einen Spaltennamen eingestellt haben, der in der Datei nicht vorhanden ist
            }
        }

        /// <summary>
        /// OK-Button: Einstellungen speichern
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Die Importkennung ist unser einziges Pflichtfeld, bitte prüfen
            string feldImportKennung = liste.comboBox_Kennung.SelectedIndex == 0 ? "" : liste.comboBox_Kennung.Text;

            // Only the import key is checked; every other field may stay on the placeholder and is
            // then saved as an empty string.
            if (string.IsNullOrWhiteSpace(feldImportKennung))
            {
                _ = MessageBox.Show("Bitte ordnen Sie mindestens das Feld Import-Kennung zu.", "Import-Kennung benötigt", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // Returning here keeps the dialog open and leaves all settings unchanged.
                return;
            }

            // Einstellungen speichern
            CCSettings.ImportMarken.ImportDatei = dateiName;
            CCSettings.ImportMarken.Kopfzeile = kopfZeile;
            CCSettings.ImportMarken.Trenner = trenner;
            // Index 0 maps to an empty string; any other index maps to the column name shown.
            CCSettings.ImportMarken.FeldImportKennung = liste.comboBox_Kennung.SelectedIndex == 0 ? "" : liste.comboBox_Kennung.Text;
            CCSettings.ImportMarken.FeldName = liste.comboBox_Name.SelectedIndex == 0 ? "" : liste.comboBox_Name.Text;
            CCSettings.ImportMarken.FeldFreifeld1 = liste.comboBox_FreiFeld1.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld1.Text;
            CCSettings.ImportMarken.FeldFreifeld2 = liste.comboBox_FreiFeld2.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld2.Text;
            CCSettings.ImportMarken.FeldFreifeld3 = liste.comboBox_FreiFeld3.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld3.Text;
            CCSettings.ImportMarken.FeldFreifeld4 = liste.comboBox_FreiFeld4.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld4.Text;
            CCSettings.ImportMarken.FeldFreifeld5 = liste.comboBox_FreiFeld5.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld5.Text;
            CCSettings.ImportMarken.FeldFreifeld6 = liste.comboBox_FreiFeld6.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld6.Text;
            CCSettings.ImportMarken.FeldFreifeld7 = liste.comboBox_FreiFeld7.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld7.Text;
            CCSettings.ImportMarken.FeldFreifeld8 = liste.comboBox_FreiFeld8.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld8.Text;
            CCSettings.ImportMarken.FeldFreifeld9 = liste.comboBox_FreiFeld9.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld9.Text;
            CCSettings.ImportMarken.FeldFreifeld10 = liste.comboBox_FreiFeld10.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld10.Text;
            Close();
        }

        /// <summary>
        /// Button "Anderes Quelldatei auswählen" gedrückt
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Auswaehlen_Click(object sender, RoutedEventArgs e)
        {
            var dateiAuswahl = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Marken-Import Datei auswählen",
                Filter = "Alle Dateien|*.*|CSV Dateien (*.csv)|*.csv|DAT Dateien (*.dat)|*.dat|TXT Dateien (*.txt)|*.txt",
                DefaultExt = ".*"
            };

            // Falls bereits eine Datei ausgewählt wurde, Dialog auf diese Stehen
            var oldFile = CCSettings.ImportMarken.ImportDatei;
            // The start folder and file name come from the saved setting, not from a file chosen
            // earlier in this session without pressing OK.
            if (!string.IsNullOrWhiteSpace(oldFile))
            {
                dateiAuswahl.InitialDirectory = Path.GetDirectoryName(oldFile);
                dateiAuswahl.FileName = oldFile;
            }

            // open the dialog
            if (dateiAuswahl.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SpeichereDateiSettingsZwischen(dateiAuswahl.FileName);
            }
            // This runs even when the chooser was cancelled. The drop-downs are rebuilt from the
            // current header and reselect the saved column names, so selections not yet saved are
            // reset.
            InitDialog();
        }

        /// <summary>
        /// Gewählte Datei zwischenspeichern
        /// </summary>
        /// <param name="datei"></param>
        void SpeichereDateiSettingsZwischen(string datei)
        {
            // The name is set before the try, so it changes even when reading the file fails.
            dateiName = datei;
            try
            {
                // If detection succeeds but reading the file then fails, trenner already holds the
                // new delimiter while kopfZeile keeps the previous header.
                trenner = Tools.ErkenneCsvSeparator(datei).ToString();

                if (File.Exists(datei))
                {
                    using (var r = new StreamReader(datei, Encoding.GetEncoding(1252))) // Win-1252 Codeseite
                    {
                        using var csv = new CsvReader(r, CultureInfo.InvariantCulture);
                        csv.Configuration.Delimiter = trenner;
                        _ = csv.Read(); // https://stackoverflow.com/a/54826713
                        _ = csv.ReadHeader();
                        // RawRecord is the first record's text as read; trimming drops the line
                        // break and surrounding spaces. The raw text is kept instead of the parsed
                        // columns so it can be saved and parsed again later.
                        kopfZeile = csv.Context.RawRecord.Trim();
                    }
                }
                else
                {
                    // A missing file yields an empty header, so the drop-downs will show only the
                    // placeholder.
                    kopfZeile = "";
                }
            }
            catch (Exception)
            {
                // The error is only reported. The caller still rebuilds the drop-downs from
                // whatever fields were set before the failure.
                _ = MessageBox.Show("Auf die von Ihnen ausgewählte Datei kann leider nicht zugegriffen werden.\n\nEvtl haben Sie diese Datei noch in einem anderen Programm geöffnet. Falls dies der Fall sein sollte, schließen Sie es bitte.", "Import-Kennung benötigt", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Abbrechen-Button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close(); // Dialog schließen: alle Änderungen gehen verloren
        }

        /// <summary>
        /// Markenscript bearbeiten-Button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // The script dialog is modal and saves its own settings directly, whatever OK or
            // Cancel is later pressed in this dialog.
            Script scriptDlg = new Script();
            _ = scriptDlg.ShowDialog();
        }
    }
}
