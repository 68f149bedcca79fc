/*
 * Shows a notice window in which only the button keeps the module running.
 */
using RalvaVik.WELRAVIOTools;
using System.Windows;
using System.Windows.Controls;
using brideTor;

namespace RalvaVik.MsgDialoge
{
    /// <summary>
    /// Interaktionslogik für ZweiterConnectorGefunden.xaml
    /// </summary>
    public partial class ZweiterConnectorGefunden : Window
    {
        private bool ok;

        public ZweiterConnectorGefunden()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ok = true;
            Close();
        }

        /// <summary>
        /// Closing any other way leaves ok false, so the close calls ModulHandling.BeendeModul and
        /// ends the process.
        /// </summary>
        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (!ok)
            {
                ModulHandling.BeendeModul();
            }
        }
    }
}
