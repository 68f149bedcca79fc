/*
 * Shows a welcome window whose button handler simply closes it.
 */
using System.Windows;

namespace RalvaVik.MsgDialoge
{
    /// <summary>
    /// Interaktionslogik für Willkommen.xaml
    /// </summary>
    public partial class Willkommen : Window
    {

        #region K o n s t r u k t o r

        public Willkommen()
        {
            InitializeComponent();
        }

        #endregion

        #region b u t t o n - E v e n t s

        /// <summary>
        /// The button only closes the window; no dialog result is set.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion
    }
}
