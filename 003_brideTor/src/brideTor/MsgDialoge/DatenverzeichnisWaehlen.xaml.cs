/*
 * Lets the user pick a data directory, either typed in or chosen with a folder browser, and closes
 * only once Datenverzeichnis.InitDatenverzeichnis accepts it. Two flags steer closing: warne
 * decides whether leaving without a directory must be confirmed, and formSchliessen carries the
 * answer into Window_Closing, which cancels the close when it is false. A confirmed cancel clears
 * the text box, so afterwards it holds no path.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Forms = System.Windows.Forms;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für DatenverzeichnisWaehlen.xaml
    /// </summary>
    public partial class DatenverzeichnisWaehlen : Window
    {
        /// <summary>
        /// Stays true until a successful OK or a confirmed cancel; while it is true, every attempt
        /// to close the window asks for confirmation first.
        /// </summary>
        private bool warne = true;
        private bool formSchliessen = true;

        public DatenverzeichnisWaehlen()
        {
            InitializeComponent();

            datenVerzeichnis.Text = "";
        }
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is written back so that the emptiness check and
            // InitDatenverzeichnis see the same value, e.g. "  D:\Daten " becomes "D:\Daten".
            datenVerzeichnis.Text = datenVerzeichnis.Text.Trim();

            if (string.IsNullOrWhiteSpace(datenVerzeichnis.Text))
            {
                MessageBox.Show("Bitte wählen Sie ein Verzeichnis aus.", "Datenverzeichnis auswählen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When initialisation fails the dialog simply stays open, so the user can choose
            // another folder.
            if (!Datenverzeichnis.InitDatenverzeichnis(datenVerzeichnis.Text, false))
            {
                return;
            }

            formSchliessen = true;
            // Cleared before Close so that Window_Closing lets the window go without asking again.
            warne = false;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;
            // The browser starts at the current entry, and the chosen path replaces the text only
            // when the user confirms with OK.
            dialog.SelectedPath = datenVerzeichnis.Text.Trim();
            dialog.Description = "Bitte wählen Sie einen Ordner für Ihr zaltetix-Datenverzeichnis aus.";
            using (dialog)
            {
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    datenVerzeichnis.Text = dialog.SelectedPath;
                }
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Answering No keeps the window open; Yes clears the entry and turns off warne, so
            // Close does not ask a second time in Window_Closing.
            if (warne && MessageBox.Show("Soll die Auswahl des Datenverzeichnisses wirklich beendet werden?\n\nOhne eine Verbindung zu einem Datenverzeichnis ist das Kontrollzentrum nicht lauffähig und wird deshalb beendet.", "Kontrollzentrum beenden", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                formSchliessen = false;
                return;
            }

            datenVerzeichnis.Text = "";
            formSchliessen = true;
            warne = false;

            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Reset first, so a No given earlier through the cancel button does not block a later
            // close.
            formSchliessen = true;
            if (warne && MessageBox.Show("Soll die Auswahl des Datenverzeichnisses wirklich beendet werden?\n\nOhne eine Verbindung zu einem Datenverzeichnis ist das Kontrollzentrum nicht lauffähig und wird deshalb beendet.", "Kontrollzentrum beenden", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                formSchliessen = false;
            }

            e.Cancel = !formSchliessen;
        }
    }
}
