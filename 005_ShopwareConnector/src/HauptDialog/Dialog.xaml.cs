/*
 * Runs the connector's main window, which shows runtime and error status, edits the stored
 * settings and offers administration actions. The constructor shows or hides tabs by admin flag
 * and setup state, loads the warehouse and recipient lists from the database, and copies the
 * settings into the controls. It then starts a one-second DispatcherTimer and a BackgroundWorker.
 * Each tick refreshes the runtime label and, while the window is visible, the queue count every
 * fifth second and the last error every tenth second. The save button writes the control values
 * back into the settings, and on the first save it marks setup as finished.
 */
using Dapper;
using ShopwareConnector.MsgDialoge;
using ShopwareConnector.SCSettings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using brideTor;

namespace ShopwareConnector.HauptDialog
{
    /// <summary>
    /// Interaction logic for Dialog.xaml
    /// </summary>
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// Reference point for the runtime display; it is subtracted from DateTime.UtcNow, so a
        /// local-time value would shift the shown runtime by the UTC offset.
        /// </summary>
        private DateTime Start { get; set; }
        /// <summary>
        /// One instance is reused for every refresh; calling RunWorkerAsync while it is still
        /// running throws InvalidOperationException, which is why UpdateStatistik checks IsBusy
        /// first.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        public Dialog(DateTime start)
        {
            Start = start;

            this.Handbuch = "admin";
            // Starting help page; TabControl_SelectionChanged replaces it whenever the user
            // switches tabs.
            this.HilfeDatei = "informationen";

            InitializeComponent();

            if (!AktBenutzer.IstAdmin)
            {
                tab_Einstellungen.Visibility = System.Windows.Visibility.Collapsed;
                tab_Admin.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                tab_Einstellungen.Visibility = System.Windows.Visibility.Visible;
                tab_Admin.Visibility = System.Windows.Visibility.Visible;
            }

            // This block runs after the admin check and can only hide tab_Admin, never show it to
            // a non-admin. Until setup is finished, only the settings tab can be visible.
            if (!SCSettings.Settings.IstInitialisiert)
            {
                tab_Admin.Visibility = System.Windows.Visibility.Collapsed;
                tab_Info.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                tab_Admin.Visibility = AktBenutzer.IstAdmin ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                tab_Info.Visibility = System.Windows.Visibility.Visible;
            }

            // The combo box shows each warehouse's Name, and its SelectedValue is the Id that
            // Button_Click stores as LagerHaendler.
            lager.DisplayMemberPath = "Name";
            lager.SelectedValuePath = "Id";
            FuelleLager();

            // Must follow FuelleLager, because the stored Id can only select an item that is
            // already in the list.
            lager.SelectedValue = SCSettings.Settings.LagerHaendler;
            GUI.MakeComboBoxSearchable(lager);

            // Must run before InitEinstellungen, which looks for the stored recipient among the
            // items added here.
            HoleEmpfaenger();

            InitEinstellungen();

            shopurl.Content = SCSettings.Settings.ShopURL;

            // Update im Dispatcher-Timer
            DispatcherTimer dt = new DispatcherTimer();
            dt.Tick += DispatcherUpdateInfo_Tick;
            // UpdateStatistik relies on roughly one tick per second to land on seconds divisible
            // by 5 and 10; if a tick slips past such a second, that refresh waits for the next
            // one.
            dt.Interval = new TimeSpan(0, 0, 1);
            dt.Start();

            // BackgroundWorker um Daten zu ermitteln, die Rechenzeit benötigen
            Worker.DoWork += Worker_DoWork;
            // First run, so the last error appears at once instead of after the first ten-second
            // mark.
            Worker.RunWorkerAsync();
        }

        #region Timer

