/*
 * Modal message window whose button only closes it; the static ShowDialog creates a fresh instance
 * and blocks until it is closed.
 */
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    ///   Interaktionslogik für KeinInternet.xaml</summary>
    public partial class KeinInternet : Window
    {
        public KeinInternet()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Zeigt das Fenster (modal)
        /// </summary>
        public static void ShowDialog()
        {
            // The cast reaches Window.ShowDialog, because the static parameterless ShowDialog here
            // hides that inherited instance method.
            KeinInternet w = new KeinInternet();
            ((Window)w).ShowDialog();
        }
    }
}
