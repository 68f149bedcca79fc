using Npgsql;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using brideTor.WPF;

namespace brideTor.MsgDialoge
{
    /// <summary>
    ///   Interaktionslogik für LizenzAktivieren.xaml</summary>
    public partial class LizenzAktivieren : Window
    {
        /// <summary>
        /// Prefix des Aktivierungsschlüssels
        /// </summary>
        private readonly string prefix;

        /// <summary>
        /// Die Installationskennung dieser Installation
        /// </summary>
        public string InstallationsKennung { get; private set; }

        /// <summary>
        /// Falls hier true steht wurde die Lizenz erfolgreich aktiviert
        /// </summary>
        public bool LizenzAktiviert { get; private set; }

        /// <summary>
        /// Erstellt ein neues Fenster
        /// </summary>
        /// <param name = "prefix">Der Aktivierungsschlüssel-Prefix</param>
        /// <param name = "installationsKennung">Die Installationskennung dieser Installation</param>
        /// <param name = "modulname">Der Name des Moduls für die Überschrift</param>
        public LizenzAktivieren(string prefix, string installationsKennung, string modulname)
        {
            InitializeComponent();
            if (string.IsNullOrWhiteSpace(modulname))
            {
                ueberschrift.Text = "Vielen Dank für Ihr Vertrauen in uns und unsere Programme";
            }
            else
            {
                ueberschrift.Text = "Vielen Dank für Ihr Vertrauen in uns und unser Programm " + modulname;
            }

            bitte_warten.Visibility = Visibility.Hidden;

            // The prefix is stored in upper case so the assembled code matches the upper-cased
            // input part.
            this.prefix = prefix.ToUpper();
            InstallationsKennung = installationsKennung;

            lic_prefix.Content = this.prefix + "-";
            // Focus goes to the key field so the user can type right away.
            maskedTextBox.Focus();
        }

        /// <summary>
        /// Zeigt die Wartemeldung an und startet anschliessend die Prüfung und Aktivierung der eingegebenen Lizenz
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            bitte_warten.Visibility = Visibility.Visible;

            // Der Internetzugriff blockiert leider alles
            // Um das zu verhindern, starten wir einen Thread, der das ganze en Bloc startet.
            // Auf diese Art kann die Wartemeldung wenigstens noch angezeigt werden
            Task.Delay(200).ContinueWith(_ =>
            {
                // Invoke marshals back to the UI thread because the check reads the text box and
                // shows message boxes.
                Dispatcher.Invoke(() =>
                {
                    TesteLizenzDaten();
                });
            });
        }

