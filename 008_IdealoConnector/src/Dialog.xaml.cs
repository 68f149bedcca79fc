/*
 * Shows the connector's main window: a running uptime label, a notification-recipient list loaded
 * from the y42.gruppen table, and admin-only settings for client ID, password and order-import
 * interval. The constructor fills the recipient combo box before InitEinstellungen selects the
 * stored group in it, then starts a one-second DispatcherTimer and the background worker. Each
 * tick calls UpdateStatistik, which always refreshes the uptime label and, while the window is
 * visible, restarts the worker on UTC seconds 0 and 30. Saving checks newly entered credentials
 * against the API's token endpoint before storing the client ID and password, and the first
 * successful save marks the setup as done.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IdealoConnector.ISettings;
using IdealoConnector.Models.JSON;
using IdealoConnector.MsgDialoge;
using Newtonsoft.Json;
using Npgsql;
using RestSharp;
using RestSharp.Authenticators;
using brideTor;

namespace IdealoConnector
{
    namespace HauptDialog
    {
        /// <summary>
        /// Interaktionslogik für Dialog.xaml
        /// </summary>
        public partial class Dialog : FensterMitHilfe
        {
            /// <summary>
            /// Start time of the module; ZeigeLaufzeit subtracts it from DateTime.UtcNow, so the
            /// shown uptime is only right when the caller passes a UTC time.
            /// </summary>
            private DateTime Start { get; set; }
            /// <summary>
            /// A single worker instance is reused for every run; RunWorkerAsync is only called
            /// again once IsBusy is false, because BackgroundWorker rejects a second start while a
            /// run is active.
            /// </summary>
            private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

            public Dialog(DateTime start)
            {
                Start = start;
                HilfeDatei = "start";

                InitializeComponent();

                // Einstellungs-Tab nur auf Admin-Accounts einblenden
                if (!AktBenutzer.IstAdmin)
                    tab_Einstellungen.Visibility = Visibility.Hidden;
                else
                    tab_Einstellungen.Visibility = Visibility.Visible;
                // The Info tab stays hidden until the first successful save in Button_Click sets
                // IstInitialisiert.
                if (!Settings.IstInitialisiert)
                    tab_Info.Visibility = Visibility.Hidden;
                else
                    tab_Info.Visibility = Visibility.Visible;

                // Komponenten initialisieren
                HoleEmpfaenger();
                // Must run after HoleEmpfaenger, because it selects the stored recipient among the
                // combo box items that HoleEmpfaenger adds.
                InitEinstellungen();

                // Timer, um den Dialog zu aktualisieren
                var dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer.Tick += DispatcherUpdateInfo_Tick;
                // One tick per second, so every UTC second is seen once and UpdateStatistik's
                // check for seconds 0 and 30 can match.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                dispatcherTimer.Start();

                // Worker initialisieren und starten
                Worker.DoWork += Worker_DoWork;
                // First run right at construction, without waiting for the next 0 or 30 second
                // mark.
                Worker.RunWorkerAsync();
            }

            /// <summary>  
            ///  Update-Event des Dispatchers.
            /// </summary>  
            private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
            {
                // The timer keeps ticking while the window is hidden; UpdateStatistik then only
                // refreshes the uptime label.
                UpdateStatistik();
            }


            private void Worker_DoWork(object sender, DoWorkEventArgs e)
            {
            }


            /// <summary>  
            ///  Zeigt die aktuellen Statistikdaten im Infobereich des Dialogs an.
            /// </summary>  
            public void UpdateStatistik(bool forceUpdate = false)
            {
                // Die Laufzeit des Moduls darf immer angezeigt werden :)
                ZeigeLaufzeit();
                // Rest des Dialogs updaten
                if (!IsVisible) return;

                // Runs twice a minute, on UTC seconds 0 and 30, or at once when forceUpdate is
                // set. A tick that arrives while the worker is still busy is skipped and waits for
                // the next mark, because calling RunWorkerAsync during a run would throw.
                if ((DateTime.UtcNow.Second % 30 == 0 || forceUpdate) && !Worker.IsBusy)
                    Worker.RunWorkerAsync();
            }


            /// <summary>  
            ///  Zeigt im Dialog an, wie lange das Modul bereits aktiv ist.
            /// </summary>  
            private void ZeigeLaufzeit()
            {
                // Adding the elapsed time to DateTime.MinValue turns it into a date in year 1.
                // Since years, months and days start at 1, they are reduced by one below. Example:
                // 40 days 3 hours gives 10 February, 03:00:00, which becomes 0 years, 1 month, 9
                // days, 3 hours. Months follow calendar lengths from January of year 1.
                var t = DateTime.MinValue + (DateTime.UtcNow - Start);
                var jahr = t.Year - 1;
                var monat = t.Month - 1;
                var tag = t.Day - 1;
                var std = t.Hour;
                var min = t.Minute;
                var sek = t.Second;

                var ausgabe = "";
                // Once a larger unit has been printed, every smaller unit is printed too, even
                // when it is zero. Example: 1 day, 0 hours, 0 minutes and 5 seconds gives "1 Tag 0
                // Stunden 0 Minuten 5 Sekunden ", with a trailing space. An uptime under one
                // second leaves the label empty.
                var schonWasAgedruckt = false;
                if (jahr > 0 || schonWasAgedruckt)
                {
                    // Singular for exactly 1, otherwise plural ending; the same rule holds for
                    // each unit below.
                    ausgabe += jahr + " Jahr" + (jahr == 1 ? " " : "e ");
                    schonWasAgedruckt = true;
                }
                if (monat > 0 || schonWasAgedruckt)
                {
                    ausgabe += monat + " Monat" + (monat == 1 ? " " : "e ");
                    schonWasAgedruckt = true;
                }
                if (tag > 0 || schonWasAgedruckt)
                {
                    ausgabe += tag + " Tag" + (tag == 1 ? " " : "e ");
                    schonWasAgedruckt = true;
                }
                if (std > 0 || schonWasAgedruckt)
                {
                    ausgabe += std + " Stunde" + (std == 1 ? " " : "n ");
                    schonWasAgedruckt = true;
                }
                if (min > 0 || schonWasAgedruckt)
                {
                    ausgabe += min + " Minute" + (min == 1 ? " " : "n ");
                    schonWasAgedruckt = true;
                }
                if (sek > 0 || schonWasAgedruckt)
                {
                    ausgabe += sek + " Sekunde" + (sek == 1 ? " " : "n ");
                }
                aktiv_seit.Content = ausgabe;
            }


            /// <summary>  
            ///  Holt aus der Datenbank alle verfügbaren Empfänger für Benachrichtigungen
            /// </summary>  
            private void HoleEmpfaenger()
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    conn.Open();

                    // Each row becomes one combo box item, with the group name as display text and
                    // the id as Tag.
                    using (var command = new NpgsqlCommand("select id, name from y42.gruppen", conn))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem()
                                {
                                    Content = reader["name"],
                                    Tag = Convert.ToInt32(reader["id"].ToString())
                                });
                            }
                        }
                    }

                    // Default selection to the first group; InitEinstellungen replaces it when a
                    // group's id matches the stored setting.
                    empfaenger_benachrichtigungen.SelectedIndex = 0;
                }
            }


            /// <summary>  
            ///  Initialisiert die Einstellungen in Dialog anhand der Settings.config.
            /// </summary>  
            private void InitEinstellungen()
            {
                int empfaengerBenachrichtigung = Settings.EmpfaengerBenachrichtigungen;
                foreach (ComboBoxItem item in empfaenger_benachrichtigungen.Items)
                {
                    // Tag and the setting are compared as strings. If no item matches, the first
                    // item from HoleEmpfaenger stays selected. The loop does not break, so with
                    // duplicate ids the last match wins.
                    if (item.Tag.ToString() == empfaengerBenachrichtigung.ToString())
                        empfaenger_benachrichtigungen.SelectedItem = item;
                }

                client_id.Text = Settings.ClientId;
                // The password field is not filled from the settings; an empty password field on
                // save keeps the stored password.
                timer_bestellimport.Value = Settings.TimerImportBestellungen;
            }



            /// <summary>  
            ///  Speichert alle Einstellungen aus dem Dialog in die Settings.config.
            /// </summary>  
            private void Button_Click(object sender, RoutedEventArgs e)
            {
                // Non-admins cannot save anything; the dialog stays open.
                if (!AktBenutzer.IstAdmin) return;
                // The recipient and timer settings are stored before the credential check, so they
                // stay saved even when the check below fails and returns.
                Settings.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
                // The setter stores at least 1 second; an empty field gives a null Value, which
                // converts to 0.
                Settings.TimerImportBestellungen = Convert.ToInt32(timer_bestellimport.Value); 
                // Vor dem Umstellen der Einstellungen noch die Zugangsdaten prüfen
                // Wichtig, damit beim ersten Start auch der Installationshelfer zuverlässig funktioniert
                if (client_id.Text.Trim().Length > 0 || client_passwort.Text.Trim().Length > 0)
                {
                    string clientPasswort;
                    // A blank password field means "keep the stored one", so the check then runs
                    // with the new ID and the saved password.
                    if (client_passwort.Text.Trim().Length > 0)
                        clientPasswort = client_passwort.Text;
                    else
                        clientPasswort = Settings.ClientPasswort;

                    // Requests a token with HTTP Basic authentication, using the client ID as user
                    // name and the password as secret. A response without access_token counts as a
                    // failure.
                    var client = new RestClient(Settings.APIAdresse)
                    {
                        Authenticator = new HttpBasicAuthenticator(client_id.Text, clientPasswort)
                    };
                    var request = new RestRequest("/api/v2/oauth/token", Method.POST);
                    var response = client.Execute(request);
                    var credentials = JsonConvert.DeserializeObject<Auth>(response.Content);
                    // Also covers a response body that cannot be read as Auth, in which case
                    // credentials is null and the general message is shown.
                    if (credentials?.access_token == null)
                    {
                        // The API's error title separates an unknown client ID from a wrong
                        // password, giving the user the more specific message.
                        MessageBox.Show(
                            credentials?.title == "Basic Auth Header has to contain a valid client id." 
                            ? "Die angegebene Client-ID ist nicht gültig!"
                            : "Die angegebenen Zugangsdaten sind nicht gültig!",
                            "Fehler");
                        // Leaves the dialog open with its fields unchanged, and does not store the
                        // client ID or password.
                        return;
                    }

                }
                // Stored as typed, without trimming, once the check has passed or been skipped.
                Settings.ClientId = client_id.Text;

                // Only a typed password replaces the stored one.
                if (client_passwort.Text.Trim().Length > 0)
                    Settings.ClientPasswort = client_passwort.Text;

                // The dialog closes first, so the setup-complete dialog opens on its own as a
                // modal window.
                Close();



                // Falls wir den Einrichtungshelfer durchlaufen, noch eine kleine Info hinterher schicken
                if (!Settings.IstInitialisiert)
                {
                    // Set before the info dialog is shown, so the info appears only on the first
                    // successful save.
                    Settings.IstInitialisiert = true;
                    var dlg = new FertigEingerichtet();
                    dlg.ShowDialog();
                }
            }


            /// <summary>  
            ///  Schließt den Dialog, wenn der Cancel-Button gelickt wird.
            /// </summary>  
            private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
            {
                Close();
            }



            private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Tab index 1 switches the help topic to "einstellungen"; any other tab clears it,
                // including the first tab, whose topic the constructor had set to "start".
                if (tabControl.SelectedIndex == 1)
                    HilfeDatei = "einstellungen";
                else
                    HilfeDatei = "";
            }
        }
    }
}
