/*
 * Lets an admin edit the stock script, a C# snippet kept in Settings.ScriptDraneroBestand. On save
 * the snippet is inserted into the body of BerechneBestand inside a generated public class and
 * compiled through CSScript with the CodeDom engine. Only text that compiles is stored, after
 * which the window closes. Compiler errors are instead listed in a message box, and the editor tab
 * is selected and focused again.
 */
using csscript;
using CSScriptLibrary;
using RalvaVik.WELRAVIOSettings;
using brideTor;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace RalvaVik.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für Script.xaml
    /// </summary>
    public partial class Script : FensterMitHilfe
    {
        public Script()
        {
            Handbuch = "admin";
            HilfeDatei = "artikel-import-skript-csv";
            InitializeComponent();
            InitDialog();

            // Focus setzen, nachdem der Dialog gezeichnet wurde!
            Loaded += (object sender, RoutedEventArgs e) =>
            {
                script_bestand.Focus();
            };
        }

        private void InitDialog()
        {
            script_bestand.Text = Settings.ScriptDraneroBestand;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The engine is set on the static CSScript configuration each time, just before
            // Evaluator compiles.
            CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;

            try
            {
                // Inside the snippet bestand starts at 0 and is returned after the admin's code,
                // so the script sets it; zaehler, csvDaten and y42Artikel are in scope, and Log
                // appends text plus a blank line to LogMsg.
                CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public decimal BerechneBestand(int zaehler, RalvaVik.Models.CsvArtikel csvDaten, brideTor.Models.Std.Artikel y42Artikel)
                {
                    decimal bestand = 0;
" +
script_bestand.Text +
@"
                    return bestand;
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
                // Both callbacks run on the thread pool and reach the UI through
                // Dispatcher.Invoke; the 100 ms one selects the editor tab before the 200 ms one
                // focuses the text box, so focus goes to a control whose tab is already shown.
                System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        tabControl.SelectedIndex = 0;
                    }));
                });
                System.Threading.Tasks.Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        script_bestand.Focus();
                    }));
                });
                // The errors are read from ex.Data["Errors"], and the full type names are
                // shortened to CSVDaten and Y42Artikel in each message.
                CompilerErrorCollection errors = (CompilerErrorCollection)ex.Data["Errors"];
                string fehler = "";
                foreach (CompilerError s in errors)
                {
                    string errorText = s.ErrorText;
                    errorText = errorText.Replace("RalvaVik.Models.CsvArtikel", "CSVDaten");
                    errorText = errorText.Replace("brideTor.Models.Std.Artikel", "Y42Artikel");
                    // Subtracting 8 maps the line back to the admin's text; changing the template
                    // header above the inserted script changes this offset.
                    fehler += "Zeile: " + (s.Line - 8) + " Spalte: " + s.Column + " Fehler: " + s.ErrorNumber + "\n" + errorText + "\n\n";
                }
                MessageBox.Show("In Ihrem Bestands-Skript wurde mindestens ein Fehler gefunden:\n\n" + fehler, "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reached only when LoadCode succeeded, so a failed compile never replaces the stored
            // script.
            Settings.ScriptDraneroBestand = script_bestand.Text;

            this.Close();
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Tab 1 gives artikel-import-skript-fenvitec, tab 2 bestellung-export, any other index
        /// artikel-import-skript-csv.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (tabControl.SelectedIndex)
            {
                case 1:
                    HilfeDatei = "artikel-import-skript-fenvitec";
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
