using System;
using System.Windows;
using DorlaBex.BCTools;

namespace DorlaBex.MsgDialoge
{
	/// <summary>
	/// Interaktionslogik für ZweiterConnectorGefunden.xaml
	/// </summary>
	public partial class ZweiterConnectorGefunden : Window
	{
		/// <summary>
		/// Nur OK setzt dies; jedes andere Schließen beendet das Modul
		/// </summary>
		private bool ok;

		public ZweiterConnectorGefunden()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			ok = true;
			Close();
		}

		private void Window_Closed(object sender, EventArgs eventArgs)
		{
			if (!ok)
			{
				ModulHandling.BeendeModul();
			}
		}
	}
}
