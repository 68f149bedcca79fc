/*
 * Error window with a button that closes it and another that opens a fixed documentation web
 * address with the system's default handler.
 */
using System.Diagnostics;
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für KeinKontrollzentrumGefunden.xaml
    /// </summary>
    public partial class KeinKontrollzentrumGefunden : Window
    {
        public KeinKontrollzentrumGefunden()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only opens the page; the window itself stays open.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://doc.hersteller.example/zaltetix/kontrollzentrum");
        }
    }
}
