/*
 * Backs the connector's main window: tabs for information, settings and administration, where tab
 * visibility depends on admin rights and on whether setup is complete. The constructor fills the
 * notification-recipient list from the database, loads the stored settings into the controls, and
 * starts two update paths. A one-second dispatcher timer updates the runtime label. A background
 * worker reads the latest import timestamp and is restarted every 30 seconds. Saving writes all
 * controls back into Settings, then tests a SQL Server connection to the chosen client database.
 */
using Dapper;
using SelectlineConnector.Models.View;
using SelectlineConnector.SCSettings;
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using brideTor;

namespace SelectlineConnector.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für Dialog.xaml
    /// </summary>
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// Start time of the measured runtime. ZeigeLaufzeit subtracts it from DateTime.UtcNow, so
        /// it must be given in UTC or the displayed runtime is shifted by the local offset.
        /// </summary>
        private DateTime Start { get; set; }
        /// <summary>
        /// One worker is reused for every refresh of the import timestamp. Callers check IsBusy
        /// first, because RunWorkerAsync throws InvalidOperationException while a run is still
        /// active.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        /// <summary>
        /// Supplies the SQL Server name for the connection test and the client picker used by
        /// Button_Mandant_bearbeiten_Click.
        /// </summary>
        private XFakt.AppClass Fakt = new XFakt.AppClass();
        /// <summary>
        /// Client picked in this dialog but not yet saved. It stays null until a client is chosen,
        /// and null means Button_Click leaves Settings.Mandant unchanged.
        /// </summary>
        private string neuer_mandant;
        public Visibility MSSQLElementVisibility { get; set; }
        /// <summary>
        /// Set as DataContext. The visibility bindings of the SQL credential controls read from it,
        /// and mssql_windows_auth_Changed updates it.
        /// </summary>
        private SelectlineConnector.Models.View.Dialog viewModel = new SelectlineConnector.Models.View.Dialog();

        public Dialog(DateTime start)
        {
            Start = start;
            Handbuch = "admin";
            HilfeDatei = "informationen";

            InitializeComponent();
            DataContext = viewModel;

            if (!AktBenutzer.IstAdmin)
            {
                tab_Einstellungen.Visibility = tab_Admin.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Einstellungen.Visibility = tab_Admin.Visibility = Visibility.Visible;
            }

            // This runs after the admin check, so it can only hide tab_Admin, never show it.
            if (!Settings.IstInitialisiert)
            {
                tab_Admin.Visibility = tab_Info.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Info.Visibility = Visibility.Visible;
            }

            // HoleEmpfaenger must run before InitEinstellungen, because InitEinstellungen selects
            // the stored recipient by searching the items this call adds.
            HoleEmpfaenger();
            InitEinstellungen();

            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(DispatcherUpdateInfo_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();

            Worker.DoWork += Worker_DoWork;
            // The first run starts immediately, so the import timestamp appears without waiting
            // for the next :00 or :30 second in UpdateStatistik.
            Worker.RunWorkerAsync();
        }

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateStatistik();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            ZeigeDatenstand();
        }

        public void UpdateStatistik(bool forceUpdate = false)
        {
            // The runtime label is updated on every call, even when the window is hidden. Only the
            // database refresh below depends on visibility.
            ZeigeLaufzeit();

            if (!IsVisible)
            {
                return;
            }

            // Refreshes at ticks falling on UTC second 0 or 30, or when forced. A tick at 12:00:30
            // starts a run, and one at 12:00:31 does not.
            if ((DateTime.UtcNow.Second % 30) == 0 || forceUpdate)
            {
                if (!Worker.IsBusy)
                {
                    Worker.RunWorkerAsync();
                }
            }
        }

        private void ZeigeLaufzeit()
        {
            // Adding the elapsed span to DateTime.MinValue (1 Jan, year 1) turns it into calendar
            // fields. Years, months and days are reduced by one because that date starts at year
            // 1, month 1, day 1. Example: 90061 s gives 0001-01-02 01:01:01, which is 1 day, 1
            // hour, 1 minute and 1 second. Months follow the calendar of year 1, so 31 days count
            // as 1 month, not 31 days.
            var dur = DateTime.MinValue + (DateTime.UtcNow - Start);
            var years = dur.Year - 1;
            var months = dur.Month - 1;
            var days = dur.Day - 1;
            var hours = dur.Hour;
            var minutes = dur.Minute;
            var seconds = dur.Second;

            var output = "";
            // Once a unit has been printed, every smaller unit is printed too, even when zero.
            // 3600 s gives "1 Stunde 0 Minuten 0 Sekunden ". Under one second the label stays
            // empty.
            var atLeastOnce = false;
            if (years > 0 || atLeastOnce == true)
            {
                // Exactly 1 takes the singular with a plain space; any other count, including 0,
                // takes the plural ending.
                output += $"{years} Jahr{(years == 1 ? " " : "e ")}";
                atLeastOnce = true;
            }
            if (months > 0 || atLeastOnce == true)
            {
                output += $"{months} Monat{(months == 1 ? " " : "e ")}";
                atLeastOnce = true;
            }
            if (days > 0 || atLeastOnce == true)
            {
                output += $"{days} Tag{(days == 1 ? " " : "e ")}";
                atLeastOnce = true;
            }
            if (hours > 0 || atLeastOnce == true)
            {
                output += $"{hours} Stunde{(hours == 1 ? " " : "n ")}";
                atLeastOnce = true;
            }
            if (minutes > 0 || atLeastOnce == true)
            {
                output += $"{minutes} Minute{(minutes == 1 ? " " : "n ")}";
                atLeastOnce = true;
            }
            if (seconds > 0 || atLeastOnce == true)
            {
                output += $"{seconds} Sekunde{(seconds == 1 ? " " : "n ")}";
            }

            aktiv_seit.Content = output;
        }

        // Einlesen Datenstand Import
        private void ZeigeDatenstand()
        {
            // Runs on the worker thread, so each label update below goes through
            // Dispatcher.Invoke.
            using (var mUcon = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                mUcon.Open();
                // Takes the newest import_stand over all article rows carrying this module's key.
                // MAX over no matching rows returns DBNull, which is shown as "---".
                using (var mCmdDatenstand = new Npgsql.NpgsqlCommand("select max(import_stand) from std.artikel where import_kennung = @k", mUcon))
                {
                    mCmdDatenstand.Parameters.AddWithValue("@k", Settings.ModulKennungOptionen);
                    var datum = mCmdDatenstand.ExecuteScalar();
                    if (datum == DBNull.Value)
                    {
                        Dispatcher.Invoke(new Action(() => { datenstand.Content = $"---"; }));
                    }
                    else
                    {
                        try
                        {
                            // The value is parsed from its string form, so the conversion depends
                            // on the current culture; any parse failure is caught and shown as
                            // "---". If the parsed value has no time zone, ToLocalTime treats it
                            // as UTC before converting to local time.
                            Dispatcher.Invoke(new Action(() => { datenstand.Content = DateTime.Parse(datum.ToString()).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"); }));
                        }
                        catch
                        {
                            Dispatcher.Invoke(new Action(() => { datenstand.Content = $"---"; }));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fügt die Eintrage zu "Empfänger der Benachrichtigungen" in die Ausklapp-Liste hinzu
        /// </summary>
        private void HoleEmpfaenger()
        {
            using (var ucon = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                ucon.Open();
                using (var cmdGetEmpfaenger = new Npgsql.NpgsqlCommand("select id, name from y42.gruppen", ucon))
                {
                    using (var drEmpfaenger = cmdGetEmpfaenger.ExecuteReader())
                    {
                        while (drEmpfaenger.Read())
                        {
                            // Each item shows the group name and keeps the group id as an int in
                            // Tag. Button_Click casts Tag straight back to int, and
                            // InitEinstellungen compares it with the stored recipient.
                            empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem { Content = drEmpfaenger["name"], Tag = Convert.ToInt32(drEmpfaenger["id"].ToString()) });
                        }
                    }
                }

                // Preselects the first group as the default. InitEinstellungen replaces it when a
                // stored recipient id matches.
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Druckt die aktuell eingestellten Parameter ein
        /// </summary>
        private void InitEinstellungen()
        {
            var empfaenger = Settings.EmpfaengerBenachrichtigungen;
            foreach (ComboBoxItem empf in empfaenger_benachrichtigungen.Items)
            {
                // Ids are compared as strings. If no item matches, the default from HoleEmpfaenger
                // stays selected; if several match, the last one wins.
                if (empf.Tag.ToString() == empfaenger.ToString())
                {
                    empfaenger_benachrichtigungen.SelectedItem = empf;
                }
            }
            start_monitoring_min.Value = Settings.MonitoringStartNachMinuten;
            monitoring_min.Value = Settings.MonitoringDatenAlterMinuten;
            mingroesse_import.Value = Settings.MinGroesseDatei;
            min_artikel.Value = Settings.MonitoringMinArtikel;
            timer_artikeldaten.Value = Settings.TimerImportArtikel;
            timer_bestellimport.Value = Settings.TimerExportBestellungen;

            matching_optionen_emailadresse.IsChecked = Settings.MatchingOptionEMailAdresse;
            matching_optionen_firma.IsChecked = Settings.MatchingOptionFirma;
            matching_optionen_name.IsChecked = Settings.MatchingOptionName;
            matching_optionen_adresse.IsChecked = Settings.MatchingOptionAdresse;
            bestellungs_optionen_ueberschreiben.IsChecked = Settings.BestellungsOptionenUeberschreiben;
            bestellungs_optionen_verwerfen.IsChecked = Settings.BestellungsOptionenVerwerfen;
            bestellungs_optionen_neu.IsChecked = Settings.BestellungsOptionenNeu;
            belegtyp_kennung.Text = Settings.Belegtypkennung;

            if (Settings.Mandant != null)
            {
                mandant_aktuell_label.Content = $"Aktueller Mandant: {Settings.Mandant}";
            }

            mssql_windows_auth.IsChecked = Settings.SqlWindowsAuth;

            // With Windows authentication the user and password fields are left empty rather than
            // filled from storage.
            if (!Settings.SqlWindowsAuth)
            {
                mssql_benutzer.Text = Settings.SqlBenutzer;
                mssql_kennwort.Password = Settings.SqlKennwort;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Non-admins cannot save: the button does nothing, and the dialog stays open.
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            // Schreibt Werte in die Tabelle
            Settings.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
            // The numeric control values are cast to int, which truncates any fractional part.
            Settings.MonitoringStartNachMinuten = (int)start_monitoring_min.Value;
            Settings.MonitoringDatenAlterMinuten = (int)monitoring_min.Value;
            Settings.MinGroesseDatei = (int)mingroesse_import.Value;
            Settings.MonitoringMinArtikel = (int)min_artikel.Value;
            Settings.TimerImportArtikel = Convert.ToInt32(timer_artikeldaten.Value);
            Settings.TimerExportBestellungen = Convert.ToInt32(timer_bestellimport.Value);
            Settings.MatchingOptionEMailAdresse = matching_optionen_emailadresse.IsChecked == true;
            Settings.MatchingOptionFirma = matching_optionen_firma.IsChecked == true;
            Settings.MatchingOptionName = matching_optionen_name.IsChecked == true;
            Settings.MatchingOptionAdresse = matching_optionen_adresse.IsChecked == true;
            Settings.BestellungsOptionenUeberschreiben = bestellungs_optionen_ueberschreiben.IsChecked == true;
            Settings.BestellungsOptionenVerwerfen = bestellungs_optionen_verwerfen.IsChecked == true;
            Settings.BestellungsOptionenNeu = bestellungs_optionen_neu.IsChecked == true;
            Settings.Belegtypkennung = belegtyp_kennung.Text;

            if (neuer_mandant != null)
            {
                Settings.Mandant = neuer_mandant;
            }

            // Choosing Windows authentication also clears the stored SQL user name and password.
            if (mssql_windows_auth.IsChecked == true)
            {
                Settings.SqlWindowsAuth = true;
                Settings.SqlBenutzer = "";
                Settings.SqlKennwort = "";
            }
            else
            {
                Settings.SqlWindowsAuth = false;
                Settings.SqlBenutzer = mssql_benutzer.Text;
                Settings.SqlKennwort = mssql_kennwort.Password;
            }

            
            // Verbindung mit Datenbank testen
            var verbindung = new SqlConnectionStringBuilder
            {
                DataSource = Fakt.SQLServer ?? "",
                InitialCatalog = "SL_M" + Settings.Mandant
            };
            // With Windows authentication the test connection also enables MARS. With SQL
            // authentication it uses the credentials just saved.
            if (Settings.SqlWindowsAuth)
            {
                verbindung.IntegratedSecurity = true;
                verbindung.MultipleActiveResultSets = true;
            }
            else
            {
                verbindung.UserID = Settings.SqlBenutzer ?? "";
                verbindung.Password = Settings.SqlKennwort ?? "";
            }
            // The Settings values are assigned before this test and are not rolled back if it
            // fails. On success the dialog closes; on failure an error box appears and the dialog
            // stays open for corrections. The catalog is "SL_M" plus the client, so client "01"
            // gives "SL_M01".
            SqlConnection con = new SqlConnection(verbindung.ConnectionString);
            try
            {
                con.Open();
                Close();
            }
            catch
            {
                MessageBox.Show("Die hinterlegte Datenbank oder Mandantentabelle von Selectline ist nicht erreichbar.", "Datenbank / Mandantentabelle nicht erreichbar", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {

                // Runs whether or not the connection test succeeded. The first save marks setup as
                // complete and shows the completion dialog once. After that, the constructor no
                // longer hides the information tab.
                if (!Settings.IstInitialisiert)
                {
                    Settings.IstInitialisiert = true;
                    var fenster = new MsgDialoge.FertigEingerichtet();
                    fenster.ShowDialog();
                }
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_AllesLoeschen_Click(object sender, RoutedEventArgs e)
        {
            // Same admin gate as saving. Without it, the destructive delete below could be started
            // by any user who reaches this button.
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            // Only an explicit "No" cancels; the box offers Yes and No only.
            if (MessageBox.Show("Sollen wirklich SÄMTLICHE vom SelectlineConnector verwaltete Daten gelöscht werden?\n\nDIESE AKTION KANN NICHT RÜCKGÄNGIG GEMACHT WERDEN!", "Verwaltete Daten löschen", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No)
            {
                return;
            }
            using (var con = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                con.Open();

                // Only rows whose import_kennung equals "SelectlineConnector" are removed.
                // Each call is its own statement with no surrounding transaction, so an exception
                // partway through leaves the earlier tables already deleted.
                con.DeleteList<brideTor.Models.Std.Marke>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.Lieferant>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.Artikel>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.ArtikelLieferantR>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.Lager>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.ArtikelLagerR>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.Preisliste>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.ArtikelPreislisteR>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.Marktplatz>(new { import_kennung = "SelectlineConnector" });
                con.DeleteList<brideTor.Models.Std.Steuersatz>(new { import_kennung = "SelectlineConnector" });

                // Reached only if every delete above finished without an exception.
                MessageBox.Show("Sämtliche vom SelectlineConnector verwaltete Daten wurde erfolgreich aus dem System gelöscht.", "Verwaltete Daten löschen", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
        }

        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Opens modally, so this dialog waits until the script window is closed.
            var f = new Script();
            f.ShowDialog();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Chooses the help topic for the active tab: index 1 is settings, 2 is administration,
            // and index 0 or any other index falls back to the information help.
            switch (tabControl.SelectedIndex)
            {
                default:
                    HilfeDatei = "informationen";
                    break;
                case 1:
                    HilfeDatei = "einstellungen";
                    break;
                case 2:
                    HilfeDatei = "administration";
                    break;
            }
        }

        private void Button_Mandant_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Mandant auswählen
            var mandant = Fakt.GetMandant();
            neuer_mandant = mandant.ToString();
            mandant_aktuell_label.Content = $"Aktueller Mandant: {mandant}";
        }

        private void mssql_windows_auth_Changed(object sender, RoutedEventArgs e)
        {
            if (mssql_windows_auth.IsChecked == true)
            {
                // Hidden, unlike Collapsed, keeps the space of the credential controls in the
                // layout, so the form does not shift when the box is toggled.
                viewModel.setSQLVisibility(Visibility.Hidden);
            }
            else
            {
                viewModel.setSQLVisibility(Visibility.Visible);
            }

            // UpdateTarget makes each of the four controls re-read its Visibility binding from
            // viewModel right away, after the value set above.
            mssql_benutzer.GetBindingExpression(VisibilityProperty).UpdateTarget();
            mssql_benutzer_label.GetBindingExpression(VisibilityProperty).UpdateTarget();
            mssql_kennwort_label.GetBindingExpression(VisibilityProperty).UpdateTarget();
            mssql_kennwort.GetBindingExpression(VisibilityProperty).UpdateTarget();
        }

        private void button_Select_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Opens modally, like the script editor, and blocks this dialog until it is closed.
            var f = new SelectlineSql();
            f.ShowDialog();
        }
    }
}
