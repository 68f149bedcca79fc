/*
 * Shows a window with no logic of its own except closing it when its button is clicked.
 */
using System.Windows;

namespace ShopwareConnector.MsgDialoge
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
