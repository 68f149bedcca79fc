/*
 * Shows a modal notice; only its button counts as confirmation, and any other way of closing it
 * ends the module.
 */
using System;
using System.Windows;
using ShopwareConnector.SCTools;

namespace ShopwareConnector.MsgDialoge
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

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing without the button calls BeendeModul, which exits the process, so the caller
            // does not continue.
            if (!ok)
            {
                ModulHandling.BeendeModul();
            }
        }
    }
}