        private void TesteLizenzDaten()
        {
            try
            {
                // Den kompletten Aktivierungscode zuzsammenbasteln
                var aktivierungscode = prefix + "-" + maskedTextBox.Text.ToUpper().Trim();

                // Jetzt beim Lizenzserver die Lizenz prüfen
                var transaktionsnummer = "";
                // The first call with true only checks the key; null means the key was rejected,
                // empty means the server could not be reached.
                transaktionsnummer = Lizenz.AktiviereLizenz(aktivierungscode, InstallationsKennung, true);

                if (transaktionsnummer == null)
                {
                    MessageBox.Show("Bitte überprüfen Sie die Eingabe Ihres Aktivierungsschlüssels.",
                        "Falsche Eingabe", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                if (transaktionsnummer == "")
                {
                    MessageBox.Show(
                        "Ihre Lizenz-Informationen konnten leider nicht von unserem Lizenz-Server ermittelt werden.\nBitte überprüfen Sie, ob dieser Computer über einen bestehenden Internet - Zugang verfügt.\nSollte dies der Fall sein, versuchen Sie es bitte zu einem späteren Zeitpunkt erneut.",
                        "Fehler beim Ermitteln der Lizenzdaten", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Lies die Lizenzinformationen vom Server
                var lizenz_daten = Lizenz.HoleLizenzDatenVomServer(transaktionsnummer);

                // A reachable server may still fail to deliver the licence data, which gets the
                // same connection message as an empty transaction number.
                if (lizenz_daten.ServerProblem)
                {
                    MessageBox.Show(
                        "Ihre Lizenz-Informationen konnten leider nicht von unserem Lizenz-Server ermittelt werden.\nBitte überprüfen Sie, ob dieser Computer über einen bestehenden Internet - Zugang verfügt.\nSollte dies der Fall sein, versuchen Sie es bitte zu einem späteren Zeitpunkt erneut.",
                        "Fehler beim Ermitteln der Lizenzdaten", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                if (lizenz_daten.LizenzAbgelaufen)
                {
                    MessageBox.Show(
                        "Die von Ihnen verwendete Lizenz ist leider zeitlich abgelaufen.\nBitte verwenden Sie eine andere Lizenz.",
                        "Lizenz abgelaufen", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // A licence without a number counts as an invalid key, not as a server fault.
                if (string.IsNullOrWhiteSpace(lizenz_daten.Nummer))
                {
                    MessageBox.Show("Bitte überprüfen Sie die Eingabe Ihres Aktivierungsschlüssels.",
                        "Falsche Eingabe", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Jetzt prüfen wir, ob die Lizenz in diesem System schon vorhanden ist
                int existiert = 0;
                using (var conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();
                    // ILIKE compares case-insensitively, so a stored number in different casing
                    // still counts as present.
                    using (var cmd = new NpgsqlCommand("select 1 as existiert from y42.lizenzen where (nummer ILIKE @nummer)", conn))
                    {
                        cmd.Parameters.AddWithValue("@nummer", lizenz_daten.Nummer);
                        // ExecuteScalar yields null when no row matches, which Convert.ToInt32
                        // turns into 0.
                        existiert = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }

                if (existiert > 0)
                {
                    MessageBox.Show(
                        "Die zu Ihrem Aktivierungcode gehörende Lizenz ist bereits in diesem System aktiv.\n\nBitte geben Sie einen noch nicht in diesem System verwendeten Aktivierungscode ein.",
                        "Lizenz bereits aktiv", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Wird die Lizenz bereits von einer anderen Installation benutzt, muss der Benutzer die Übernahme bestätigen
                if (!string.IsNullOrWhiteSpace(lizenz_daten.Installationskennung) &&
                    MessageBox.Show(
                        "Es wurde festgestellt, dass diese Lizenz bereits aktiviert wurde.\nSie können mit der Aktivierung fortfahren. Dies bedeutet jedoch, dass diese Installation die Lizenz übernimmt und somit die vorherige Installation nicht mehr lauffähig ist.\n\nMöchten Sie die bestehende Lizenz übernehmen?",
                        "Lizenz bereits aktiviert", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    // Declining the takeover ends the attempt before the server binds the licence
                    // to this installation.
                    return;
                }

                // Jetzt aktivieren wir die Lizenz beim Server, damit sie von niemand anderem mehr benutzt wird
                transaktionsnummer = Lizenz.AktiviereLizenz(aktivierungscode, InstallationsKennung, false);

                // The second call with false binds the licence; only an empty result is handled as
                // failure, so the data is fetched again for the final state.
                if (transaktionsnummer != "")
                {
                    lizenz_daten = Lizenz.HoleLizenzDatenVomServer(transaktionsnummer);

                    // Lizenz aktiviert. Wir schreiben sie nun in die DB
                    Lizenz.SchreibeLizenz(lizenz_daten);
                    MessageBox.Show("Die gewünschte Lizenz wurde erfolgreich aktiviert.", "Software aktiviert");

                    // Jetzt schreiben wir auch gleich eine Nachricht an den Admin
                    var nachricht = "Es wurde gerade eben eine (weitere) Lizenz in Ihrem System aktiviert:\n\n" +
                                    "Lizenz-Nummer: " + lizenz_daten.Nummer + "\n" +
                                    "zaltetix-Modul: " + lizenz_daten.Programm + "\n" +
                                    "Anzahl der Benutzer: " + lizenz_daten.Anz_benutzer + "\n";
                    // Gueltig_bis is nullable; a licence without an end date gets no validity
                    // line, e.g. 31.12.2030 is printed as "Gültig bis: 31.12.2030".
                    if (lizenz_daten.Gueltig_bis != null)
                        nachricht += "Gültig bis: " + lizenz_daten.Gueltig_bis.Value.ToString("dd.MM.yyyy") + "\n";
                    Nachricht.SendeNachrichtAnGruppe(null, "zaltetix-System", "ad", "Lizenz erfolgreich aktiviert", nachricht, false);
                }
                else
                {
                    MessageBox.Show(
                        "Leider ist beim Hinzufügen dieser Lizenz ein Problem aufgetreten. Bitte versuchen Sie es in ein paar Minuten erneut.",
                        "Fehler beim Aktivieren der Software", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Set only after the licence is stored and the admins are told, so callers can
                // read it once the window closes.
                LizenzAktiviert = true;
                Close();
            }
            finally
            {
                // Runs on every return and on exceptions, so the overlay never stays over the
                // dialog.
                bitte_warten.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Upper-casing here keeps the entered key uniform while typing; the check upper-cases it
        /// again.
        /// </summary>
        private void MaskedTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((MaskedTextBox)sender).Text = ((MaskedTextBox)sender).Text.ToUpper();
        }
    }
}
