/*
 * Lets the user edit three C# script bodies, for CSV article data, Y42 articles and orders, and
 * saves them only if each one compiles. On the save click, each body is pasted into a method of a
 * public Script class template and compiled with CS-Script on the CodeDom engine, in the order
 * CSV, Y42, order. The first template that fails stops the click. Its tab is selected, its editor
 * is focused, and the compiler errors are shown with line numbers relative to the user text. None
 * of the three scripts is then stored. Switching tabs changes the help topic the window offers.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Threading.Tasks;

using DorlaBex.BCSettings;
using DorlaBex.Models;
using brideTor.Models.Std;
using brideTor;

namespace DorlaBex.HauptDialog
{
    /// <summary>
    /// Eingabefenster für das Script und zum bearbeiten der Artikeldaten
    /// </summary>
    public partial class Script : FensterMitHilfe
    {
        public Script()
        {
            // Help comes from the "admin" manual; HilfeDatei starts at the CSV topic to match tab
            // 0 and is then switched by TabControl_SelectionChanged.
            Handbuch = "admin";
            HilfeDatei = "artikel-import-skript-csv";
            InitializeComponent();

            InitDialog();

            // Puts the cursor into the CSV editor once the window has loaded.
            Loaded += delegate { script_csv.Focus(); };
        }

        private void InitDialog()
        {
            // The editors start with the scripts stored in the settings, which Button_Click writes
            // back on success.
            script_csv.Text = Settings.ScriptArtikelCSV;
            script_y42.Text = Settings.ScriptArtikelY42;
            script_best.Text = Settings.ScriptBestellung;
        }

        /// <summary>
        /// speichert Skript 
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Script Prüfen
            CSScriptLibrary.CSScript.EvaluatorConfig.Engine = CSScriptLibrary.EvaluatorEngine.CodeDom;

            // Erstellte Daten aus der CSV-Datei
            #region CSV-Daten
            try
            {
                // The user text becomes the body of BearbeiteDaten. It can use zaehler, csvDaten
                // and y42Artikel, and call Log, which appends to LogMsg followed by a blank line.
                // The trailing return csvDaten applies when the text does not return by itself.
                CSScriptLibrary.CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public DorlaBex.Models.CsvArtikel BearbeiteDaten(int zaehler, DorlaBex.Models.CsvArtikel csvDaten, brideTor.Models.Std.Artikel y42Artikel)
                {
" + script_csv.Text + @"
                    return csvDaten;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }");
            }
            catch (csscript.CompilerException ex)
            {
                // ContinueWith runs on a pool thread, so both steps go through Dispatcher.Invoke.
                // The tab switches after 100 ms and the editor is focused after 200 ms, once its
                // tab is shown.
                Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() => tabControl.SelectedIndex = 0));
                Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(() => script_csv.Focus()));
                // The cast expects the exception's Data to hold a CompilerErrorCollection under
                // "Errors".
                var errors = (CompilerErrorCollection)ex.Data["Errors"];
                string message = "";
                foreach (CompilerError err in errors)
                {
                    // Full type names are replaced by the short names CSVDaten and Y42Artikel.
                    string err_str = err.ErrorText.Replace("DorlaBex.Models.CsvArtikel", "CSVDaten")
                        .Replace("brideTor.Models.Std.Artikel", "Y42Artikel");

                    message = message + "Zeile: " +
                        (err.Line - 7) + " Spalte: " + err.Column + " Fehler: " + err.ErrorNumber + "\n" +
                        err_str + "\n\n";
                }
                MessageBox.Show("In Ihrem CSV-Daten Skript wurde mindestens ein Fehler gefunden:\n\n" + message,
                    "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // Returning here skips the remaining checks and leaves every stored script
                // unchanged.
                return;
            }
            #endregion

            // Skript für Y42-Daten
            #region y42-Artikel
            try
            {
                // The Y42 body runs inside BearbeiteArtikel with zaehler, artikelNeu and
                // artikelAlt, and returns artikelNeu by default. Its header has the same line
                // layout, so the offset of 7 holds here too.
                CSScriptLibrary.CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Std.Artikel artikelNeu, brideTor.Models.Std.Artikel artikelAlt)
                {
" + script_y42.Text + @"
                    return artikelNeu;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }");
            }
            catch (csscript.CompilerException ex)
            {
                // Same delayed tab switch and focus as above, for tab 1.
                Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() => tabControl.SelectedIndex = 1));
                Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(() => script_y42.Focus()));
                var errors = (CompilerErrorCollection)ex.Data["Errors"];
                string message = "";
                foreach (CompilerError err in errors)
                {
                    string err_str = err.ErrorText;
                    err_str = err_str.Replace("brideTor.Models.Std.Artikel", "Y42Artikel");
                    message = message + "Zeile: " +
                        (err.Line - 7) + " Spalte: " + err.Column + " Fehler: " + err.ErrorNumber + "\n" +
                        err_str + "\n\n";
                }
                MessageBox.Show("In Ihrem zaltetix-Artikel Skript wurde mindestens ein Fehler gefunden:\n\n" + message,
                    "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // Nothing is stored when this script fails, even though the CSV script compiled.
                return;
            }
            #endregion

            // Skript für Bestellung
            #region Bestellung
            try
            {
                // The order body runs inside BearbeiteBestellung with zaehler and bestellung, and
                // returns bestellung by default.
                CSScriptLibrary.CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public DorlaBex.Models.ShopControl3Bestellung BearbeiteBestellung(int zaehler, DorlaBex.Models.ShopControl3Bestellung bestellung)
                {
" + script_best.Text + @"
                    return bestellung;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }");
            }
            catch (csscript.CompilerException ex)
            {
                Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() => tabControl.SelectedIndex = 2));
                Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(() => script_best.Focus()));
                var errors = (CompilerErrorCollection)ex.Data["Errors"];
                string message = "";
                foreach (CompilerError err in errors)
                {
                    string err_str = err.ErrorText.Replace("brideTor.Models.Std.Marktplatz", "Y42Artikel");
                    message = message + "Zeile: " +
                        (err.Line - 7) + " Spalte: " + err.Column + " Fehler: " + err.ErrorNumber + "\n" +
                        err_str + "\n\n";
                }
                MessageBox.Show("In Ihrem zaltetix-Artikel Skript wurde mindestens ein Fehler gefunden:\n\n" + message,
                    "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            #endregion

            //Speichern
            Settings.ScriptArtikelCSV = script_csv.Text;
            // The scripts are written only after all three templates compiled.
            Settings.ScriptArtikelY42 = script_y42.Text;
            Settings.ScriptBestellung = script_best.Text;
            // The dialog closes only here; on a compile error it stays open with the failing tab
            // selected.
            Close();
        }

        /// <summary>
        /// Bricht den Dialog ab
        /// </summary>
        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing, so edits in all three editors are dropped.
            Close();
        }

        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The tab index picks the help topic: 1 gives the Y42 script, 2 the order export, and
            // any other index, including 0, the CSV script.
            switch (tabControl.SelectedIndex)
            {
                case 1:
                    HilfeDatei = "artikel-import-skript-y42";
                    break;
                case 2:
                    HilfeDatei = "bestellung-export";
                    break;
                default:
                    HilfeDatei = "artikel-import-skript-csv";
                    break;
            }
        }
    }
}
