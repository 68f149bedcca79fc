/*
 * Shows a settings and status window for the shop connector and acts on its buttons. The
 * constructor hides tabs by admin rights and initialisation state, fills the warehouse and
 * recipient lists from PostgreSQL, and then loads the stored settings into the controls. A
 * one-second DispatcherTimer calls UpdateStatistik. That method always refreshes the uptime, and
 * twice a minute it also refreshes the queue count and restarts the BackgroundWorker. The admin
 * buttons write settings back, clear the category and unit cache stamps, or reset rows in the
 * marketplace matching table. Each admin action checks AktBenutzer.IstAdmin again before doing
 * anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dapper;
using Npgsql;
using ShopwareConnector.MsgDialoge;
using ShopwareConnector.SCSettings;
using ShopwareConnector.SCTools;
using brideTor;
using brideTor.Models.Std;

namespace ShopwareConnector.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für Dialog.xaml
    /// </summary>
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// One worker is reused for every run, so it may only be restarted once IsBusy is false.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Start is subtracted from DateTime.UtcNow, so it must be a UTC time no later than now.
        /// </summary>
        private DateTime Start { get; set; }

        /// <summary>
        /// Start is the moment from which the uptime shown in aktiv_seit is counted.
        /// </summary>
        public Dialog(DateTime start)
        {
            Start = start;
            Handbuch = "admin";
            HilfeDatei = "informationen";
            InitializeComponent();

            #region Berechtigungen lesen

            // Non-admins lose the settings and admin tabs; the check below can only hide the admin
            // tab further.
            if (!AktBenutzer.IstAdmin)
            {
                tab_Einstellungen.Visibility = Visibility.Collapsed;
                tab_Admin.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Einstellungen.Visibility = Visibility.Visible;
                tab_Admin.Visibility = Visibility.Visible;
            }

            // This runs after the admin check and can only hide the admin tab: before
            // initialisation only the settings tab can remain visible, even for administrators.
            if (SCSettings.Settings.IstInitialisiert)
            {
                tab_Admin.Visibility = AktBenutzer.IstAdmin ? Visibility.Visible : Visibility.Collapsed;
                tab_Info.Visibility = Visibility.Visible;
            }
            else
            {
                tab_Admin.Visibility = Visibility.Collapsed;
                tab_Info.Visibility = Visibility.Collapsed;
            }
            #endregion

            // These paths are set before the items are added, so the list shows each Lager's Name
            // and SelectedValue maps to its Id.
            lager.DisplayMemberPath = "Name";
            lager.SelectedValuePath = "Id";
            FuelleLager();
            // This must follow FuelleLager, because SelectedValue can only find an item that is
            // already in the list.
            lager.SelectedValue = SCSettings.Settings.LagerHaendler;
            GUI.MakeComboBoxSearchable(lager);
            
            // HoleEmpfaenger must run before InitEinstellungen, which searches the recipient items
            // it adds.
            HoleEmpfaenger();
            InitEinstellungen();
            shopurl.Content = SCSettings.Settings.ShopURL;

            // The timer runs on the UI thread, so UpdateStatistik can touch controls directly.
            var timer = new DispatcherTimer();
            timer.Tick += DispatcherUpdateInfo_Tick;
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();
            // The worker is started once right away, so the first refresh does not wait for the
            // next :00 or :30 second.
            Worker.DoWork += Worker_DoWork;
            Worker.RunWorkerAsync();
        }

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateStatistik();
        }
        #region Serien Update

        /// <summary>
        /// Runs on a thread-pool thread, so nothing called from here may touch WPF controls.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            ZeigeDatenstand();
        }

        /// <summary>
        /// Called every second by the timer; forceUpdate skips the 30-second gate.
        /// </summary>
        public void UpdateStatistik(bool forceUpdate = false)
        {
            ZeigeLaufzeit();
            // The uptime above is refreshed even while the window is hidden; the queue count and
            // worker below are not.
            if (!IsVisible) return;
            // nur alle 30 Sekunden ausführen
            if ((DateTime.UtcNow.Second % 30 == 0) | forceUpdate)
            {
                // The gate above passes only when the current UTC second is 0 or 30, so with
                // one-second ticks this runs about twice a minute.
                queue_anz.Content = Option.LeseOption(SCSettings.Settings.ModulKennungOptionen +".ArtikelSync.Queue.Anz", "0");
                
                // RunWorkerAsync throws InvalidOperationException while a run is still going, so a
                // busy worker is simply skipped until the next gate.
                if (Worker.IsBusy == false)
                {
                    Worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Builds an uptime text that starts at the largest non-zero unit and then lists every
        /// smaller unit, including zeros.
        /// </summary>
        private void ZeigeLaufzeit()
        {
            // Adding the span to 0001-01-01 turns it into calendar parts. That is why year, month
            // and day are reduced by one below, while hours, minutes and seconds are used as they
            // are.
            var diff = DateTime.MinValue.Add(DateTime.UtcNow - Start);
            // Months are calendar months counted from January, so a span of 40 days becomes
            // 0001-02-10 and is shown as 1 Monat 9 Tage.
            var jahre = diff.Year - 1;
            var monate = diff.Month - 1;
            var tage = diff.Day - 1;
            var stunden = diff.Hour;
            var minuten = diff.Minute;
            var sekunden = diff.Second;

            // Once a unit has been written, gestartet forces every smaller unit out as well. For 1
            // day 2 h 3 min 0 s the text is "1 Tag 2 Stunden 3 Minuten 0 Sekunden ". At zero
            // elapsed seconds the text stays empty.
            var ausgabe = "";
            var gestartet = false;
            if ((jahre > 0) | gestartet)
            {
                ausgabe += jahre + " Jahr" + ((jahre != 1) ? "e " : " ");
                gestartet = true;
            }
            if ((monate > 0) | gestartet)
            {
                ausgabe += monate + " Monat" + ((monate != 1) ? "e " : " ");
                gestartet = true;
            }
            if ((tage > 0) | gestartet)
            {
                ausgabe += tage + " Tag" + ((tage != 1) ? "e " : " ");
                gestartet = true;
            }
            if ((stunden > 0) | gestartet)
            {
                ausgabe += stunden + " Stunde" + ((stunden != 1) ? "n " : " ");
                gestartet = true;
            }
            if ((minuten > 0) | gestartet)
            {
                ausgabe += minuten + " Minute" + ((minuten != 1) ? "n " : " ");
                gestartet = true;
            }
            if ((sekunden > 0) | gestartet)
            {
                ausgabe += sekunden + " Sekunde" + ((sekunden != 1) ? "n " : " ");
            }

            aktiv_seit.Content = ausgabe;
        }

        private void ZeigeDatenstand()
        {
        }
        #endregion

        #region Einstellungen

        /// <summary>
        /// Loads every Lager row through Dapper's GetList and adds the objects themselves, so the
        /// display and value paths set in the constructor apply to them.
        /// </summary>
        private void FuelleLager()
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                var l = conn.GetList<Lager>();
                
                // The list is cleared first, so calling this again does not add duplicates.
                lager.Items.Clear();

                foreach (Lager row in l)
                {
                    lager.Items.Add(row);
                }
            }
        }

        /// <summary>
        /// Adds one ComboBoxItem per row of y42.gruppen, with the name as Content and the id as an
        /// int in Tag.
        /// </summary>
        private void HoleEmpfaenger()
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                using (var cmd = new NpgsqlCommand("select id, name from y42.gruppen", conn))
                {
                    using (var reader = cmd.ExecuteReader())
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
                // The first group is the default; InitEinstellungen replaces it if a stored group
                // id matches.
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }
        #endregion

        #region Initialisierung

        /// <summary>
        /// Copies the stored settings into the controls and must run after the recipient list has
        /// been filled.
        /// </summary>
        private void InitEinstellungen()
        {
            var vgruppeId = SCSettings.Settings.EmpfaengerBenachrichtigungen;

            foreach (ComboBoxItem item in empfaenger_benachrichtigungen.Items)
            {
                // The Tag and the stored id are compared as strings. If no item matches, the
                // default from HoleEmpfaenger stays selected.
                if (item.Tag.ToString() == vgruppeId.ToString())
                {
                    empfaenger_benachrichtigungen.SelectedItem = item;
                }
            }
            // The numeric controls get the stored values as they are; Button_Click converts them
            // back with Convert.ToInt32.
            anzahl_tasks.Value = SCSettings.Settings.AnzTasks;
            timer_artikeldaten.Value = SCSettings.Settings.TimerExportArtikel;
            timer_bestellimport.Value = SCSettings.Settings.TimerImportBestellungen;
        }
        #endregion
        #region Buttons

        /// <summary>
        /// Saves all settings, closes the window, and on the first save marks the connector as
        /// initialised and shows FertigEingerichtet.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            #region Rechte erneut prüfen

            // Admin rights are checked again here, so the action stays blocked even if the button
            // can be reached.
            if (!AktBenutzer.IstAdmin) return;

            #endregion
            #region Lager

            if (lager.SelectedValue != null)
            {
                // The unboxing cast works only if the Lager Id values are boxed longs.
                SCSettings.Settings.LagerHaendler = (long)lager.SelectedValue;
            }
            else
            {
                SCSettings.Settings.LagerHaendler = 0;
            }
            #endregion
            #region Empfänger

            // The cast to int matches Convert.ToInt32 in HoleEmpfaenger, and it needs a selected
            // item.
            SCSettings.Settings.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
            #endregion

            SCSettings.Settings.AnzTasks = Convert.ToInt32(anzahl_tasks.Value);

            SCSettings.Settings.TimerExportArtikel = Convert.ToInt32(timer_artikeldaten.Value);
            SCSettings.Settings.TimerImportBestellungen = Convert.ToInt32(timer_bestellimport.Value);
            // The settings are already written by this point. IstInitialisiert is read after
            // Close, so the completion dialog appears only on the very first save.
            Close();

            if (!SCSettings.Settings.IstInitialisiert)
            {
                SCSettings.Settings.IstInitialisiert = true;
                var window = new FertigEingerichtet();
                window.ShowDialog();
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// After a confirmation, clears the caches and resets every article row of the connector's
        /// marketplace in its matching table.
        /// </summary>
        private void Button_AllesNeuUebertragen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;
            var result = MessageBox.Show("Sollen wirklich SÄMTLICHE Artikel inkl. derer Daten erneut zum Shop übertragen werden?\n\nDIESE AKTION KANN LANGE ZEIT IN ANSPRUCH NEHMEN!", "Artikel neu übertragen", MessageBoxButton.YesNo, MessageBoxImage.Hand);
            if (result == MessageBoxResult.No) return;
            
            // The cache stamps are cleared before the database update.
            CacheLoeschen();

            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                // If no marketplace is found, nothing is changed and only the error message is
                // shown.
                var mp = Tools.ShopConnectorMarktplatz();
                if (mp != null)
                {
                    // A table name cannot be a SQL parameter, so it is built from the id padded to
                    // five digits; id 7 gives mpm.marktplaetze_matching_00007.
                    var tbl = "mpm.marktplaetze_matching_" + mp.Id.ToString("00000");

                    // Sets zaltetix_stand to a date far in the past and all five zusatzinfo
                    // columns to '?' on every article row of this marketplace.
                    using (var update = new NpgsqlCommand("update " + tbl + " set zaltetix_stand = '1990-01-01', zusatzinfo_1 = '?', zusatzinfo_2 = '?' , zusatzinfo_3 = '?', zusatzinfo_4 = '?', zusatzinfo_5 = '?' where id_marktplatz = @idm and zaltetix_typ = 'artikel'", conn))
                    {
                        update.Parameters.AddWithValue("@idm", mp.Id);
                        update.ExecuteNonQuery();
                    }

                    MessageBox.Show("Sämtliche Artikeldaten werden erneut in den Shop übertragen.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Beim Versuch, das Übertragen der Artikel erneut zu veranlassen, ist leider ein Fehler aufgetreten.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Like the full re-transfer, but it clears only the error count and error date of the
        /// article rows.
        /// </summary>
        private void Button_FehlerNeuUebertragen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;
            var result = MessageBox.Show("Sollen wirklich SÄMTLICHE Artikel (und Bilder) bei denen bei der Übertragung ein Fehler aufgetreten ist sofort (inkl. derer Daten erneut zum Shop übertragen werden?", "Artikel sofort übertragen", MessageBoxButton.YesNo, MessageBoxImage.Hand);
            if (result == MessageBoxResult.No) return;

            CacheLoeschen();

            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                // The marketplace is found here as the first Marktplatz whose option_name is the
                // module key and whose option_wert is "master", not through
                // Tools.ShopConnectorMarktplatz.
                var where_mp = new
                {
                    option_name = SCSettings.Settings.ModulKennungOptionen,
                    option_wert = "master"
                };
                var mp = conn.GetList<Marktplatz>(where_mp).FirstOrDefault();
                if (mp != null)
                {
                    var tbl = "mpm.marktplaetze_matching_" + mp.Id.ToString("00000");

                    // Clears fehler_anz and fehler_am on every article row of this marketplace.
                    using (var update = new NpgsqlCommand("update " + tbl + " set fehler_anz = 0, fehler_am = NULL where id_marktplatz = @idm and zaltetix_typ = 'artikel'", conn))
                    {
                        update.Parameters.AddWithValue("@idm", mp.Id);
                        update.ExecuteNonQuery();
                    }

                    MessageBox.Show("Sämtliche fehlerhaften Artikel (und Bilder) wurden erneut in die Übertragung aufgenommen.", "Artikel sofort übertragen", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Beim Versuch, das Übertragen der fehlerhaften Artikel erneut zu veranlassen, ist leider ein Fehler aufgetreten.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Artikel sofort übertragen", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Has the next order import start from the beginning by storing the earliest possible date
        /// as the last import time.
        /// </summary>
        private void Button_BestellungenEinlesen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;

            var option_name = SCSettings.Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport";
            var option_wert = DateTime.MinValue;
            
            // DateTime.MinValue is stored as text in the current culture's format, so whatever
            // reads this option must parse that same format.
            Option.SchreibeOption(option_name, option_wert.ToString());

            MessageBox.Show("Die Bestellungen werden in wenigen Sekunden eingelesen.", "Bestellungen sofort einlesen", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            var window = new Script();
            window.ShowDialog();
        }

        /// <summary>
        /// SelectionChanged also bubbles up from combo boxes inside the tabs, but the handler reads
        /// tabControl.SelectedIndex, so those events just set the same help file again.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // The indexes follow the tab order: 1 is settings, 2 is administration, and anything
            // else falls back to information.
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

        /// <summary>
        /// After a confirmation, clears the cache stamps without touching any transfer data.
        /// </summary>
        private void Button_CacheLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;
            var result = MessageBox.Show("Sollen wirklich SÄMTLICHE Caches gelöscht werden?", "Cache löschen", MessageBoxButton.YesNo, MessageBoxImage.Hand);
            if (result == MessageBoxResult.No) return;

            CacheLoeschen();

        }

        /// <summary>
        /// Clears the stamps of the category and unit caches by writing an empty string under the
        /// module's option key. Both transfer buttons call this as well.
        /// </summary>
        private void CacheLoeschen()
        {
            //Cache löschen
            Option.SchreibeOption(SCSettings.Settings.ModulKennungOptionen + ".Cache.Kategorien.Stand", "");
            Option.SchreibeOption(SCSettings.Settings.ModulKennungOptionen + ".Cache.Einheiten.Stand", "");
        }
        #endregion


    }
}
