/*
 * Code-behind for another plain dialog window whose button click handler just closes it.
 */
using System.Windows;

namespace GenerischerConnectorFuerShops.MsgDialoge
{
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
