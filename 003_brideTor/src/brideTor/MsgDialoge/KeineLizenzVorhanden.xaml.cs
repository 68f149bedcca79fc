/*
 * Tells the user that all licences for a module are in use, and ends the process unless the window
 * is left through its button.
 */
using System;
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für KeineLizenzVorhanden.xaml
    /// </summary>
    public partial class KeineLizenzVorhanden : Window
    {
        private bool ok;

        /// <summary>
        /// anzahl goes into its own field; the text that follows begins in lower case because it
        /// continues the sentence started by that count, e.g. 3 followed by "gültige Lizenzen …".
        /// </summary>
        public KeineLizenzVorhanden(string modulname, int anzahl)
        {
            InitializeComponent();

            anz_lizenzen.Text = anzahl.ToString();
            inhalt_text.Text = "gültige Lizenzen für das Programm " + modulname + ".\n\nDiese sind jedoch gerade alle in Verwendung." +
                "\n\nBitte aktivieren Sie weitere zusätzliche Lizenzen oder versuchen Sie es zu einem späteren Zeitpunkt erneut.";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ok = true;
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing by any route other than the button leaves ok false and exits with code 0.
            if (!ok) { Environment.Exit(0); }
        }
    }
}
