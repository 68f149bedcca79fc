/*
 * Code-behind for a plain dialog window; the only behaviour is that its button click closes it.
 */
using System.Windows;

namespace GenerischerConnectorFuerShops.MsgDialoge
{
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
