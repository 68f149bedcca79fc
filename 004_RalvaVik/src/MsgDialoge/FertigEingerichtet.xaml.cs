/*
 * A WPF dialog window that loads its XAML layout and closes itself when its button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalvaVik.MsgDialoge
{
    /// <summary>
    /// Interaktionslogik für FertigEingerichtet.xaml
    /// </summary>
    public partial class FertigEingerichtet : Window
    {

        #region K o n s t r u k t o r

        public FertigEingerichtet()
        {
            InitializeComponent();
        }

        #endregion

        #region b u t t o n - E v e n t s

        /// <summary>
        /// Closing ends the dialog; the handler does nothing else.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion
    }
}
