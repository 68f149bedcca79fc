/*
 * Reports an expired licence and lets the user choose between two buttons, which the caller reads
 * back through ReadOnlyModus; any other close ends the process.
 */
using System;
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für LizenzAbgelaufen.xaml
    /// </summary>
    public partial class LizenzAbgelaufen : Window
    {
        /// <summary>
        /// Stays true unless the first button is pressed; the second button sets it to true
        /// explicitly.
        /// </summary>
        public bool ReadOnlyModus { get; private set; } = true;
        private bool ok;

        public LizenzAbgelaufen(string modulname)
        {
            InitializeComponent();

            ueberschrift.Text = "Ihre gültige Lizenz für das Programm " + modulname + " ist leider abgelaufen.";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ReadOnlyModus = false;
            ok = true;

            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Reached for every close, but only the two buttons set ok first.
            if (!ok) { Environment.Exit(0); }
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            ReadOnlyModus = true;
            ok = true;

            Close();
        }
    }
}
