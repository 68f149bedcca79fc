/*
 * A window whose only code behaviour is closing itself when its button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace CSVConnector.Dialoge.MsgDialoge
{
    public partial class FertigEingerichtet : Window
    {

        public FertigEingerichtet()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
