/*
 * Edits the article export script. On confirm, the text is compiled inside a fixed header and
 * footer with CS-Script's CodeDom engine. The text is saved and the window closed only when
 * compilation succeeds. Compiler errors are shown with line numbers that refer to the user's own
 * text, and focus is sent back to the editor.
 */
using CSScriptLibrary;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ShopwareConnector.SCSettings;
using System.CodeDom.Compiler;

namespace ShopwareConnector.HauptDialog
{
    public partial class Script
    {
        public Script()
        {
            // These set the help manual and topic for this dialog, and TabControl_SelectionChanged
            // resets the topic to the same value.
            Handbuch = "admin";
            HilfeDatei = "artikel-export-skript";
            InitializeComponent();
            InitDialog();

            // Focus is set on Loaded because the text box cannot take keyboard focus before the
            // window is shown.
            this.Loaded += delegate
                           {
                               script_y42_sw.Focus();
                           };
        }

        private void InitDialog()
        {
            script_y42_sw.Text = Settings.Script_ArtikelExport;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The engine is set before every compile, so CodeDom is always used when LoadCode is
            // called.
            CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;

            try
            {
                // The user's text becomes the body of BearbeiteShopwareArtikel, between a fixed
                // header and the closing "return swArtikel". The script can therefore use zaehler,
                // y42Artikel, swArtikel, preis, referenzPreis, lagerBestand and Log.
                CSScript.Evaluator.LoadCode(Skripte.ExportArtikel.HEADER_ARTIKEL_EXPORT + script_y42_sw.Text + Skripte.ExportArtikel.FOOTER_ARTIKEL_EXPORT);
            }

            catch (csscript.CompilerException compilerException)
            {

                // The delayed continuations run on the thread pool, so they go through
                // Dispatcher.Invoke. The tab switches at 100 ms and the editor gets focus at 200
                // ms, once it is on the visible tab.
                Task.Delay(100).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                                      {
                                          tabControl.SelectedIndex = 0;
                                      });
                });
                Task.Delay(200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                                      {
                                          script_y42_sw.Focus();
                                      });
                });
                // The compiler errors are read from the exception's Data entry "Errors".
                var b = ((CompilerErrorCollection)compilerException.Data["Errors"]);
                var meldung = "";
                foreach (CompilerError message in b)
                {
                    // Full type names in the messages are replaced with the short names used in
                    // the script.
                    var t = message.ErrorText
                              .Replace("ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product.Product", "ShopwareArtikel")
                              .Replace("brideTor.Models.Std.Artikel", "Y42Artikel");

                    // Nine wrapper lines come before the user's text, so the user's first line is
                    // compiled as line 10. For example, compiler line 14 is reported as line 5.
                    meldung += "Zeile: " + (message.Line-9) + " Spalte: " + message.Column + " Fehler: " + message.ErrorNumber + "\n" + t + "\n\n";
                }

                MessageBox.Show("In Ihrem Artikelexport Skript wurde mindestens ein Fehler gefunden:\n\n" + meldung, "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // This is reached only when LoadCode did not throw.
            Settings.Script_ArtikelExport = script_y42_sw.Text;

            Close();
        }

        /// <summary>
        /// Closes without saving the edited text.
        /// </summary>
        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
                Close();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HilfeDatei = "artikel-export-skript";
        }

    }
}
