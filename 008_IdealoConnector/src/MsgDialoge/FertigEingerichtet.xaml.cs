/*
 * Code-behind that loads the window's XAML and closes the window when its button's click handler
 * runs.
 */
using System.Windows;

namespace IdealoConnector.MsgDialoge
{
    /// <summary>
    /// Logik für FertigEingerichtet.xaml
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
