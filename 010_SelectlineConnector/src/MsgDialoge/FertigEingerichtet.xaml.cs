using System.Windows;

// Hinweis:
// Wenn Sie den Namespace dieser Datei umbenennen, müssen Sie die Eigenschaft "Standardnamespace" 
// im Eigenschaftsbereich der Datei ändern, damit das XAML-Schlüsselwort "x:Class" noch funktioniert.

namespace SelectlineConnector.MsgDialoge
{
	/// <summary>
	/// Interaktionslogik für FertigEingerichtet.xaml
	/// </summary>
	public partial class FertigEingerichtet : Window
	{

		public FertigEingerichtet()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The button only closes the window; no DialogResult is set, so callers learn nothing from
		/// it.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
