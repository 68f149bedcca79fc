/*
 * Error window whose message text is set by the static ShowDialog helper before it is shown
 * modally.
 */
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für FehlerEinstellungen.xaml
    /// </summary>
    public partial class FehlerEinstellungen : Window
    {
        public FehlerEinstellungen()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Creates a fresh window each call, puts the text into inhalt and blocks until the user
        /// closes it.
        /// </summary>
        public static void ShowDialog(string text)
        {
            FehlerEinstellungen fehler = new FehlerEinstellungen();
            fehler.inhalt.Text = text;
            fehler.ShowDialog();
        }
    }
}
