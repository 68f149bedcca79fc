/*
 * Main window of the connector. On construction it shows or hides the settings and info tabs by
 * admin rights and setup state, fills the notification-recipient combo box from the group table
 * and preselects the stored settings. A one-second DispatcherTimer refreshes the runtime label
 * and, while the window is visible, starts the BackgroundWorker on UTC seconds 0 and 30. The save
 * button checks changed idealo credentials by requesting an OAuth token before storing them. It
 * then closes the window and, on first setup, marks the settings as initialised and shows a
 * completion dialog.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IdealoConnector.ISettings;
using IdealoConnector.Models.JSON;
using IdealoConnector.MsgDialoge;
using Newtonsoft.Json;
using Npgsql;
using RestSharp;
using RestSharp.Authenticators;
using brideTor;

// ReSharper disable AssignNullToNotNullAttribute
// ReSharper disable ConvertIfStatementToNullCoalescingExpression

namespace IdealoConnector.HauptDialog {
  public partial class Dialog {

    /// <summary>
    ///   Start er Anwendung
    /// </summary>
    private DateTime Start { get; set; }
    /// <summary>
    /// Started once in the constructor and again from UpdateStatistik, where IsBusy is checked so
    /// that a run still in progress is not started a second time, which RunWorkerAsync would reject
    /// with an exception.
    /// </summary>
    private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

    #region Dialog-Funktionen

    /// <summary>
    ///   Nötige Informationen festlegen
    /// </summary>
    /// <param name="start">Der Zeitpunkt des Programmstarts</param>
    public Dialog(DateTime start) {
      Start = start;
      // Name of the help page for the start tab; TabControl_SelectionChanged switches it later.
      HilfeDatei = "start";
      InitializeComponent();
      // The settings tab is only offered to admins; Button_Click checks the same flag again before
      // saving.
      if (!AktBenutzer.IstAdmin) {
        tab_Einstellungen.Visibility = Visibility.Hidden;
      }
      else {
        tab_Einstellungen.Visibility = Visibility.Visible;
      }
      // The info tab stays hidden until a first successful save has marked the settings as
      // initialised.
      if (!Settings.IstInitialisiert) {
        tab_Info.Visibility = Visibility.Hidden;
      }
      else {
        tab_Info.Visibility = Visibility.Visible;
      }
      // Must run before InitEinstellungen, which selects the stored recipient among the items
      // loaded here.
      HoleEmpfaenger();
      InitEinstellungen();
      var timerUpdate = new DispatcherTimer();
      timerUpdate.Tick += DispatcherUpdateInfo_Tick;

      // Timer-Intervall in Sekunden pro Updateeinheit angeben
      timerUpdate.Interval = new TimeSpan(0, 0, 1);
      timerUpdate.Start();

      Worker.DoWork += Worker_DoWork;
      // First run right at startup, without waiting for the next 30-second mark.
      Worker.RunWorkerAsync();
    }

    /// <summary>
    ///   Dispatcher um Informationen zu aktualisieren
    /// </summary>
    /// <param name="sender">Unwichtig</param>
    /// <param name="e">Unwichtig</param>
    private void DispatcherUpdateInfo_Tick(object sender, EventArgs e) {
      UpdateStatistik();
    }

    private void Worker_DoWork(object sender, DoWorkEventArgs e) {

    }

    #endregion
    #region LadeInhalte

    /// <summary>
    ///   Lade die Information in die Statistik und dem IEC
    /// </summary>
    /// <param name="forceUpdate">Egal wann das letzte Updtae ausgeführt wurde, der Updtae wird ausgeführt</param>
    public void UpdateStatistik(bool forceUpdate = false) {
      // Laufzeitanzeige
      ZeigeLaufzeit();

      // The runtime label is updated even while the window is hidden; only the worker start
      // depends on visibility.
      if (!IsVisible) {
        return;
      }

      // | binds tighter than &&, so this reads (second is 0 or 30, or forced) and worker idle;
      // with the one-second tick this starts an unforced run at most twice a minute.
      if (DateTime.UtcNow.Second%30 == 0 | forceUpdate && !Worker.IsBusy) {
        Worker.RunWorkerAsync();
      }
    }


    /// <summary>
    ///   Ermittelt die Laufzeit
    /// </summary>
    private void ZeigeLaufzeit() {
      // The elapsed time is added to the first day of year 1 and read back as a calendar date, so
      // one is subtracted from years, months and days; e.g. 40 days and 3 hours land on day 10 of
      // the second month and show as 1 Monat 9 Tage 3 Stunden 0 Minuten 0 Sekunden.
      var timediff = DateTime.MinValue + (DateTime.UtcNow - Start);

      int laufzeit_jahre = timediff.Year - 1;
      int laufzeit_monate = timediff.Month - 1;
      int laufzeit_tage = timediff.Day - 1;
      int laufzeit_stunden = timediff.Hour;
      int laufzeit_minuten = timediff.Minute;
      int laufzeit_sekunden = timediff.Second;

      string laufzeit = "";
      // Once a unit is shown, every smaller unit is shown too, even when zero; if every unit is
      // zero the label becomes empty.
      bool anzeigen = false;
      if (laufzeit_jahre > 0 | anzeigen) {
        // The plural suffix is added for every count except 1, so 0 also gets the plural form.
        laufzeit += laufzeit_jahre + " Jahr" + (laufzeit_jahre != 1 ? "e" : "") + " ";
        anzeigen = true;
      }
      if (laufzeit_monate > 0 | anzeigen) {
        laufzeit += laufzeit_monate + " Monat" + (laufzeit_monate != 1 ? "e" : "") + " ";
        anzeigen = true;
      }
      if (laufzeit_tage > 0 | anzeigen) {
        laufzeit += laufzeit_tage + " Tag" + (laufzeit_tage != 1 ? "e" : "") + " ";
        anzeigen = true;
      }
      if (laufzeit_stunden > 0 | anzeigen) {
        laufzeit += laufzeit_stunden + " Stunde" + (laufzeit_stunden != 1 ? "n" : "") + " ";
        anzeigen = true;
      }
      if (laufzeit_minuten > 0 | anzeigen) {
        laufzeit += laufzeit_minuten + " Minute" + (laufzeit_minuten != 1 ? "n" : "") + " ";
        anzeigen = true;
      }
      if (laufzeit_sekunden > 0 | anzeigen) {
        laufzeit += laufzeit_sekunden + " Sekunde" + (laufzeit_sekunden != 1 ? "n" : "") + " ";
      }


      aktiv_seit.Content = laufzeit;
    }

    private void HoleEmpfaenger() {
      using (var conn = new NpgsqlConnection(DB.ConnectionString)) {
        conn.Open();
        // Each group becomes one item: its name is displayed and its id is kept as an int in Tag,
        // which Button_Click unboxes with a direct (int) cast.
        using (var cmd = new NpgsqlCommand("select id, name from y42.gruppen", conn)) {
          using (var reader = cmd.ExecuteReader()) {
            while (reader.Read()) {
              empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem {
                Content = reader["name"],
                Tag = Convert.ToInt32(reader["id"].ToString())
              });
            }
          }
        }
        // Default choice, kept when InitEinstellungen finds no group matching the stored id.
        empfaenger_benachrichtigungen.SelectedIndex = 0;
      }
    }
    #endregion

    private void InitEinstellungen() {
      int IdEmpfaenger = Settings.EmpfaengerBenachrichtigungen;
      foreach (ComboBoxItem item in empfaenger_benachrichtigungen.Items) {
        // Compared as strings because Tag is an object; if several items carry the same id, the
        // last match wins.
        if (item.Tag.ToString() == IdEmpfaenger.ToString()) {
          empfaenger_benachrichtigungen.SelectedItem = item;
        }
      }
      
      client_id.Text = Settings.ClientId;
      timer_bestellimport.Value = Settings.TimerImportBestellungen;
    }

    /// <summary>
    ///   Programm Einstellungen ändern
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e) {
      if (!AktBenutzer.IstAdmin) {
        return;
      }
      // Recipient and import interval are stored before the credential check below, so they
      // persist even when that check rejects the credentials and the window stays open.
      Settings.EmpfaengerBenachrichtigungen =
        (int) (empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
      Settings.TimerImportBestellungen = Convert.ToInt32(timer_bestellimport.Value);
      // Credentials are checked only when an ID or a password was typed; if both fields are blank
      // the check is skipped and the ID field's text is stored as it is.
      if (client_id.Text.Trim().Length > 0 | client_passwort.Text.Trim().Length > 0) {
        // An empty password field means the stored password is used, so a changed ID is tested
        // against it.
        var client_pw = client_passwort.Text.Trim().Length > 0 ? client_passwort.Text : Settings.ClientPasswort;
        var anmeldeClient = new RestClient((Settings.APIAdresse)) {
          Authenticator = new HttpBasicAuthenticator(client_id.Text, client_pw)
        };
        var tokenAnfrage = new RestRequest("/api/v2/oauth/token", Method.POST);
        Auth auth;
        try {
          // Any failure of the request or of parsing its response is treated like a refused login.
          auth = JsonConvert.DeserializeObject<Auth>(anmeldeClient.Execute(tokenAnfrage).Content);
        }
        catch (Exception) {
          auth = null;
        }
        if (auth == null || auth.access_token == null) {
          string fehler;
          // This API error title marks an unknown client ID; every other failure gets the general
          // message.
          if (auth != null && auth.title == "Basic Auth Header has to contain a valid client id.") {
            fehler = "Die angegebene Client-ID ist nicht gültig!";
          }
          else {
            fehler = "Die angegebenen Zugangsdaten sind nicht gültig!";
          }
          MessageBox.Show(fehler, "Fehler");
          return;
        }
      }
      Settings.ClientId = client_id.Text;
      // A blank password field leaves the stored password unchanged.
      if (client_passwort.Text.Trim().Length > 0) {
        Settings.ClientPasswort = client_passwort.Text;
      }
      Close();

      // Only the first successful save shows the completion dialog, since the flag is set right
      // before it.
      if (!Settings.IstInitialisiert) {
        Settings.IstInitialisiert = true;
        var dialog = new FertigEingerichtet();
        dialog.ShowDialog();
      }
    }
    private void Button_Abbrechen_Click(object sender, RoutedEventArgs e) {
      Close();
    }

    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Index 1 is the settings tab; every other tab gets an empty help name.
      if (tabControl.SelectedIndex == 1) {
        HilfeDatei = "einstellungen";
      }
      else {
        HilfeDatei = "";
      }
    }


  }
}
