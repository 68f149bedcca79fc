/*
 * Dialog whose button records confirmation before closing. If the window is closed any other way,
 * the Closed handler calls ModulHandling.BeendeModul.
 */
using System;
using System.Windows;
using IdealoConnector.ITools;

namespace IdealoConnector.MsgDialoge
{
    /// <summary>
    /// Logik für ZweiterConnectorGefunden.xaml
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
            // Must be set before Close, because Close raises Closed, which reads this flag.
            ok = true;
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!ok) ModulHandling.BeendeModul();
        }
    }
}
