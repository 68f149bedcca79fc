/*
 * Edits three user scripts (script_sl, script_y42, script_best), loaded from SCSettings into text
 * boxes. On confirm, each script's text is spliced into a generated public class and compiled with
 * CS-Script's CodeDom engine, in a fixed order. The first script that fails to compile switches
 * the tab control to its tab, focuses its box, lists the compiler errors and stops with the dialog
 * still open. Only when all three compile are the texts written back to the settings and the
 * dialog closed. Tab changes also switch the help file.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using CSScriptLibrary;
using SelectlineConnector.Models;
using csscript;
using SelectlineConnector.SCSettings;
using brideTor;
using brideTor.Models.Std;
using CompilerException = csscript.CompilerException;

namespace SelectlineConnector.HauptDialog
{
    /// <summary>
    /// Interaction logic for Script.xaml
    /// </summary>
    public partial class Script :FensterMitHilfe
    {
        public Script()
        {
            // HilfeDatei starts with a general page and is replaced per tab by
            // TabControl_SelectionChanged.
            Handbuch = "admin";
            HilfeDatei = "artikel-import-skript-csv";
            InitializeComponent();
            InitDialog();

            // Focus is set on Loaded because in the constructor the text box is not yet shown and
            // could not take focus.
            Loaded += (sender, e) => { script_sl.Focus(); };
        }

        void InitDialog()
        {
            script_sl.Text = SCSettings.Settings.ScriptArtikelSL;
            script_y42.Text = SCSettings.Settings.ScriptArtikelY42;
            script_best.Text = SCSettings.Settings.ScriptBestellung;
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            // The CodeDom engine is what makes the catch blocks below receive
            // csscript.CompilerException with a CompilerErrorCollection under Data["Errors"].
            CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;
            
            #region Fehlerbereich Selectline-Skript

            try
            {
                // The user text becomes the body of BearbeiteDaten. The fixed return after it
                // means a script that ends without its own return still hands back artikelDaten.
                // Inside the script, Log appends to LogMsg with a blank line after each entry.
                CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public SelectlineConnector.Models.Artikel BearbeiteDaten(int zaehler, SelectlineConnector.Models.Artikel artikelDaten, SelectlineConnector.Models.ArtikelZusatzinfos artikelZusatzinfos, brideTor.Models.Std.Artikel y42Artikel)
                {
" + script_sl.Text + @"
                    return artikelDaten;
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
            catch (CompilerException ex)
            {
                // Continuations run on the thread pool, so UI changes are marshalled through the
                // Dispatcher. The 100 ms and 200 ms delays select the tab first and set focus only
                // after it.
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(()=> {tabControl.SelectedIndex = 0;});
                });

                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => { script_sl.Focus(); });
                });

                // Each CompilerError carries its line and column within the whole generated
                // source, not within the user's text.
                var errors = (CompilerErrorCollection)ex.Data["Errors"];

                string msg = "";
                foreach (CompilerError error in errors)
                {
                    // Full type names are swapped for the short names ArtikelDaten and Y42Artikel
                    // so messages match the parameter types the user sees.
                    string msgCorrected = error.ErrorText.Replace("SelectlineConnector.Models.Artikel", "ArtikelDaten").Replace("brideTor.Models.Std.Artikel", "Y42Artikel");
                    msg += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + 
                           " Fehler: " + error.ErrorNumber + "\n" + msgCorrected + "\n\n";
                }

                MessageBox.Show("In Ihrem Selectline-Daten Skript wurde mindestens ein Fehler gefunden:\n\n" + msg,
                    "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // Returning here leaves settings unchanged and skips compiling the remaining
                // scripts.
                return;
            }
            #endregion

            #region Fehlerbereich zaltetix-Artikel Skript

            try
            {
                // Same wrapping for the second script: the body goes into BearbeiteArtikel, which
                // returns artikelNeu by default and is also offset by seven lines.
                CSScript.Evaluator.LoadCode(@"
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
            catch (CompilerException ex)
            {
                Task.Delay(100).ContinueWith(_ =>
                {
                    // Index 1 is the tab holding script_y42, matching the help-file mapping below.
                    Dispatcher.Invoke(() => { tabControl.SelectedIndex = 1; });
                });

                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => { script_y42.Focus(); });
                });

                var errors = (CompilerErrorCollection)ex.Data["Errors"];

                string msg = "";
                foreach (CompilerError error in errors)
                {
                    // Only the one type name this script's signature uses is shortened here.
                    string msgCorrected = error.ErrorText;
                    msgCorrected = msgCorrected.Replace("brideTor.Models.Std.Artikel", "Y42Artikel");
                    msg += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column +
                           " Fehler: " + error.ErrorNumber + "\n" + msgCorrected + "\n\n";
                }
                
                MessageBox.Show("In Ihrem zaltetix-Artikel Skript wurde mindestens ein Fehler gefunden:\n\n" + msg,
                    "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            #endregion

            #region Fehlerbereich Bestellungs-Script

            try
            {
                // The order script becomes the body of BearbeiteBestellung and returns bestellung
                // unless it returns earlier itself.
                CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public SelectlineConnector.Models.SelectlineBestellung BearbeiteBestellung(int zaehler, SelectlineConnector.Models.SelectlineBestellung bestellung)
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
            catch (CompilerException ex)
            {
                Task.Delay(100).ContinueWith(_ =>
                {
                    // Index 2 is the tab holding script_best.
                    Dispatcher.Invoke(() => { tabControl.SelectedIndex = 2; });
                });

                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => { script_best.Focus(); });
                });

                var errors = (CompilerErrorCollection)ex.Data["Errors"];

                string msg = "";
                foreach (CompilerError error in errors)
                {
                    string msgCorrected = error.ErrorText.Replace("brideTor.Models.Std.Marktplatz", "Y42Artikel");
                    msg += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column +
                           " Fehler: " + error.ErrorNumber + "\n" + msgCorrected + "\n\n";
                }

                MessageBox.Show("In Ihrem zaltetix-Artikel Skript wurde mindestens ein Fehler gefunden:\n\n" + msg,
                    "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            #endregion

            // Reached only when all three compiles succeeded, so the settings never hold a script
            // that failed to compile in this dialog.
            SCSettings.Settings.ScriptArtikelSL = script_sl.Text;
            SCSettings.Settings.ScriptArtikelY42 = script_y42.Text;
            SCSettings.Settings.ScriptBestellung = script_best.Text;
            
            Close();
        }
        void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling closes without writing back, so edits in any of the three boxes are
            // discarded.
            Close();
        }
        
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0, and any index not listed, falls to the default help page for script_sl.
            switch(tabControl.SelectedIndex)
            {
                case 1:
                    HilfeDatei = "artikel-import-skript-y42";
                    break;
                case 2:
                    HilfeDatei = "bestellung-export";
                    break;
                default:
                    HilfeDatei = "artikel-import-skript-sl";
                    break;
            }
        }
    }
}
