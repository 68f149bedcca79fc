/*
 * A window whose code only closes it when its button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace CSVConnector.Dialoge.MsgDialoge
{
    public partial class Willkommen : Window
    {

        public Willkommen()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
