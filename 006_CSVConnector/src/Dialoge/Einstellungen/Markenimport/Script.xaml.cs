/*
 * Edits two C# snippets and stores them in CCSettings.ImportMarken only if both compile. The first
 * snippet becomes the body of a BearbeiteMarke method taking a counter, a CSV brand and a y42
 * brand and returning the CSV brand. The second takes a counter plus a new and an old y42 brand
 * and returns the new one. On OK each snippet is wrapped in a public class Script and compiled
 * through CS-Script's CodeDom evaluator purely as a check, and the compiled result is discarded. A
 * compiler error switches to the faulty snippet's tab, focuses its editor and lists errors with
 * snippet-relative line numbers.
 */
using CSScriptLibrary;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using brideTor;
using brideTor.Models;

namespace CSVConnector.Dialoge.Einstellungen.Markenimport
{
    /// <summary>
    /// Interaction logic for Script.xaml
    /// </summary>
    public partial class Script : FensterMitHilfe
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Script()
        {
            this.Handbuch = "admin"; // Eigenes Handbuch bereitstellen
            this.HilfeDatei = "marken-import-skript-csv"; // Hilfedatei = Dateiname html
            InitializeComponent();
            // InitDialog must run after InitializeComponent, because it writes into the text boxes
            // created there.
            InitDialog();

            Loaded += (object sender, RoutedEventArgs e) =>
            {
                // Focus is set on Loaded, once the window is shown, so the CSV script editor
                // receives the cursor.
                script_csv.Focus();
            };
        }

        /// <summary>
        /// Fenster mit Einstellungen füllen
        /// </summary>
        private void InitDialog()
        {
            script_csv.Text = CCSettings.ImportMarken.ScriptCSV;
            script_y42.Text = CCSettings.ImportMarken.ScriptY42;
        }

        /// <summary>
        /// OK-Button: Einstellungen speichern
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //https://www.csscript.net/HelloWorldRuntimeEvaluator.html
            CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom; //Wir nutzen CodeDom, da der Roslyn-Compiler durch die vielen DLL-Dependencies nicht funktioniert

            // The CSV snippet is checked first; if it fails, the y42 snippet is not compiled and
            // nothing is saved. The snippet sits between the method's opening brace and a trailing
            // "return csvMarke;", so it can change the parameters or return early. Only
            // CompilerException is caught, so other exceptions from LoadCode leave the handler.
            try
            {
                //Script auf Compileerror prüfen
                _ = CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Marke BearbeiteMarke(int zaehler, CSVConnector.Models.CSV.Marke csvMarke, brideTor.Models.Std.Marke y42Marke)
                {
" + script_csv.Text + @"
                    return csvMarke;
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
                // Each delay finishes on a pool thread, and Dispatcher.Invoke carries the change
                // back to the UI thread. The tab switch is queued at 100 ms and the focus at 200
                // ms, so the editor is focused after its tab is shown.
                _ = Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() =>
                  {
                      tabControl.SelectedIndex = 0;
                  }));

                _ = Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(() =>
                {
                    script_csv.Focus();
                }));

                // Fehlerliste des Compilers, siehe https://www.csscript.net/HelloWorldRuntimeEvaluator.html
                _ = (System.CodeDom.Compiler.CompilerErrorCollection)ex.Data["Errors"];

                var errorString = "";
                // ex.Data["Errors"] holds the CodeDom compiler error collection under that key.
                foreach (System.CodeDom.Compiler.CompilerError error in (System.CodeDom.Compiler.CompilerErrorCollection)ex.Data["Errors"])
                {
                    // Full type names are shortened to CSVMarke and Y42Marke so the messages read
                    // in the script author's terms.
                    var newError = error.ErrorText.Replace("CSVConnector.Models.CSV.Marke", "CSVMarke").Replace("brideTor.Models.Std.Marke", "Y42Marke");
                    errorString += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + " Fehler: " + error.ErrorNumber + "\n" + newError + "\n\n";
                }

                _ = MessageBox.Show("In Ihrem CSV-Marken Skript wurde mindestens ein Fehler gefunden:\n\n" + errorString, "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // Returning keeps the dialog open with the stored scripts unchanged.
                return;
            }

            // Reached only when the first snippet compiled; this wrapper returns markeNeu after
            // the snippet.
            try
            {
                //Script auf Compileerror prüfen
                _ = CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Marke BearbeiteMarke(int zaehler, brideTor.Models.Std.Marke markeNeu, brideTor.Models.Std.Marke markeAlt)
                {
" + script_y42.Text + @"
                    return markeNeu;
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
                _ = Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() =>
                  {
                      tabControl.SelectedIndex = 1;
                  }));

                _ = Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(() =>
                {
                    script_y42.Focus();
                }));

                // Fehlerliste des Compilers, siehe https://www.csscript.net/HelloWorldRuntimeEvaluator.html
                _ = (System.CodeDom.Compiler.CompilerErrorCollection)ex.Data["Errors"];

                var errorString = "";
                foreach (System.CodeDom.Compiler.CompilerError error in (System.CodeDom.Compiler.CompilerErrorCollection)ex.Data["Errors"])
                {
                    // Only the y42 type name occurs in this wrapper, so only that one is
                    // shortened.
                    var newError = error.ErrorText.Replace("brideTor.Models.Std.Marke", "Y42Marke");
                    // The same seven-line offset applies, since this wrapper has the same layout
                    // up to the method body.
                    errorString += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + " Fehler: " + error.ErrorNumber + "\n" + newError + "\n\n";
                }

                _ = MessageBox.Show("In Ihrem zaltetix-Marken Skript wurde mindestens ein Fehler gefunden:\n\n" + errorString, "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // Both texts are stored together, and only after both compiled.
            CCSettings.ImportMarken.ScriptCSV = script_csv.Text;
            CCSettings.ImportMarken.ScriptY42 = script_y42.Text;
            Close();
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
        /// Tabwechsel: Hilfe-Datei ändern
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 is the zaltetix tab; any other index uses the CSV help file.
            if (tabControl.SelectedIndex == 1)
            {
                HilfeDatei = "marken-import-skript-y42";
            }
            else
            {
                HilfeDatei = "marken-import-skript-csv";
            }
        }
    }
}
