using System.Windows;

// Hinweis:
// Wenn Sie den Namespace dieser Datei umbenennen, müssen Sie die Eigenschaft "Standardnamespace" 
// im Eigenschaftsbereich der Datei ändern, damit das XAML-Schlüsselwort "x:Class" noch funktioniert.

namespace SelectlineConnector.MsgDialoge
{
	/// <summary>
	/// Interaktionslogik für Willkommen.xaml
	/// </summary>
	public partial class Willkommen : Window
	{

		public Willkommen()
		{
			InitializeComponent();
		}

		/// <summary>
		/// No result is set; InitialisiereApp continues the same way however the window is closed.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
