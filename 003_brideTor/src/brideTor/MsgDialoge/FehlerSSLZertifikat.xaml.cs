/*
 * Certificate error window that ends the whole process unless it is left through its button.
 */
using System;
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für FehlerSSLZertifikat.xaml
    /// </summary>
    public partial class FehlerSSLZertifikat : Window
    {
        /// <summary>
        /// Set only by the button, so closing the window any other way counts as refusal.
        /// </summary>
        private bool ok;

        public FehlerSSLZertifikat()
        {
            InitializeComponent();
        }

        public static void ShowDialog()
        {
            FehlerSSLZertifikat fehler = new FehlerSSLZertifikat();
            ((Window)fehler).ShowDialog();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ok = true;
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Exit code 0 is used even though the user refused.
            if (!ok) { Environment.Exit(0); }
        }
    }
}
