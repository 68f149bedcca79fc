/*
 * Only the button sets ok before closing. Any other way of closing the window ends the module in
 * Window_Closed.
 */
using System;
using System.Windows;
using RestSharp;
using ShopwareConnector.SCSettings;
using ShopwareConnector.SCTools;
using ShopwareConnector.ShopwareApi;
using brideTor;

namespace ShopwareConnector.MsgDialoge
{
    public partial class ZweiterConnectorGefunden
    {
        public ZweiterConnectorGefunden()
        {
            InitializeComponent();
        }

        private bool ok;
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ok = true;
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!ok)
                ModulHandling.BeendeModul();
        }
    }
}
