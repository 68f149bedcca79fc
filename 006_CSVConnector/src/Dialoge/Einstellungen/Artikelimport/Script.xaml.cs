/*
 * Lets the user edit two article-import scripts, the CSV script and the zaltetix/Y42 script, held
 * in CCSettings.ImportArtikel. On confirm, each script body is pasted into a generated public
 * class as the body of BearbeiteArtikel and compiled through CS-Script, but never run, so only
 * syntax and type errors are caught. The CSV script is checked first. A compile error in either
 * script shows a message, switches to that script's tab and focuses its editor, and stops. Only
 * when both scripts compile are they written back to the settings and the dialog closed.
 */
using CSScriptLibrary;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CSVConnector.Dialoge.Einstellungen.Artikelimport
{
    public partial class Script : brideTor.FensterMitHilfe
    {
        public Script()
        {
            Handbuch = "admin";
            HilfeDatei = "artikel-import-skript-csv";
            InitializeComponent();

            InitDialog();

            // Focus is set in Loaded, since a WPF control cannot take keyboard focus before its
            // window is loaded.
            Loaded += (sender, e) =>
            {
                script_csv.Focus();
            };
        }

        private void InitDialog()
        {
            script_csv.Text = CCSettings.ImportArtikel.ScriptCSV;
            script_y42.Text = CCSettings.ImportArtikel.ScriptY42;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // This is a process-wide static setting, and the error handling below relies on it
            // because it reads CodeDom's CompilerErrorCollection from the exception.
            CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;

            try
            {
                // The user text becomes the method body, so it can read zaehler, csvArtikel,
                // y42Artikel and refArtikel and call Log. If it does not return early, the
                // appended return yields csvArtikel.
                CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public CSVConnector.Models.CSV.Artikel BearbeiteArtikel(int zaehler, CSVConnector.Models.CSV.Artikel csvArtikel, brideTor.Models.Std.Artikel y42Artikel, brideTor.Models.Std.Artikel refArtikel)
                {
" + script_csv.Text + @"
                    return csvArtikel;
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
                // Task.Delay continuations run on the thread pool, so UI access goes through
                // Dispatcher.Invoke. The tab is switched at 100 ms and the editor focused at 200
                // ms, so the editor is on the visible tab when it gets focus.
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => tabControl.SelectedIndex = 0);
                });

                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => script_csv.Focus());
                });

                // The cast depends on the CodeDom engine set above, which stores its errors under
                // the "Errors" key of ex.Data.
                var errors = (System.CodeDom.Compiler.CompilerErrorCollection)ex.Data["Errors"];
                var error_text = "";
                foreach (System.CodeDom.Compiler.CompilerError error in errors)
                {
                    // Full type names are shortened to the aliases CSVArtikel and Y42Artikel that
                    // the user sees.
                    var error_txt = error.ErrorText.Replace("CSVConnector.Models.CSV.Artikel", "CSVArtikel").Replace("brideTor.Models.Std.Artikel", "Y42Artikel");
                    error_text += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + " Fehler: " + error.ErrorNumber + "\n" + error_txt + "\n\n";
                }

                MessageBox.Show("In Ihrem CSV-Artikel Skript wurde mindestens ein Fehler gefunden:" + "\n\n" + error_text, "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            try
            {
                // This uses the same wrapper as the CSV script, but with the artikelNeu,
                // artikelAlt and refArtikel parameters, and it returns artikelNeu.
                CSScript.Evaluator
                    .LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Std.Artikel artikelNeu, brideTor.Models.Std.Artikel artikelAlt, brideTor.Models.Std.Artikel refArtikel)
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
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => tabControl.SelectedIndex = 1);
                });

                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => script_y42.Focus());
                });

                var errors = (System.CodeDom.Compiler.CompilerErrorCollection)ex.Data["Errors"];
                var error_text = "";
                foreach (System.CodeDom.Compiler.CompilerError error in errors)
                {
                    // Only the Std type is renamed here, because this signature does not use the
                    // CSV type.
                    var error_txt = error.ErrorText.Replace("brideTor.Models.Std.Artikel", "Y42Artikel");
                    error_text += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + " Fehler: " + error.ErrorNumber + "\n" + error_txt + "\n\n";
                }

                MessageBox.Show("In Ihrem zaltetix-Artikel Skript wurde mindestens ein Fehler gefunden:" + "\n\n" + error_text, "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // This is reached only when both scripts compiled, so a failing script never
            // overwrites the stored one.
            CCSettings.ImportArtikel.ScriptCSV = script_csv.Text;
            CCSettings.ImportArtikel.ScriptY42 = script_y42.Text;

            Close();
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything, so any edits in the editors are discarded.
            Close();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The help page follows the active tab: index 1 is the zaltetix tab, and every other
            // index uses the CSV help.
            if (tabControl.SelectedIndex == 1)
            {
                HilfeDatei = "artikel-import-skript-y42";                
            }
            else
            {
                HilfeDatei = "artikel-import-skript-csv";                
            }            
        }
    }
}
