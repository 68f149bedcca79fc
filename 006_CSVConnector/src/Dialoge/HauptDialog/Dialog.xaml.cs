/*
 * A WPF window that shows how long the program has been running and the time of the latest article
 * import, and lets an administrator edit the monitoring and CSV import settings. The constructor
 * sets which tabs are visible from the admin and initialization flags, fills the recipient combo
 * box from the database, and then copies the stored settings into the controls. After that, a
 * one-second DispatcherTimer refreshes the runtime label, and a shared BackgroundWorker queries
 * the import timestamp off the UI thread, passing its result back through Dispatcher.Invoke. The
 * OK button requires all three import files before it writes the settings back and closes.
 */
using CSVConnector.CCSettings;
using CSVConnector.Dialoge.MsgDialoge;
using Dapper;
using Npgsql;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using brideTor;
using brideTor.Models.Std;

namespace CSVConnector.Dialoge.HauptDialog
{
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// Reference point for the runtime display. It is subtracted from DateTime.UtcNow, so a
        /// local time here would shift the shown runtime by the UTC offset.
        /// </summary>
        private DateTime Start { get; set; }
        /// <summary>
        /// One worker is shared by the constructor and UpdateStatistik. The IsBusy check before
        /// each RunWorkerAsync matters because starting a worker that is still running throws
        /// InvalidOperationException.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        public Dialog(DateTime start)
        {
            Start = start;
            Handbuch = "admin";
            HilfeDatei = "informationen";
            InitializeComponent();

            // Non-admins lose the settings and admin tabs.
            if (!AktBenutzer.IstAdmin)
            {
                tab_Einstellungen.Visibility = Visibility.Hidden;
                tab_Admin.Visibility = Visibility.Hidden;
            }
            else
            {
                tab_Einstellungen.Visibility = Visibility.Visible;
                tab_Admin.Visibility = Visibility.Visible;
            }
            // The second check can hide the admin tab again. The admin tab is therefore visible
            // only for an admin once initialization is done, while an admin still sees the
            // settings tab before initialization.
            if (!Allgemein.IstInitialisiert)
            {
                tab_Admin.Visibility = Visibility.Hidden;
                tab_Info.Visibility = Visibility.Hidden;
            }
            else
            {
                if (AktBenutzer.IstAdmin) tab_Admin.Visibility = Visibility.Visible;
                tab_Info.Visibility = Visibility.Visible;
            }
            // Must run before InitEinstellungen, which selects among the combo box items added
            // here.
            HoleEmpfaenger();
            InitEinstellungen();

            DispatcherTimer Dispatcher_UpdateInfo = new DispatcherTimer();
            Dispatcher_UpdateInfo.Tick += DispatcherUpdateInfo_Tick;
            Dispatcher_UpdateInfo.Interval = new TimeSpan(0, 0, 1);
            Dispatcher_UpdateInfo.Start();

            Worker.DoWork += Worker_DoWork;
            // The first query starts at once, so the import date is filled in without waiting for
            // the 30-second rhythm.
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


        /// <summary>
        /// The runtime label is refreshed on every call, even while the window is hidden. The
        /// database query runs only while the window is visible and either the UTC second is 0 or
        /// 30, or forceUpdate is set. A tick at 12:00:30 starts the worker; a tick at 12:00:31 does
        /// not.
        /// </summary>
        public void UpdateStatistik(bool forceUpdate = false)
        {
            ZeigeLaufzeit();
            if (!IsVisible) return;
            if ((DateTime.UtcNow.Second % 30 == 0) | forceUpdate) if (!Worker.IsBusy) Worker.RunWorkerAsync();
        }

        private void ZeigeLaufzeit()
        {
            // Adds the elapsed span to DateTime.MinValue (0001-01-01 00:00:00) to split it into
            // calendar parts. Year, month and day start at 1, which is why 1 is subtracted below.
            // Months follow that calendar, so 31 days of runtime land on February 1st and show as
            // 1 month rather than 31 days.
            DateTime laufzeit = DateTime.MinValue + (DateTime.UtcNow - Start);

            int jahre = laufzeit.Year - 1;
            int monate = laufzeit.Month - 1;
            int tage = laufzeit.Day - 1;
            int stunden = laufzeit.Hour;
            int minuten = laufzeit.Minute;
            int sekunden = laufzeit.Second;

            string zeit = "";
            // Leading zero units are skipped. Once a unit has been printed, every smaller unit
            // follows even if it is zero. Example: 1 day and 5 seconds gives "1 Tag 0 Stunden 0
            // Minuten 5 Sekunden ". With zero elapsed time the label stays empty.
            bool dazu = false;
            if (jahre > 0 | dazu) { zeit += jahre.ToString() + " Jahr" + (jahre != 1 ? "e " : " "); dazu = true; }
            if (monate > 0 | dazu) { zeit += monate.ToString() + " Monat" + (monate != 1 ? "e " : " "); dazu = true; }
            if (tage > 0 | dazu) { zeit += tage.ToString() + " Tag" + (tage != 1 ? "e " : " "); dazu = true; }
            if (stunden > 0 | dazu) { zeit += stunden.ToString() + " Stunde" + (stunden != 1 ? "n " : " "); dazu = true; }
            if (minuten > 0 | dazu) { zeit += minuten.ToString() + " Minute" + (minuten != 1 ? "n " : " "); dazu = true; }
            if (sekunden > 0 | dazu) { zeit += sekunden.ToString() + " Sekunde" + (sekunden != 1 ? "n " : " "); }

            aktiv_seit.Content = zeit;
        }

        private void ZeigeDatenstand()
        {
            // Runs on the worker thread, so every label change goes through Dispatcher.Invoke.
            // max() returns DBNull when no article has the module identifier, and that case shows
            // "---".
            using (NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand("select max(import_stand) from std.artikel where import_kennung = @k", connection))
                {
                    command.Parameters.AddWithValue("@k", CCSettings.Allgemein.ModulKennungOptionen);
                    object datum = command.ExecuteScalar();
                    if (datum == DBNull.Value)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            datenstand.Content = "---";
                        });

                    }
                    else
                    {
                        try
                        {
                            // Dispatcher.Invoke passes exceptions thrown inside the lambda back to
                            // the caller, so a date that cannot be parsed reaches the catch below.
                            // ToLocalTime treats a parsed value without zone information as UTC.
                            Dispatcher.Invoke(() =>
                            {
                                datenstand.Content = DateTime.Parse(datum.ToString()).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
                            });
                        }
                        catch
                        {
                            Dispatcher.Invoke(() =>
                            {
                                datenstand.Content = "---";
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each group becomes a combo box item with its name as the text and its id stored as a
        /// boxed int in Tag. The first item is preselected so that a selection exists even if no
        /// stored id matches.
        /// </summary>
        private void HoleEmpfaenger()
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand("select id, name from y42.gruppen", connection))
                {
                    using (NpgsqlDataReader reader = command.ExecuteReader())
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
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Compares Tag and the stored id as strings. The loop does not stop at a match, so with
        /// duplicate ids the last matching item wins, and with no match the preselection from
        /// HoleEmpfaenger remains.
        /// </summary>
        private void InitEinstellungen()
        {
            int gruppeId = Monitoring.EmpfaengerBenachrichtigungen;
            foreach (ComboBoxItem item in empfaenger_benachrichtigungen.Items)
            {
                if (item.Tag.ToString() == gruppeId.ToString())
                {
                    empfaenger_benachrichtigungen.SelectedItem = item;
                }
            }

            monitoring_min.Value = Monitoring.DatenAlterMinuten;
            min_artikel.Value = Monitoring.MinArtikel;
            start_monitoring_min.Value = Monitoring.StartNachMinuten;
            label_import_datei_artikel.Content = ImportArtikel.ImportDatei;
            mingroesse_artikelimport.Value = ImportArtikel.MinGroesseDatei;
            label_import_datei_marken.Content = ImportMarken.ImportDatei;
            mingroesse_markenimport.Value = ImportMarken.MinGroesseDatei;
            label_import_datei_lieferanten.Content = ImportLieferanten.ImportDatei;
            mingroesse_lieferantenimport.Value = ImportLieferanten.MinGroesseDatei;
            timer_importcsv.Value = Allgemein.TimerImportCsv;
        }

        /// <summary>
        /// Saves the settings. The three import files are checked in the order articles, brands,
        /// suppliers, and the first missing one stops the save.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;

            if (string.IsNullOrWhiteSpace(label_import_datei_artikel.Content.ToString()))
            {
                // The two delays switch the main tab to settings first and the inner tab to its
                // import page 100 ms later. The modal MessageBox keeps the dispatcher processing,
                // so these switches happen while the message is still open.
                _ = Task.Delay(100).ContinueWith(_ =>
                  {
                      Dispatcher.Invoke(() =>
                      {
                          tabControl.SelectedIndex = 1;
                      });
                  });
               _ = Task.Delay(200).ContinueWith(_ =>
                  {
                      Dispatcher.Invoke(() =>
                      {
                          tabControl_Einstellungen.SelectedIndex = 1;
                      });
                  });
                MessageBox.Show("Sie haben keine Datei für Ihren Artikel-Import angegeben.\n\nBitte geben Sie eine an.", "Fehlernder Artikel-Import", MessageBoxButton.OK, MessageBoxImage.Error);
                // Opens that import's dialog, then returns without saving anything, so the user
                // has to press OK again.
                Button_Artikel_Import_Click(null, null);
                return;

            }
            else if (string.IsNullOrWhiteSpace(label_import_datei_marken.Content.ToString()))
            {
                _ = Task.Delay(100).ContinueWith(_ =>
                   {
                       Dispatcher.Invoke(() =>
                       {
                           tabControl.SelectedIndex = 1;
                       });
                   });
                _ = Task.Delay(200).ContinueWith(_ =>
                  {
                      Dispatcher.Invoke(() =>
                      {
                          tabControl_Einstellungen.SelectedIndex = 1;
                      });
                  });
                MessageBox.Show("Sie haben keine Datei für Ihren Marken-Import angegeben.\n\nBitte geben Sie eine an. Dies kann auch die selbe Datei sein, in der z.B. Ihre Artikel-Daten stehen.", "Fehlernder Marken-Import", MessageBoxButton.OK, MessageBoxImage.Error);
                Button_Marken_Import_Click(null, null);
                return;
            }
            else if (string.IsNullOrWhiteSpace(label_import_datei_lieferanten.Content.ToString()))
            {
                _ = Task.Delay(100).ContinueWith(_ =>
                  {
                      Dispatcher.Invoke(() =>
                      {
                          tabControl.SelectedIndex = 1;
                      });
                  });
                _ = Task.Delay(200).ContinueWith(_ =>
                  {
                      Dispatcher.Invoke(() =>
                      {
                          tabControl_Einstellungen.SelectedIndex = 1;
                      });
                  });
                MessageBox.Show("Sie haben keine Datei für Ihren Lieferanten-Import angegeben.\n\nBitte geben Sie eine an. Dies kann auch die selbe Datei sein, in der z.B. Ihre Artikel-Daten stehen.", "Fehlernder Lieferanten-Import", MessageBoxButton.OK, MessageBoxImage.Error);
                Button_Lieferanten_Import_Click(null, null);
                return;
            }

            // Unboxing works because HoleEmpfaenger stored Tag as an int. The numeric control
            // values are cast to int, which drops any fraction.
            Monitoring.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
            Monitoring.StartNachMinuten = (int)start_monitoring_min.Value;
            Monitoring.DatenAlterMinuten = (int)monitoring_min.Value;
            Monitoring.MinArtikel = (int)min_artikel.Value;
            ImportArtikel.MinGroesseDatei = (int)mingroesse_artikelimport.Value;
            ImportMarken.MinGroesseDatei = (int)mingroesse_markenimport.Value;
            ImportLieferanten.MinGroesseDatei = (int)mingroesse_lieferantenimport.Value;
            Allgemein.TimerImportCsv = Convert.ToInt32(timer_importcsv.Value);
            Close();

            // Initialization is marked only on the first successful save, and the completion
            // dialog opens after this window is closed.
            if(!Allgemein.IstInitialisiert)
            {
                Allgemein.IstInitialisiert = true;
                FertigEingerichtet fertig = new FertigEingerichtet();
                fertig.ShowDialog();
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Admin only, and nothing happens unless the user confirms with Yes. Rows of ten entity
        /// types whose import_kennung is the fixed text "CSVConnector" are deleted one type after
        /// another, with no shared transaction, so a failure partway leaves the earlier deletions
        /// in place.
        /// </summary>
        private void Button_AllesLoeschen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;

            MessageBoxResult result = MessageBox.Show("Sollen wirklich SÄMTLICHE vom CSVConnector verwaltete Daten gelöscht werden?\n\nDIESE AKTION KANN NICHT RÜCKGÄNGIG GEMACHT WERDEN!", "Verwaltete Daten löschen", MessageBoxButton.YesNo, MessageBoxImage.Error);
            if (result == MessageBoxResult.No) return;
            using (NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                connection.DeleteList<Marke>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<Lieferant>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<Artikel>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<ArtikelLieferantR>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<Lager>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<ArtikelLagerR>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<Preisliste>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<ArtikelPreislisteR>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<Marktplatz>(new { import_kennung = "CSVConnector" });
                connection.DeleteList<Steuersatz>(new { import_kennung = "CSVConnector" });
                MessageBox.Show("Sämtliche vom CSVConnector verwaltete Daten wurde erfolgreich aus dem System gelöscht.", "Verwaltete Daten löschen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// After the modal import dialog returns, its file name label is copied over whatever this
        /// window showed before. The brand and supplier handlers below work the same way.
        /// </summary>
        private void Button_Artikel_Import_Click(object sender, RoutedEventArgs e)
        {
            Einstellungen.Artikelimport.Dialog artikelimport = new Einstellungen.Artikelimport.Dialog();
            artikelimport.ShowDialog();
            label_import_datei_artikel.Content = artikelimport.label_Dateiname.Content;
        }

        private void Button_Marken_Import_Click(object sender, RoutedEventArgs e)
        {
            Einstellungen.Markenimport.Dialog markenimport = new Einstellungen.Markenimport.Dialog();
            markenimport.ShowDialog();
            label_import_datei_marken.Content = markenimport.label_Dateiname.Content;
        }

        private void Button_Lieferanten_Import_Click(object sender, RoutedEventArgs e)
        {
            Einstellungen.Lieferantenimport.Dialog lieferantenimport = new Einstellungen.Lieferantenimport.Dialog();
            lieferantenimport.ShowDialog();
            label_import_datei_lieferanten.Content = lieferantenimport.label_Dateiname.Content;
        }

        /// <summary>
        /// Chooses the help topic from the selected main tab. Tab 1 (settings) hands the choice to
        /// the inner tab handler, tab 2 maps to administration, and all others to information.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (tabControl.SelectedIndex)
            {
                case 1: TabControl_Einstellungen_SelectionChanged(sender, e); break;
                case 2: HilfeDatei = "administration"; break;
                default: HilfeDatei = "informationen"; break;
            }
        }

        private void TabControl_Einstellungen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Inner tab 1 is the import page, the same index the missing-file checks in
            // Button_Click switch to.
            if (tabControl_Einstellungen.SelectedIndex == 1) HilfeDatei = "einstellungen-import"; else HilfeDatei = "einstellungen";
        }
    }
}