        /// <summary>
        /// DispatcherTimer
        /// </summary>
        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateStatistik();
        }

        #endregion

        #region Worker

        /// <summary>
        /// BackgroundWorker
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker thread only hands off to the UI thread; ZeigeDatenstand does all its work
            // inside Dispatcher.Invoke.
            ZeigeDatenstand();
        }

        #endregion

        #region Statistik

        /// <summary>
        /// The runtime label is refreshed even while hidden; the other reads are skipped then.
        /// forceUpdate bypasses the second checks. Example: at second 20 both refreshes run, at 15
        /// only the queue count, at 7 neither.
        /// </summary>
        public void UpdateStatistik(bool forceUpdate = false)
        {
            ZeigeLaufzeit();
            if (!IsVisible)
            {
                return;
            }

            int sekunden = DateTime.UtcNow.Second;

            if ((sekunden % 5 == 0) | forceUpdate)
            {
                // Queue length is read as text from the options store, defaulting to "0" when the
                // option is not set.
                queue_anz.Content = Option.LeseOption(SCSettings.Settings.ModulKennungOptionen + ".ArtikelSync.Queue.Anz", "0");
            }


            if ((sekunden % 10 == 0) | forceUpdate)
            {
                if (!Worker.IsBusy)
                {
                    Worker.RunWorkerAsync();
                }
            }
        }

        private void ZeigeLaufzeit()
        {
            // Adding the elapsed span to DateTime.MinValue (1 January of year 1) turns it into
            // calendar fields; year, month and day start at 1, hence the minus 1. Example: 40 days
            // elapsed gives 10 February, so months = 1 and days = 9, with month lengths taken from
            // that calendar.
            DateTime zeit = DateTime.MinValue + (DateTime.UtcNow - Start);
            int years = zeit.Year - 1;
            int months = zeit.Month - 1;
            int days = zeit.Day - 1;
            int hours = zeit.Hour;
            int minutes = zeit.Minute;
            int seconds = zeit.Second;

            string laufzeit = "";
            // Once a larger unit has been written, every smaller unit follows even when zero.
            // Example: 1 h 0 min 5 s gives "1 Stunde 0 Minuten 5 Sekunden ". Leading zero units
            // are left out, and zero elapsed time gives an empty label.
            bool add = false;
            if (years > 0 | add)
            {
                // Only a count of exactly 1 takes the singular; 0 and larger counts get the plural
                // ending.
                laufzeit += years.ToString() + " Jahr" + (years != 1 ? "e " : " ");
                add = true;
            }
            if (months > 0 | add)
            {
                laufzeit += months.ToString() + " Monat" + (months != 1 ? "e " : " ");
                add = true;
            }
            if (days > 0 | add)
            {
                laufzeit += days.ToString() + " Tag" + (days != 1 ? "e " : " ");
                add = true;
            }
            if (hours > 0 | add)
            {
                laufzeit += hours.ToString() + " Stunde" + (hours != 1 ? "n " : " ");
                add = true;
            }
            if (minutes > 0 | add)
            {
                laufzeit += minutes.ToString() + " Minute" + (minutes != 1 ? "n " : " ");
                add = true;
            }
            if (seconds > 0 | add)
            {
                // Last unit, so the flag no longer needs to be set.
                laufzeit += seconds.ToString() + " Sekunde" + (seconds != 1 ? "n " : " ");
            }
            aktiv_seit.Content = laufzeit;
        }

        private void ZeigeDatenstand()
        {
            Dispatcher.Invoke(() =>
            {
                // Error text and error time are two fields of the same LetzterLog option;
                // Button_Click_2 resets both.
                letzter_fehler_fehler.Text = Option.LeseOption(SCSettings.Settings.ModulKennungOptionen + ".LetzterLog", "eintrag", "");
                string zeit = "kein Fehler bekannt";
                try
                {
                    // The default text cannot be parsed, so when no error is stored, or the stored
                    // time is malformed, Parse throws and the catch keeps the fallback text.
                    // ToLocalTime treats an unspecified kind as UTC.
                    DateTime z = DateTime.Parse(Option.LeseOption(SCSettings.Settings.ModulKennungOptionen + ".LetzterLog", "zeit", "kein Fehler bekannt"));
                    z = z.ToLocalTime();
                    zeit = z.ToString("dd.MM.yyyy HH:mm:ss");
                }
                catch
                {
                    // Nix
                }
                group_letzer_fehler.Header = "Letzter Fehler ( " + zeit + " )";
            });
        }

        #endregion

        #region Einstellungen

        private void FuelleLager()
        {
            using (Npgsql.NpgsqlConnection conn = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                IEnumerable<brideTor.Models.Std.Lager> liste = conn.GetList<brideTor.Models.Std.Lager>();

                // Clearing first prevents duplicate entries if the list is filled again.
                lager.Items.Clear();
                foreach (var z in liste)
                {
                    lager.Items.Add(z);
                }
            }
        }

        private void HoleEmpfaenger()
        {
            using (Npgsql.NpgsqlConnection conn = new Npgsql.NpgsqlConnection(brideTor.DB.ConnectionString))
            {
                // Datenquelle öffnen
                conn.Open();

                // Each group becomes a ComboBoxItem showing its name, with its id stored as an int
                // in Tag; Button_Click casts that Tag back to int.
                using (Npgsql.NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("select id, name from y42.gruppen", conn))
                using (Npgsql.NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem() { Content = reader["name"], Tag = Convert.ToInt32(reader["id"].ToString()) });
                    }
                }
                // Default selection; InitEinstellungen replaces it when the stored recipient id is
                // found.
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }

        private void InitEinstellungen()
        {
            int empf = SCSettings.Settings.EmpfaengerBenachrichtigungen;
            foreach (ComboBoxItem item in empfaenger_benachrichtigungen.Items)
            {
                // Compares as strings; when nothing matches, the first group stays selected, and
                // when several match, the last one wins.
                if (item.Tag.ToString() == empf.ToString())
                {
                    empfaenger_benachrichtigungen.SelectedItem = item;
                }
            }

            anzahl_tasks.Value = SCSettings.Settings.AnzTasks;
            timer_artikeldaten.Value = SCSettings.Settings.TimerExportArtikel;
            timer_bestellimport.Value = SCSettings.Settings.TimerImportBestellungen;
        }

        #endregion

        #region Dialog

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A non-admin leaves without saving anything, and the window stays open.
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            if (lager.SelectedValue != null)
            {
                SCSettings.Settings.LagerHaendler = (long)lager.SelectedValue;
            }
            else
            {
                // Without a selected warehouse, 0 is stored.
                SCSettings.Settings.LagerHaendler = 0;
            }

            // Requires a selected recipient, since the as-cast yields null for no selection and
            // the following Tag access would then throw.
            SCSettings.Settings.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
            SCSettings.Settings.AnzTasks = Convert.ToInt32(anzahl_tasks.Value);

            SCSettings.Settings.TimerExportArtikel = Convert.ToInt32(timer_artikeldaten.Value);
            SCSettings.Settings.TimerImportBestellungen = Convert.ToInt32(timer_bestellimport.Value);

            // The window closes before the setup check, so on the first save the completion dialog
            // appears alone. IstInitialisiert is set before the dialog opens.
            Close();

            if (!SCSettings.Settings.IstInitialisiert)
            {
                SCSettings.Settings.IstInitialisiert = true;
                FertigEingerichtet dlg = new FertigEingerichtet();
                dlg.ShowDialog();
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Administration

        private void Button_AllesNeuUebertragen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            if (MessageBox.Show("Sollen wirklich SÄMTLICHE Artikel inkl. derer Daten erneut zum Shop übertragen werden?\n\nDIESE AKTION KANN LANGE ZEIT IN ANSPRUCH NEHMEN!", "Artikel neu übertragen", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No)
            {
                return;
            }

            // Alle Daten neu übertragen lassen
            if (SCTools.Tools.AlleDatenNeuUebertragen())
            {
                MessageBox.Show("Sämtliche Artikeldaten werden erneut in den Shop übertragen.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                MessageBox.Show("Beim Versuch, das Übertragen der Artikel erneut zu veranlassen, ist leider ein Fehler aufgetreten.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Button_FehlerNeuUebertragen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            if (MessageBox.Show("Sollen wirklich SÄMTLICHE Artikel (und Bilder) bei denen bei der Übertragung ein Fehler aufgetreten ist sofort (inkl. derer Daten erneut zum Shop übertragen werden?", "Artikel sofort übertragen", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No)
            {
                return;
            }

            // The caches are cleared before the error counters of the matching table are reset.
            SCTools.Tools.CacheLoeschen();
            using (Npgsql.NpgsqlConnection conn = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                // Only the master marketplace entry whose ImportKennung equals the module key is used.
                brideTor.Models.Std.Marktplatz mp = conn.GetList<brideTor.Models.Std.Marktplatz>(new
                {
                    ImportKennung = SCSettings.Settings.ModulKennungOptionen,
                    ImportId = "master"
                }).FirstOrDefault();

                if (mp != null)
                {
                    // Each marketplace has its own matching table, named after its id padded to
                    // five digits, so Id 7 gives "mpm.marktplaetze_matching_00007". A table name
                    // cannot be an SQL parameter, so it is inserted into the text, while the id
                    // itself goes in as @idm.
                    string tabelleMatching = @"mpm.marktplaetze_matching_" + mp.Id.ToString("00000");
                    // Clears the error count and error time of every article row belonging to this
                    // marketplace.
                    using (Npgsql.NpgsqlCommand cmd = new Npgsql.NpgsqlCommand($@"update {tabelleMatching} set fehler_anz = 0, fehler_am = NULL where id_marktplatz = @idm and zaltetix_typ = 'artikel'", conn))
                    {
                        cmd.Parameters.AddWithValue("@idm", mp.Id);
                        cmd.ExecuteNonQuery();
                    }

                    MessageBox.Show("Sämtliche fehlerhaften Artikel (und Bilder) wurden erneut in die Übertragung aufgenommen.", "Artikel sofort übertragen", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    // Without a master marketplace entry, no table is updated.
                    MessageBox.Show("Beim Versuch, das Übertragen der fehlerhaften Artikel erneut zu veranlassen, ist leider ein Fehler aufgetreten.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Artikel sofort übertragen", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        private void Button_BestellungenEinlesen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            // Import veranlassen
            string oName = SCSettings.Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport";
            // Resetting the last-import time to DateTime.MinValue, written as culture-formatted
            // text, is the only step taken here; no orders are imported by this method.
            DateTime importDateTime = DateTime.MinValue;
            Option.SchreibeOption(oName, importDateTime.ToString());

            MessageBox.Show("Die Bestellungen werden in wenigen Sekunden eingelesen.", "Bestellungen sofort einlesen", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        #endregion

        #region Script

        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            Script dlg = new Script();
            dlg.ShowDialog();
        }

        #endregion

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is information, 1 settings and 2 administration; collapsed tabs keep their
            // index. SelectionChanged is a routed event, so selections in the combo boxes also
            // reach this handler, which is harmless because it only reads
            // tabControl.SelectedIndex.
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

        private void Button_CacheLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin)
            {
                return;
            }

            if (MessageBox.Show("Sollen wirklich SÄMTLICHE Caches gelöscht werden?", "Cache löschen", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No)
            {
                return;
            }

            SCTools.Tools.CacheLoeschen();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Writes the same values ZeigeDatenstand falls back to when nothing is stored; the
            // display changes at the next worker run, up to ten seconds later.
            Option.SchreibeOption(SCSettings.Settings.ModulKennungOptionen + ".LetzterLog", "eintrag", "");

            Option.SchreibeOption(SCSettings.Settings.ModulKennungOptionen + ".LetzterLog", "zeit", "kein Fehler bekannt");
            MessageBox.Show("Der letzte Fehler wurde gelöscht. Er wird in wenigen Sekunden in der Anzeige verschwinden.", "Fehler löschen", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }
}
