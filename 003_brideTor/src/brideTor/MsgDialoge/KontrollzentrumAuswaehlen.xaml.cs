/*
 * Window that ends the process when it is closed any way other than through its button.
 */
using System;
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für KontrollzentrumAuswaehlen.xaml
    /// </summary>
    public partial class KontrollzentrumAuswaehlen : Window
    {
        private bool ok;

        public KontrollzentrumAuswaehlen()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ok = true;

            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Only the button sets ok, so any other close exits with code 0.
            if (!ok) { Environment.Exit(0); }
        }
    }
}
