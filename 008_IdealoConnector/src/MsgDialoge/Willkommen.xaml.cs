/*
 * Code-behind that loads the window's XAML and closes the window when its button is clicked.
 */
using System.Windows;

namespace IdealoConnector.MsgDialoge
{
    /// <summary>
    /// Logik für Willkommen.xaml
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
