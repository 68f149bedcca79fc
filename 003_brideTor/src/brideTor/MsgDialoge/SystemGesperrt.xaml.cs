/*
 * Simple message window whose only button closes it.
 */
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für SystemGesperrt.xaml
    /// </summary>
    public partial class SystemGesperrt : Window
    {
        public SystemGesperrt()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
