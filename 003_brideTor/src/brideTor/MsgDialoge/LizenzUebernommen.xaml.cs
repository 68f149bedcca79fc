/*
 * Modal message window whose button only closes it; the static ShowDialog creates a fresh instance
 * and blocks until closed.
 */
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    ///   Interaktionslogik für LizenzUebernommen.xaml</summary>
    public partial class LizenzUebernommen : Window
    {
        public LizenzUebernommen()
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
            // Without the cast, w.ShowDialog() would bind to this class's static parameterless
            // ShowDialog, which hides Window's instance method.
            LizenzUebernommen w = new LizenzUebernommen();
            ((Window)w).ShowDialog();
        }
    }
}
