/*
 * Shows the module's main dialog: a running-time counter, the latest import time and a
 * changed-article count, plus admin settings loaded from and saved back to Settings. The
 * constructor hides the settings tab for non-admins and the info tab until the module is set up.
 * It fills the recipient combo box before InitEinstellungen selects the stored group in it, then
 * starts a one-second DispatcherTimer and a first BackgroundWorker run. Each tick refreshes the
 * running time and, every 30 seconds while the dialog is visible, reruns the worker, which queries
 * the database off the UI thread and hands results back through Dispatcher.Invoke.
 */
using RalvaVik.WELRAVIOSettings;
using brideTor;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalvaVik.WELRAVIOTools;
using Npgsql;
using RalvaVik.MsgDialoge;

namespace RalvaVik.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für Dialog.xaml
    /// </summary>
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// ZeigeLaufzeit subtracts this from DateTime.UtcNow, so callers must pass a UTC time that
        /// is not after now; a local time shifts the shown running time by the UTC offset, and a
        /// future time makes MinValue plus a negative span throw.
        /// </summary>
        private DateTime Start { get; set; }
        /// <summary>
        /// One worker is reused for every refresh; UpdateStatistik checks IsBusy because
        /// RunWorkerAsync throws InvalidOperationException while a run is still going.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        public Dialog(DateTime start)
        {
            Start = start;
            Handbuch = "admin";
            HilfeDatei = "informationen";

            InitializeComponent();

            if (!AktBenutzer.IstAdmin)
            {
                tab_Einstellungen.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Einstellungen.Visibility = Visibility.Visible;
            }

            if (!Settings.IstInitialisiert)
            {
                // Der Benutzer sieht erst den Einrichten-Tab!
                tab_Info.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Info.Visibility = Visibility.Visible;
            }

            // Order matters: InitEinstellungen picks the stored recipient from the items
            // HoleEmpfaenger adds here, so swapping the two calls leaves nothing to select.
            HoleEmpfaenger();
            InitEinstellungen();

            var timer = new DispatcherTimer();
            timer.Tick += new EventHandler(DispatcherUpdateInfo_Tick);
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();

            Worker.DoWork += Worker_DoWork;
            Worker.RunWorkerAsync();
        }

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateStatistik();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            ZeigeStatistik();
        }

        public void UpdateStatistik(bool forceUpdate = false)
        {
            ZeigeLaufzeit();

            // The running time is updated on every tick, but the database query is skipped while
            // the dialog is hidden.
            if (!IsVisible)
            {
                return;
            }

            // Starts at UTC seconds 0 and 30, e.g. 12:00:30, or at once when forceUpdate is true,
            // but never while a run is in progress.
            if ((DateTime.UtcNow.Second % 30 == 0 || forceUpdate) && !Worker.IsBusy)
            {
                Worker.RunWorkerAsync();
            }
        }

        private void ZeigeLaufzeit()
        {
            // Worked example: a span of 1 day 2 h 3 min 4 s gives day 2 of month 1 of year 1 at
            // 02:03:04, hence days 1 and "1 Tag 2 Stunden 3 Minuten 4 Sekunden ". Months are
            // calendar months counted from January, so 31 days give "1 Monat 0 Tage ...".
            TimeSpan timeDiff = DateTime.UtcNow - Start;

            // Minimum-DateTime dazurechnen
            DateTime date = DateTime.MinValue + timeDiff;
            // Abzählung beginnt Jahr mit 1 anstatt 0. Deshalb von allem immer 1 abziehen.
            int years = date.Year - 1;
            int months = date.Month - 1;
            int days = date.Day - 1;
            int hours = date.Hour;
            int minutes = date.Minute;
            int seconds = date.Second;

            string anzeigeText = "";
            // dazu makes every smaller unit appear once a larger one has, even when zero: exactly
            // one hour gives "1 Stunde 0 Minuten 0 Sekunden ", and a zero span leaves the text
            // empty.
            bool dazu = false;
            if (years > 0 || dazu)
            {
                anzeigeText += years.ToString()
                    + (" Jahr" + (years != 1 ? "e " : " "));
                dazu = true;
            }

            if (months > 0 || dazu)
            {
                anzeigeText += months.ToString()
                            + (" Monat" + (months != 1 ? "e " : " "));
                dazu = true;
            }

            if (days > 0 || dazu)
            {
                anzeigeText += days.ToString()
                            + (" Tag" + (days != 1 ? "e " : " "));
                dazu = true;
            }

            if (hours > 0 || dazu)
            {
                anzeigeText += hours.ToString()
                            + (" Stunde" + (hours != 1 ? "n " : " "));
                dazu = true;
            }

            if (minutes > 0 || dazu)
            {
                anzeigeText += minutes.ToString()
                            + (" Minute" + (minutes != 1 ? "n " : " "));
                dazu = true;
            }

            if (seconds > 0 || dazu)
            {
                anzeigeText += seconds.ToString()
                            + (" Sekunde" + (seconds != 1 ? "n " : " "));
            }

            aktiv_seit.Content = anzeigeText;
        }

        /// <summary>
        /// Runs on the worker thread: it opens its own connection and touches the labels only
        /// through Dispatcher.Invoke, since WPF controls may only be changed on the thread that
        /// owns them.
        /// </summary>
        private void ZeigeStatistik()
        {
            using (var nc = new NpgsqlConnection(DB.ConnectionString))
            {
                nc.Open();

                // Datum des letzten Imports
                using (var nCMD = new NpgsqlCommand("select max(import_stand) from std.artikel_lager_r where import_kennung = @k", nc))
                {
                    nCMD.Parameters.AddWithValue("@k", Settings.ModulKennungOptionen);
                    object datum = nCMD.ExecuteScalar();
                    // max() yields NULL, read back as DBNull.Value, when no row carries this
                    // module's import_kennung; that case shows "---".
                    if (datum == DBNull.Value)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            datenstand.Content = "---";
                        }));
                    }
                    else
                    {
                        // Dispatcher.Invoke passes exceptions from the delegate back to the
                        // caller, so a value DateTime.Parse can't read lands in the catch and also
                        // shows "---". A parsed value without zone information is treated as UTC
                        // by ToLocalTime.
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                var ds = DateTime.Parse(datum.ToString());
                                ds = ds.ToLocalTime();
                                datenstand.Content = ds.ToString("dd.MM.yyyy HH:mm:ss");
                            }));
                        }
                        catch
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                datenstand.Content = "---";
                            }));
                        }
                    }
                }
            }
            // The change counter comes from the module's options, not the database; "N0" adds
            // group separators, so 12345 shows as 12,345 or 12.345 depending on the current
            // culture.
            Dispatcher.Invoke(new Action(() =>
            {
                string zaehler = Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "geaendert", "0");
                artikel_geaendert.Content = Convert.ToInt64(zaehler).ToString("N0");
            }));
        }

        /// <summary>
        /// Adds every row of y42.gruppen, keeping each id as a boxed int in Tag, which
        /// InitEinstellungen and Button_Click cast back with (int). The first group is preselected
        /// so a choice exists even if the stored recipient matches none.
        /// </summary>
        private void HoleEmpfaenger()
        {
            using (var c = new NpgsqlConnection(DB.ConnectionString))
            {
                c.Open();
                using (var cmd = new NpgsqlCommand("select id, name from y42.gruppen", c))
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem
                            {
                                Content = r["name"],
                                // Wir speicheren uns die GruppenNR, damit wir nicht mehr nachschlagen müssen.
                                Tag = Convert.ToInt32(r["id"].ToString()),
                            });
                        }
                    }
                }

                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The loop doesn't stop at a match, so with duplicate ids the last one wins; with no match
        /// the item preselected by HoleEmpfaenger stays.
        /// </summary>
        private void InitEinstellungen()
        {
            var empfg = Settings.EmpfaengerBenachrichtigungen;
            foreach (ComboBoxItem i in empfaenger_benachrichtigungen.Items)
            {
                if ((int)i.Tag == empfg)
                {
                    empfaenger_benachrichtigungen.SelectedItem = i;
                }
            }

            // Alle Dialogeinstellungen laden
            welravio_id.Text = Settings.WELRAVIOId;
            welravio_pwd.Text = Settings.WELRAVIOPwd;
            welravio_token.Text = Settings.WELRAVIOToken;
            timer_artikeldaten.Value = Settings.TimerImportArtikel;
        }

        /// <summary>
        /// Saves only for admins; a fractional Value is rounded by Convert.ToInt32 to the nearest
        /// integer, halves to even, and the Settings setter lifts anything below 1 to 1.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            // Alle Dialogeinstellungen speichern
            Settings.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag; ;
            Settings.WELRAVIOId = welravio_id.Text;
            Settings.WELRAVIOPwd = welravio_pwd.Text;
            Settings.WELRAVIOToken = welravio_token.Text;
            Settings.TimerImportArtikel = Convert.ToInt32(timer_artikeldaten.Value);

            // Setting IstInitialisiert before showing FertigEingerichtet means that message
            // appears only once, and the info tab is visible the next time Dialog is built.
            Close();

            if (Settings.IstInitialisiert == false)
            {
                Settings.IstInitialisiert = true;
                var dlg = new FertigEingerichtet();
                dlg.ShowDialog();
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Admin-only and confirmed first; one command runs both deletes, removing only rows tagged
        /// with this module's import_kennung from std.artikel_lager_r and then std.lager.
        /// </summary>
        private void Button_AllesLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            if (MessageBox.Show("Sollen wirklich SÄMTLICHE vom RalvaVik verwaltete Daten gelöscht werden?" +
                                "\n\nDIESE AKTION KANN NICHT RÜCKGÄNGIG GEMACHT WERDEN!",
                                "Verwaltete Daten löschen", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
            {
                return;
            }

            using (var nc = new NpgsqlConnection(DB.ConnectionString))
            {
                nc.Open();
                using (var cmd = new NpgsqlCommand("delete from std.artikel_lager_r where import_kennung = @k; delete from std.lager where import_kennung = @k", nc))
                {
                    cmd.Parameters.AddWithValue("@k", Settings.ModulKennungOptionen);
                    cmd.ExecuteNonQuery();
                }
                MessageBox.Show("Sämtliche vom RalvaVik verwaltete Daten wurde erfolgreich aus dem System gelöscht.", "Verwaltete Daten löschen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            Script dlg = new Script();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Index 1 gives einstellungen, 2 administration, and any other index, including 0,
        /// informationen.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (tabControl.SelectedIndex)
            {
                case 1:
                    HilfeDatei = "einstellungen";
                    break;

                case 2:
                    HilfeDatei = "administration";
                    break;

                default:
                    HilfeDatei = "informationen";
                    break;
            }
        }
    }
}
