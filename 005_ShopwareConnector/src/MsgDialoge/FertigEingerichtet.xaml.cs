/*
 * Shows a window with no logic of its own except closing it when its button is clicked.
 */
using System.Windows;

namespace ShopwareConnector.MsgDialoge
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
