/*
 * Lets the user pick a CSV file for the article import, map its header columns onto the import
 * fields, and store that mapping in CCSettings.ImportArtikel. The file name, separator and raw
 * header line are copied from the settings into three fields. Picking a new file only updates
 * these fields. InitDialog then parses the header line and refills every combo box with the column
 * names, preselecting the column already saved for each field. Only Button_Click writes the fields
 * and the chosen columns back to the settings, so cancelling leaves the settings untouched. If no
 * file name is known at start, the file picker opens on its own.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using System.Threading.Tasks;
using CsvHelper;
using System.Globalization;
using CSScriptLibrary;
using SearchOption = System.IO.SearchOption;

namespace CSVConnector.Dialoge.Einstellungen.Artikelimport
{
    public partial class Dialog
    {
        /// <summary>
        /// Delimiter used to split the header line: either the saved value or the string form of
        /// the separator detected for a newly picked file.
        /// </summary>
        private string trenner;
        /// <summary>
        /// Raw, trimmed header line of the import file, kept as text and split again on every
        /// InitDialog; empty when the picked path did not exist.
        /// </summary>
        private string kopfZeile;
        /// <summary>
        /// Path of the import file; updated as soon as a file is picked, even if reading that file
        /// then fails.
        /// </summary>
        private string dateiName;

        public Dialog()
        {
            Handbuch = "admin";
            HilfeDatei = "artikel-import";
            InitializeComponent();
            // Working copies of the saved settings; they replace the stored values only when
            // Button_Click runs.
            trenner = CCSettings.ImportArtikel.Trenner;
            kopfZeile = CCSettings.ImportArtikel.Kopfzeile;
            dateiName = CCSettings.ImportArtikel.ImportDatei;
            InitDialog();

            // With no file name shown, the picker is deferred by 100 ms on a pool thread and
            // marshalled back through Dispatcher.Invoke, so it opens after the constructor has
            // returned rather than inside it; the null arguments are not read by the handler.
            if (string.IsNullOrWhiteSpace(label_Dateiname.Content.ToString()))
                Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() => Button_Auswaehlen_Click(null, null)));
        }

        private void InitDialog()
        {
            label_Dateiname.Content = dateiName;


            // A blank header line leaves the list empty, so each combo box then holds only the
            // placeholder entry.
            var zeile = kopfZeile;
            var csvheader = new ArrayList();
            if (!string.IsNullOrWhiteSpace(zeile))
            {
                using (var reader = new StringReader(zeile))
                using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                {
                    csv.Configuration.Delimiter = trenner;
                    // Read loads the first record and ReadHeader takes it as the header; e.g.
                    // "ID;Name;Preis" with trenner ";" gives the names ID, Name and Preis, and
                    // each combo box then has four entries.
                    csv.Read();
                    csv.ReadHeader();
                    csvheader = new ArrayList(csv.Context.HeaderRecord);
                }
            }

            // Every combo box gets the same header list and is preselected from the column name
            // stored in the settings for its field, not from what is currently chosen on screen.
            FuelleDropDown(liste.comboBox_ImportKennung, csvheader, CCSettings.ImportArtikel.FeldImportKennung);
            FuelleDropDown(liste.comboBox_GTIN, csvheader, CCSettings.ImportArtikel.FeldGtin);
            FuelleDropDown(liste.comboBox_ArtikelNummer, csvheader, CCSettings.ImportArtikel.FeldArtikelNummer);
            FuelleDropDown(liste.comboBox_Bezeichnung, csvheader, CCSettings.ImportArtikel.FeldBezeichnung);
            FuelleDropDown(liste.comboBox_Zusatz, csvheader, CCSettings.ImportArtikel.FeldZusatz);
            FuelleDropDown(liste.comboBox_Langtext, csvheader, CCSettings.ImportArtikel.FeldLangtext);
            FuelleDropDown(liste.comboBox_KennungMarke, csvheader, CCSettings.ImportArtikel.FeldKennungMarke);
            FuelleDropDown(liste.comboBox_KennungLieferant, csvheader, CCSettings.ImportArtikel.FeldKennungHauptlieferant);
            FuelleDropDown(liste.comboBox_Bestand, csvheader, CCSettings.ImportArtikel.FeldBestand);
            FuelleDropDown(liste.comboBox_MindestBestand, csvheader, CCSettings.ImportArtikel.FeldMindestBestand);
            FuelleDropDown(liste.comboBox_KennungWarengruppe, csvheader, CCSettings.ImportArtikel.FeldWarengruppe);
            FuelleDropDown(liste.comboBox_Rabattsperre, csvheader, CCSettings.ImportArtikel.FeldRabattSperre);
            FuelleDropDown(liste.comboBox_Bonusfaehig, csvheader, CCSettings.ImportArtikel.FeldBonusFaehig);
            FuelleDropDown(liste.comboBox_verkaufseinheit, csvheader, CCSettings.ImportArtikel.FeldVerkaufsEinheit);
            FuelleDropDown(liste.comboBox_Gewicht, csvheader, CCSettings.ImportArtikel.FeldGewicht);
            FuelleDropDown(liste.comboBox_Preis, csvheader, CCSettings.ImportArtikel.FeldPreis);
            FuelleDropDown(liste.comboBox_RPreis, csvheader, CCSettings.ImportArtikel.FeldOriginalPreis);
            FuelleDropDown(liste.comboBox_MwSt, csvheader, CCSettings.ImportArtikel.FeldMwSt);
            FuelleDropDown(liste.comboBox_GP_Menge, csvheader, CCSettings.ImportArtikel.FeldGpMenge);
            FuelleDropDown(liste.comboBox_GP_Bezug, csvheader, CCSettings.ImportArtikel.FeldGpBezug);
            FuelleDropDown(liste.comboBox_GP_Einheit, csvheader, CCSettings.ImportArtikel.FeldGpEinheit);
            FuelleDropDown(liste.comboBox_variant_von, csvheader, CCSettings.ImportArtikel.FeldVariantVonId);
            FuelleDropDown(liste.comboBox_varianten, csvheader, CCSettings.ImportArtikel.FeldVarianten);
            FuelleDropDown(liste.comboBox_Info1, csvheader, CCSettings.ImportArtikel.FeldInfo1);
            FuelleDropDown(liste.comboBox_Info2, csvheader, CCSettings.ImportArtikel.FeldInfo2);
            FuelleDropDown(liste.comboBox_Info3, csvheader, CCSettings.ImportArtikel.FeldInfo3);
            FuelleDropDown(liste.comboBox_Info4, csvheader, CCSettings.ImportArtikel.FeldInfo4);
            FuelleDropDown(liste.comboBox_Info5, csvheader, CCSettings.ImportArtikel.FeldInfo5);
            FuelleDropDown(liste.comboBox_Info6, csvheader, CCSettings.ImportArtikel.FeldInfo6);
            FuelleDropDown(liste.comboBox_Info7, csvheader, CCSettings.ImportArtikel.FeldInfo7);
            FuelleDropDown(liste.comboBox_Info8, csvheader, CCSettings.ImportArtikel.FeldInfo8);
            FuelleDropDown(liste.comboBox_Info9, csvheader, CCSettings.ImportArtikel.FeldInfo9);
            FuelleDropDown(liste.comboBox_Info10, csvheader, CCSettings.ImportArtikel.FeldInfo10);
            FuelleDropDown(liste.comboBox_FreiFeld1, csvheader, CCSettings.ImportArtikel.FeldFreifeld1);
            FuelleDropDown(liste.comboBox_FreiFeld2, csvheader, CCSettings.ImportArtikel.FeldFreifeld2);
            FuelleDropDown(liste.comboBox_FreiFeld3, csvheader, CCSettings.ImportArtikel.FeldFreifeld3);
            FuelleDropDown(liste.comboBox_FreiFeld4, csvheader, CCSettings.ImportArtikel.FeldFreifeld4);
            FuelleDropDown(liste.comboBox_FreiFeld5, csvheader, CCSettings.ImportArtikel.FeldFreifeld5);
            FuelleDropDown(liste.comboBox_FreiFeld6, csvheader, CCSettings.ImportArtikel.FeldFreifeld6);
            FuelleDropDown(liste.comboBox_FreiFeld7, csvheader, CCSettings.ImportArtikel.FeldFreifeld7);
            FuelleDropDown(liste.comboBox_FreiFeld8, csvheader, CCSettings.ImportArtikel.FeldFreifeld8);
            FuelleDropDown(liste.comboBox_FreiFeld9, csvheader, CCSettings.ImportArtikel.FeldFreifeld9);
            FuelleDropDown(liste.comboBox_FreiFeld10, csvheader, CCSettings.ImportArtikel.FeldFreifeld10);
        }

        /// <summary>
        /// Fills one combo box with a placeholder plus all header names and selects the saved
        /// column, falling back to the placeholder.
        /// </summary>
        private void FuelleDropDown(ComboBox control, ArrayList header, string feld)
        {
            control.Items.Clear();
            // The placeholder always sits at index 0; Button_Click relies on this and saves index
            // 0 as an empty column name.
            control.Items.Add("Feld nicht in Importdatei vorhanden");
            foreach (var head in header)
                control.Items.Add(head);
            // Setting Text selects the item whose text equals the saved name; when no header
            // matches, SelectedIndex stays at -1 after the Clear above.
            if (string.IsNullOrWhiteSpace(feld))
                control.SelectedIndex = 0;
            else
                control.Text = feld;
            // Fallback to the placeholder: e.g. headers ID and Name with saved name EAN leave
            // index -1, which becomes 0 here.
            if (control.SelectedIndex < 0)
                control.SelectedIndex = 0;
        }

        /// <summary>
        /// Saves the file, separator, header line and all column choices into
        /// CCSettings.ImportArtikel and closes. Without an import-key column, nothing is saved and
        /// the dialog stays open.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same index-0-to-empty rule as the saving code below, so leaving the
            // placeholder selected counts as no mapping.
            if (string.IsNullOrWhiteSpace(liste.comboBox_ImportKennung.SelectedIndex == 0 ? "" : liste.comboBox_ImportKennung.Text))
            {
                MessageBox.Show("Bitte ordnen Sie mindestens das Feld Import-Kennung zu.", "Import-Kennung benötigt", MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                return;
            }

            // The three working fields go back first; each column mapping then stores the chosen
            // header text, or an empty string for the placeholder.
            CCSettings.ImportArtikel.ImportDatei = dateiName;
            CCSettings.ImportArtikel.Kopfzeile = kopfZeile;
            CCSettings.ImportArtikel.Trenner = trenner;
            CCSettings.ImportArtikel.FeldImportKennung = liste.comboBox_ImportKennung.SelectedIndex == 0 ? "" : liste.comboBox_ImportKennung.Text;
            CCSettings.ImportArtikel.FeldGtin = liste.comboBox_GTIN.SelectedIndex == 0 ? "" : liste.comboBox_GTIN.Text;
            CCSettings.ImportArtikel.FeldArtikelNummer = liste.comboBox_ArtikelNummer.SelectedIndex == 0 ? "" : liste.comboBox_ArtikelNummer.Text;
            CCSettings.ImportArtikel.FeldBezeichnung = liste.comboBox_Bezeichnung.SelectedIndex == 0 ? "" : liste.comboBox_Bezeichnung.Text;
            CCSettings.ImportArtikel.FeldZusatz = liste.comboBox_Zusatz.SelectedIndex == 0 ? "" : liste.comboBox_Zusatz.Text;
            CCSettings.ImportArtikel.FeldLangtext = liste.comboBox_Langtext.SelectedIndex == 0 ? "" : liste.comboBox_Langtext.Text;
            CCSettings.ImportArtikel.FeldKennungHauptlieferant = liste.comboBox_KennungLieferant.SelectedIndex == 0 ? "" : liste.comboBox_KennungLieferant.Text;
            CCSettings.ImportArtikel.FeldKennungMarke = liste.comboBox_KennungMarke.SelectedIndex == 0 ? "" : liste.comboBox_KennungMarke.Text;
            CCSettings.ImportArtikel.FeldBestand = liste.comboBox_Bestand.SelectedIndex == 0 ? "" : liste.comboBox_Bestand.Text;
            CCSettings.ImportArtikel.FeldMindestBestand = liste.comboBox_MindestBestand.SelectedIndex == 0 ? "" : liste.comboBox_MindestBestand.Text;
            CCSettings.ImportArtikel.FeldWarengruppe = liste.comboBox_KennungWarengruppe.SelectedIndex == 0 ? "" : liste.comboBox_KennungWarengruppe.Text;
            CCSettings.ImportArtikel.FeldRabattSperre = liste.comboBox_Rabattsperre.SelectedIndex == 0 ? "" : liste.comboBox_Rabattsperre.Text;
            CCSettings.ImportArtikel.FeldBonusFaehig = liste.comboBox_Bonusfaehig.SelectedIndex == 0 ? "" : liste.comboBox_Bonusfaehig.Text;
            CCSettings.ImportArtikel.FeldVerkaufsEinheit = liste.comboBox_verkaufseinheit.SelectedIndex == 0 ? "" : liste.comboBox_verkaufseinheit.Text;
            CCSettings.ImportArtikel.FeldGewicht = liste.comboBox_Gewicht.SelectedIndex == 0 ? "" : liste.comboBox_Gewicht.Text;
            CCSettings.ImportArtikel.FeldPreis = liste.comboBox_Preis.SelectedIndex == 0 ? "" : liste.comboBox_Preis.Text;
            CCSettings.ImportArtikel.FeldOriginalPreis = liste.comboBox_RPreis.SelectedIndex == 0 ? "" : liste.comboBox_RPreis.Text;
            CCSettings.ImportArtikel.FeldMwSt = liste.comboBox_MwSt.SelectedIndex == 0 ? "" : liste.comboBox_MwSt.Text;
            CCSettings.ImportArtikel.FeldGpMenge = liste.comboBox_GP_Menge.SelectedIndex == 0 ? "" : liste.comboBox_GP_Menge.Text;
            CCSettings.ImportArtikel.FeldGpBezug = liste.comboBox_GP_Bezug.SelectedIndex == 0 ? "" : liste.comboBox_GP_Bezug.Text;
            CCSettings.ImportArtikel.FeldGpEinheit = liste.comboBox_GP_Einheit.SelectedIndex == 0 ? "" : liste.comboBox_GP_Einheit.Text;
            CCSettings.ImportArtikel.FeldVariantVonId = liste.comboBox_variant_von.SelectedIndex == 0 ? "" : liste.comboBox_variant_von.Text;
            CCSettings.ImportArtikel.FeldVarianten = liste.comboBox_varianten.SelectedIndex == 0 ? "" : liste.comboBox_varianten.Text;
            CCSettings.ImportArtikel.FeldInfo1 = liste.comboBox_Info1.SelectedIndex == 0 ? "" : liste.comboBox_Info1.Text;
            CCSettings.ImportArtikel.FeldInfo2 = liste.comboBox_Info2.SelectedIndex == 0 ? "" : liste.comboBox_Info2.Text;
            CCSettings.ImportArtikel.FeldInfo3 = liste.comboBox_Info3.SelectedIndex == 0 ? "" : liste.comboBox_Info3.Text;
            CCSettings.ImportArtikel.FeldInfo4 = liste.comboBox_Info4.SelectedIndex == 0 ? "" : liste.comboBox_Info4.Text;
            CCSettings.ImportArtikel.FeldInfo5 = liste.comboBox_Info5.SelectedIndex == 0 ? "" : liste.comboBox_Info5.Text;
            CCSettings.ImportArtikel.FeldInfo6 = liste.comboBox_Info6.SelectedIndex == 0 ? "" : liste.comboBox_Info6.Text;
            CCSettings.ImportArtikel.FeldInfo7 = liste.comboBox_Info7.SelectedIndex == 0 ? "" : liste.comboBox_Info7.Text;
            CCSettings.ImportArtikel.FeldInfo8 = liste.comboBox_Info8.SelectedIndex == 0 ? "" : liste.comboBox_Info8.Text;
            CCSettings.ImportArtikel.FeldInfo9 = liste.comboBox_Info9.SelectedIndex == 0 ? "" : liste.comboBox_Info9.Text;
            CCSettings.ImportArtikel.FeldInfo10 = liste.comboBox_Info10.SelectedIndex == 0 ? "" : liste.comboBox_Info10.Text;
            CCSettings.ImportArtikel.FeldFreifeld1 = liste.comboBox_FreiFeld1.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld1.Text;
            CCSettings.ImportArtikel.FeldFreifeld2 = liste.comboBox_FreiFeld2.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld2.Text;
            CCSettings.ImportArtikel.FeldFreifeld3 = liste.comboBox_FreiFeld3.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld3.Text;
            CCSettings.ImportArtikel.FeldFreifeld4 = liste.comboBox_FreiFeld4.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld4.Text;
            CCSettings.ImportArtikel.FeldFreifeld5 = liste.comboBox_FreiFeld5.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld5.Text;
            CCSettings.ImportArtikel.FeldFreifeld6 = liste.comboBox_FreiFeld6.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld6.Text;
            CCSettings.ImportArtikel.FeldFreifeld7 = liste.comboBox_FreiFeld7.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld7.Text;
            CCSettings.ImportArtikel.FeldFreifeld8 = liste.comboBox_FreiFeld8.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld8.Text;
            CCSettings.ImportArtikel.FeldFreifeld9 = liste.comboBox_FreiFeld9.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld9.Text;
            CCSettings.ImportArtikel.FeldFreifeld10 = liste.comboBox_FreiFeld10.SelectedIndex == 0 ? "" : liste.comboBox_FreiFeld10.Text;

            Close();
        }

        /// <summary>
        /// Opens a file picker, stores a picked file in the working fields and rebuilds all combo
        /// boxes; the constructor also calls it with null arguments.
        /// </summary>
        private void Button_Auswaehlen_Click(object sender, RoutedEventArgs e)
        {
            var csvDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Title = "Artikel-Import Datei auswählen",
                Filter = "Alle Dateien|*.*|CSV Dateien (*.csv)|*.csv|DAT Dateien (*.dat)|*.dat|TXT Dateien (*.txt)|*.txt",
                DefaultExt = ".*"
            };

            // Starts the picker in the folder of the current file with that file preselected; with
            // no current file, InitialDirectory and FileName stay unset.
            var datei = dateiName;
            if (!string.IsNullOrWhiteSpace(datei))
            {
                csvDialog.InitialDirectory = Path.GetDirectoryName(datei);
                csvDialog.FileName = datei;
            }

            // On cancel the working fields keep their previous values.
            if (csvDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                SpeichereDateiSettingsZwischen(csvDialog.FileName);

            // Runs even after cancel: the boxes are refilled from the current header line and
            // reselected from the saved settings, so column choices changed on screen but not yet
            // saved are reset.
            InitDialog();
        }

        /// <summary>
        /// Reads the separator and header line of a picked file into the working fields only;
        /// CCSettings stays unchanged until Button_Click.
        /// </summary>
        private void SpeichereDateiSettingsZwischen(string datei)
        {
            // Set before the try, so the new name is kept even when reading fails; trenner and
            // kopfZeile may then still hold values from before.
            dateiName = datei;

            try
            {
                trenner = brideTor.Tools.ErkenneCsvSeparator(datei).ToString();

                // The header is read with code page 1252; a path that File.Exists reports missing
                // gives an empty header line, leaving only the placeholder in each combo box.
                if (File.Exists(datei))
                    using (var reader = new StreamReader(datei, System.Text.Encoding.GetEncoding(1252)))
                    using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                    {
                        csv.Configuration.Delimiter = trenner;
                        csv.Read();
                        csv.ReadHeader();
                        // RawRecord is the header line as read; Trim strips surrounding
                        // whitespace, and keeping the raw text lets InitDialog parse it again with
                        // the stored separator.
                        kopfZeile = csv.Context.RawRecord.Trim();
                    }
                else
                    kopfZeile = "";


            }
            catch (Exception)
            {
                // Any failure while detecting the separator or reading the header only shows this
                // message; the dialog stays open with the working fields as far as they got.
                MessageBox.Show("Auf die von Ihnen ausgewählte Datei kann leider nicht zugegriffen werden.\n\nEvtl haben Sie diese Datei noch in einem anderen Programm geöffnet. Falls dies der Fall sein sollte, schließen Sie es bitte.", "Import-Kennung benötigt", MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
            }

        }

        /// <summary>
        /// Closes without writing anything, which discards a file picked during this session.
        /// </summary>
        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the Script window modally; this dialog waits until it is closed.
        /// </summary>
        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            Script dialog = new Script();
            dialog.ShowDialog();
        }
    }
}
