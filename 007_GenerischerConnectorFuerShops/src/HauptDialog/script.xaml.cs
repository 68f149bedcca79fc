/*
 * Dialog for editing the article export script, the C# body that processes each exported article.
 * Saving first compiles the text inside a fixed class template. Only if that succeeds is the text
 * stored in the settings and the dialog closed. Otherwise the compiler errors are listed and the
 * editor is brought back into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using CSScriptLibrary;
using csscript;
using System.CodeDom.Compiler;
using System;
using brideTor;


namespace GenerischerConnectorFuerShops.HauptDialog
{
	/// <summary>
	/// Interaction logic for Script.xaml
	/// </summary>
	public partial class Script : FensterMitHilfe
	{
		public Script()
		{
			Handbuch = "admin";
			HilfeDatei = "einstellungen-artikel-export-skript";

			InitializeComponent();

			InitDialog();
			// Focus is set once the dialog has loaded, when the editor can take it.
			Loaded += (sender, e) => { script_artikel.Focus(); };
		}

		private void InitDialog()
		{
			script_artikel.Text = LorreTia.Settings.ScriptGenerischerConnectorFuerShopsExportArtikelFeed;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;
			try
			{
				// The user text becomes the body of BearbeiteArtikel, so it can use zaehler,
				// y42Artikel and generischerExportArtikel and call Log, which appends to LogMsg.
				// The template returns generischerExportArtikel after the user text.
				CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public GenerischerConnectorFuerShops.Models.GenerischerArtikelExport BearbeiteArtikel(int zaehler,  brideTor.Models.Std.Artikel y42Artikel, GenerischerConnectorFuerShops.Models.GenerischerArtikelExport generischerExportArtikel)
                {
" + script_artikel.Text + @"
                    return generischerExportArtikel;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }"
					);
			}
			catch (CompilerException ce)
			{
				// Delay continuations run off the UI thread, hence Dispatcher.Invoke. The 100 ms
				// and 200 ms delays select the first tab before focusing the editor on it.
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
						script_artikel.Focus();
					});
				});

				CompilerErrorCollection errors = (CompilerErrorCollection)ce.Data["Errors"];

				string txt = "";
				foreach (CompilerError error in errors)
				{
					string txt1 = error.ErrorText;
					txt1 = txt1.Replace("GenerischerConnectorFuerShops.Models.UniverselleArtikel", "UniverselleArtikel");
					txt1 = txt1.Replace("brideTor.Models.Std.Artikel", "Y42Artikel");
					txt += "Zeile: " + (error.Line - 7) + " Spalte: " + error.Column + " Fehler: " + error.ErrorNumber + "\n" + txt1 + "\n\n";
				}
				MessageBox.Show("In Ihrem ExportSkript wurde mindestens ein Fehler gefunden:\n\n" + txt, "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}
			LorreTia.Settings.ScriptGenerischerConnectorFuerShopsExportArtikelFeed = script_artikel.Text;
			Close();
		}

		private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			int aktiverReiter = tabControl.SelectedIndex;
			switch (aktiverReiter)
			{
				// Every tab index maps to the same help page.
				default: HilfeDatei = "einstellungen-artikel-export-skript"; break;
			}
		}
	}
}
