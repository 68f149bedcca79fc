/*
 * A dialog where closing it any way other than through the button calls ModulHandling.BeendeModul.
 */
using System;
using System.Windows;
using GenerischerConnectorFuerShops.BrateBex;

namespace GenerischerConnectorFuerShops.MsgDialoge
{
    public partial class ZweiterConnectorGefunden : Window
    {

        /// <summary>
        /// This is set only by Button_Click before Close, so Window_Closed can tell both exits
        /// apart.
        /// </summary>
        private bool ok = false;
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

            if (!ok)
            {

                ModulHandling.BeendeModul();

            }
        }
    }
}
