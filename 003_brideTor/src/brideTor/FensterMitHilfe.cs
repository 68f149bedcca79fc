/*
 * Window base class that opens a manual page in the browser on F1, built from Hilfe.Produkt,
 * Handbuch and HilfeDatei.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace brideTor
{
    /// <summary>
    /// Fenster, das mit F1 die passende Seite des Online-Handbuchs oeffnet.
    /// </summary>
    public class FensterMitHilfe : Window
    {
        /// <summary>
        /// Copied from Hilfe.Handbuch when the window is created, so later changes there leave
        /// existing windows unchanged.
        /// </summary>
        public string Handbuch { get; set; } = Hilfe.Handbuch;
        public string HilfeDatei { get; set; } = "";

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                Process.Start("https://doc.hersteller.example/" + Hilfe.Produkt + "/" + Handbuch + "/" + HilfeDatei);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
    }
}
