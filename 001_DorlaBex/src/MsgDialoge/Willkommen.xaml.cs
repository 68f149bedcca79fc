/*
 * Welcome window shown modally before setup; its button just closes it, so ShowDialog returns.
 */
using System.Windows;

namespace DorlaBex.MsgDialoge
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

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
