/*
 * A plain message window; its only button closes it, and nothing else happens on close.
 */
using System.Windows;

namespace DorlaBex.MsgDialoge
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

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
