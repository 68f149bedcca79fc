/*
 * Shows a notice window that ends the module when it closes, unless its button set the ok flag
 * first; only that button lets startup continue.
 */
using System;
using System.Windows;
using SelectlineConnector.SCTools;

namespace SelectlineConnector.MsgDialoge
{
	/// <summary>
	/// Interaktionslogik für ZweiterConnectorGefunden.xaml
	/// </summary>
	public partial class ZweiterConnectorGefunden : Window
	{
		/// <summary>
		/// Stays false on any close that does not go through Button_Click.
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
			if(!ok){
				ModulHandling.BeendeModul();
			}

		}
	}
}
