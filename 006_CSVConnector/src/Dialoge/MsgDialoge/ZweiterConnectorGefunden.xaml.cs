/*
 * Ends the module unless dismissed through its button: Button_Click sets ok before closing, and
 * Window_Closed calls ModulHandling.BeendeModul while ok is still false, such as after closing via
 * the title bar.
 */
using CSVConnector.CCTools;
using System;
using System.Windows;

namespace CSVConnector.Dialoge.MsgDialoge
{
    public partial class ZweiterConnectorGefunden : Window
    {

        private bool ok = false;

        public ZweiterConnectorGefunden()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ok = true;
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!ok)
                ModulHandling.BeendeModul();
        }

    }
}
