/*
 * Edits two supplier import scripts, one working on CSVConnector.Models.CSV.Lieferant and one on
 * brideTor.Models.Std.Lieferant, and saves them only after both compile. On OK, each script body
 * is placed inside a generated Script class with a fixed method signature and loaded through the
 * CS-Script evaluator; the loaded result is discarded, as the load serves only as a compile check.
 * The first failing script stops the check, switches to its tab, focuses its editor and lists the
 * compiler errors with line numbers relative to the user's text. The help file follows the
 * selected tab.
 */
namespace CSVConnector.Dialoge.Einstellungen.Lieferantenimport
{
    using CSScriptLibrary;
    using System;
    using System.CodeDom.Compiler;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using brideTor;

    public partial class Script : FensterMitHilfe
    {
        public Script()
        {
            /*
             * Handbuchtext aufrufen
             */
            Handbuch = "admin";
            HilfeDatei = "lieferanten-import-skript-csv";

            /*
             * Zeichne den Dialog
             */
            InitializeComponent();

            /*
             * Standardwerte in Dialog übernehmen
             */
            InitDialog();

            // Focuses the CSV script editor once the window has loaded.
            this.Loaded += (object sender, RoutedEventArgs e) =>
            {
                this.script_csv.Focus();
            };
        }


        /// <summary>Standardwerte aus der Option in den Dialog laden</summary>
        private void InitDialog()
        {
            // Both editors start from the scripts stored in settings.
            this.script_csv.Text = CCSettings.ImportLieferanten.ScriptCSV;
            this.script_y42.Text = CCSettings.ImportLieferanten.ScriptY42;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            /*
             * Testen, ob die Skripten auch fehlerfrei kompiliert werden
             */
            CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;
            // The CodeDom engine set just above applies to the static CSScript.Evaluator used by
            // both loads.
            try
            {
                // The user's text becomes the body of BearbeiteLieferant followed by a return of
                // csvLieferant, so a script that does not return itself hands back the possibly
                // modified CSV record; scripts may call Log, which appends the text plus two line
                // breaks to LogMsg.
                CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Lieferant BearbeiteLieferant(int zaehler, CSVConnector.Models.CSV.Lieferant csvLieferant, brideTor.Models.Std.Lieferant y42Lieferant)
                {
" + this.script_csv.Text + @"
                    return csvLieferant;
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
                // Both UI steps run as delayed continuations marshalled onto the dispatcher: the
                // tab switches after 100 ms and the editor gets focus after 200 ms, once its tab
                // is shown.
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(delegate
                    {
                        this.tabControl.SelectedIndex = 0;
                    });
                });
                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(delegate
                    {
                        this.script_csv.Focus();
                    });
                });
                // The compiler errors are read from the exception's Data entry "Errors".
                var errorList = (CompilerErrorCollection)ex.Data["Errors"];
                string str = "";
                foreach (CompilerError error in errorList)
                {
                    // Long type names are shortened to CSVLieferant and Y42Lieferant to keep the
                    // messages readable.
                    string err = error.ErrorText.Replace("CSVConnector.Models.CSV.Lieferant", "CSVLieferant").Replace("brideTor.Models.Std.Lieferant", "Y42Lieferant");
                    str += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + " Fehler: " + error.ErrorNumber + "\n" + err + "\n\n";
                }
                MessageBox.Show("In Ihrem CSV-Lieferanten Skript wurde mindestens ein Fehler gefunden:\n\n" + str,
                                "Skript-Fehler gefunden",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                // Returns without saving, so the script_y42 text is not checked while the CSV
                // script fails.
                return;
            }

            try
            {
                // Same template for script_y42, taking both records as
                // brideTor.Models.Std.Lieferant and returning lieferantNeu unless the script
                // returns first.
                CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Lieferant BearbeiteLieferant(int zaehler, brideTor.Models.Std.Lieferant lieferantNeu, brideTor.Models.Std.Lieferant lieferantAlt)
                {
" + this.script_y42.Text + @"
                    return lieferantNeu;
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
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(delegate
                    {
                        // Index 1 is the script_y42 tab.
                        this.tabControl.SelectedIndex = 1;
                    });
                });
                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(delegate
                    {
                        this.script_y42.Focus();
                    });
                });
                var errorList = (CompilerErrorCollection)ex.Data["Errors"];
                string str = "";
                foreach (CompilerError error in errorList)
                {
                    // Only the brideTor type appears in this template, so only it is shortened.
                    string err = error.ErrorText.Replace("brideTor.Models.Std.Lieferant", "Y42Lieferant");
                    str += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + " Fehler: " + error.ErrorNumber + "\n" + err + "\n\n";
                }
                MessageBox.Show("In Ihrem zaltetix-Lieferanten Skript wurde mindestens ein Fehler gefunden:\n\n" + str,
                                "Skript-Fehler gefunden",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                return;
            }


            /*
             * Hier sind alle Sicherheitsabfragen OK, dann können wir die Werte speichern
             */
            CCSettings.ImportLieferanten.ScriptCSV = this.script_csv.Text;
            // Reached only when both loads succeeded, so the two scripts are stored together.
            CCSettings.ImportLieferanten.ScriptY42 = this.script_y42.Text;

            this.Close();
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving either script.
            this.Close();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab index 1 gets the script_y42 help page, any other index the CSV script help page.
            if (this.tabControl.SelectedIndex == 1)
            {
                HilfeDatei = "lieferanten-import-skript-y42";
            }
            else
            {
                HilfeDatei = "lieferanten-import-skript-csv";
            }
        }

    }
}
