/*
 * Runs the main settings window of the CSV import tool. It shows how long the program has run and
 * when the last CSV import wrote article data, loads and saves monitoring and import settings, and
 * offers an admin action that removes all data tagged by the importer. The constructor sets tab
 * visibility from the admin flag and the setup state, fills the recipient list before applying
 * stored settings, then starts a one-second timer and a first background query. Each tick
 * refreshes the runtime label and, when the UTC second is 0 or 30, reruns the shared
 * BackgroundWorker, whose database result is marshalled back through the Dispatcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CSScriptLibrary;

using Npgsql;
using brideTor;
using Dapper;

using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using CSVConnector.Dialoge.Einstellungen.Artikelimport;
using CSVConnector.Dialoge.Einstellungen.Markenimport;
using CSVConnector.Dialoge.Einstellungen.Lieferantenimport;
using CSVConnector;
using brideTor.Models.Std;
using CSVConnector.Dialoge.MsgDialoge;

namespace CSVConnector.Dialoge.HauptDialog
{
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// DateTime: Startzeitpunkt
        /// </summary>
        DateTime Start { get; set; }

        /// <summary>
        /// Thread, um den Datenstand zu aktualisieren.
        /// </summary>
        BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        /// <summary>
        /// start is subtracted from DateTime.UtcNow in ZeigeLaufzeit, so callers are expected to
        /// pass a UTC time; a local time would offset the shown runtime by the time zone
        /// difference.
        /// </summary>
        public Dialog(DateTime start)
        {
            Start = start;

            // HilfeDatei starts with the same value TabControl_SelectionChanged assigns for the
            // first tab, and is replaced whenever the tab selection changes.
            Handbuch = "admin";
            HilfeDatei = "informationen";

            InitializeComponent();

            // Admins see the Einstellungen and Admin tabs, while both are collapsed for everyone
            // else; the Info tab is left to the setup check below.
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

            // This runs after the admin check and can only hide the Admin tab. Until setup is
            // finished, only the Einstellungen tab can remain visible, and only for admins.
            if (!CSVConnector.CCSettings.Allgemein.IstInitialisiert)
            {
                tab_Admin.Visibility = Visibility.Collapsed;
                tab_Info.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Restates the admin rule so that, once setup is done, this branch alone decides
                // the Admin tab's final state.
                tab_Admin.Visibility = AktBenutzer.IstAdmin ? Visibility.Visible : Visibility.Collapsed;
                tab_Info.Visibility = Visibility.Visible;
            }

            // Order matters: HoleEmpfaenger fills the recipient combo box with group ids as tags,
            // which InitEinstellungen then searches to select the stored recipient.
            HoleEmpfaenger();
            InitEinstellungen();

            // Timer initialisieren
            DispatcherTimer dispatcherUpdateInfo = new DispatcherTimer();
            // Ticks every second on the UI thread; UpdateStatistik relies on that cadence both for
            // the runtime label and to catch the 0 and 30 second marks.
            dispatcherUpdateInfo.Tick += DispatcherUpdateInfo_Tick;
            dispatcherUpdateInfo.Interval = new TimeSpan(0, 0, 1);
            dispatcherUpdateInfo.Start();

            // Starts the first data-state query at once instead of waiting for the next
            // half-minute mark; the same worker is reused later, so every further start is guarded
            // by IsBusy.
            Worker.DoWork += Worker_DoWork;
            Worker.RunWorkerAsync();
        }

        #region Statistik
        /// <summary>
        /// Timer-Event der Statistik-Anzeige.
        /// </summary>
        /// <param name="sender">(unverwendet)</param>
        /// <param name="e">(unverwendet)</param>
        void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            // Runs on the UI thread, so UpdateStatistik and ZeigeLaufzeit may set labels directly.
            UpdateStatistik();
        }

        /// <summary>
        /// Thread-Event des Datenstands, um nicht immer die Datenbank abfragen zu müssen.
        /// </summary>
        /// <param name="sender">(unverwendet)</param>
        /// <param name="e">(unverwendet)</param>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // DoWork runs on a thread-pool thread, which is why ZeigeDatenstand sends every label
            // update through Dispatcher.Invoke.
            ZeigeDatenstand();
        }

        /// <summary>
        /// Aktualisiert die Anzeige über den CSVImporter-Datenstand und die Laufzeit
        /// </summary>
        /// <param name="forceUpdate">Bool: Führt ein vorzeitiges Update aus</param>
        public void UpdateStatistik(bool forceUpdate = false)
        {
            // The runtime label is refreshed on every tick, even while the window is hidden, so it
            // is current as soon as the window becomes visible again.
            ZeigeLaufzeit();

            // While the window is not visible, no database query is started.
            if (!(IsVisible)) return;

            // With one-second ticks this fires when the UTC second is 0 or 30, or immediately when
            // forceUpdate is set. IsBusy prevents a second RunWorkerAsync while a query is still
            // running, which BackgroundWorker would reject with an InvalidOperationException.
            if ((DateTime.UtcNow.Second % 30 == 0 | forceUpdate) && (!Worker.IsBusy))
            {
                Worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Aktualisiert die Anzeige der Laufzeit.
        /// </summary>
        void ZeigeLaufzeit()
        {
            // Adding the elapsed time to DateTime.MinValue (1 January of year 1, 00:00:00) turns
            // it into calendar fields. Year, month and day therefore start at 1, hence the "- 1".
            // Example: 90 seconds elapsed gives 0001-01-01 00:01:30, which becomes 0 years, 0
            // months, 0 days, 0 h, 1 min, 30 s.
            DateTime tmpDateTime = DateTime.MinValue + (DateTime.UtcNow - Start);
            int jahr = tmpDateTime.Year - 1;
            // Month and day count through the calendar of year 1. For example, 40 days elapsed
            // lands on 10 February and shows as 1 Monat 9 Tage, because January has 31 days.
            int monat = tmpDateTime.Month - 1;
            int tage = tmpDateTime.Day - 1;
            int stunden = tmpDateTime.Hour;
            int minuten = tmpDateTime.Minute;
            int sekunden = tmpDateTime.Second;

            string anzeigeString = "";
            bool dazu = false;

            // dazu makes every smaller unit show once a larger one has appeared, even when it is
            // zero. Example: 1 h 0 min 5 s shows "1 Stunde 0 Minuten 5 Sekunden". Before the first
            // full second the string stays empty.
            if (jahr > 0 | dazu)
            {
                // The count 1 keeps the singular form, and any other count gets the German plural
                // suffix; every part ends with a space, so the finished string has a trailing
                // blank.
                anzeigeString += jahr + " Jahr" + (jahr != 1 ? "e " : " ");
                dazu = true;
            }
            if (monat > 0 | dazu)
            {
                anzeigeString += monat + " Monat" + (monat != 1 ? "e " : " ");
                dazu = true;
            }
            if (tage > 0 | dazu)
            {
                anzeigeString += tage + " Tag" + (tage != 1 ? "e " : " ");
                dazu = true;
            }
            if (stunden > 0 | dazu)
            {
                anzeigeString += stunden + " Stunde" + (stunden != 1 ? "n " : " ");
                dazu = true;
            }
            if (minuten > 0 | dazu)
            {
                anzeigeString += minuten + " Minute" + (minuten != 1 ? "n " : " ");
                dazu = true;
            }
            if (sekunden > 0 | dazu)
            {
                anzeigeString += sekunden + " Sekunde" + (sekunden != 1 ? "n " : " ");
            }
            aktiv_seit.Content = anzeigeString;
        }

        /// <summary>
        /// Aktualisiert die Anzeige des Datenstands.
        /// </summary>
        void ZeigeDatenstand()
        {
            using (NpgsqlConnection cn = new NpgsqlConnection(DB.ConnectionString))
            {
                cn.Open();

                // max() returns one row even when no article carries this import marker; the value
                // is then NULL, which ExecuteScalar returns as DBNull.Value.
                using (NpgsqlCommand cmd = new NpgsqlCommand("select max(import_stand) from std.artikel where import_kennung = @k", cn))
                {
                    cmd.Parameters.AddWithValue("@k", "CSVConnector");
                    object res = cmd.ExecuteScalar();

                    if (res == DBNull.Value)
                    {
                        Dispatcher.Invoke(new Action(() => datenstand.Content = "---"));
                        return;
                    }
                    else
                    {
                        try
                        {
                            // Parse reads the value's string form in the current culture. A result
                            // without an offset has an unspecified kind, which ToLocalTime treats
                            // as UTC. Any parse failure lands in the catch and shows "---", the
                            // same as the empty case.
                            Dispatcher.Invoke(new Action(() => datenstand.Content = DateTime.Parse(res.ToString()).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")));
                            return;
                        }
                        catch
                        {
                            Dispatcher.Invoke(new Action(() => datenstand.Content = "---"));
                            return;
                        }
                    }
                }
            }
        }
        #endregion

        #region Einstellungen
        /// <summary>
        /// Holt alle verfügpaaren Empfänger.
        /// </summary>
        void HoleEmpfaenger()
        {
            using (NpgsqlConnection cn = new NpgsqlConnection(DB.ConnectionString))
            {
                cn.Open();

                // Every row of the group table becomes one combo box item. No filtering or
                // ordering is applied, so items appear in the order the database returns them.
                using (NpgsqlCommand cmd = new NpgsqlCommand("select id, name from y42.gruppen", cn))
                {
                    using (NpgsqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Tag holds a boxed int, which Button_Click later unboxes with a
                            // direct (int) cast.
                            empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem() { Tag = Convert.ToInt32(rdr["id"].ToString()), Content = rdr["name"] });
                        }
                    }
                }
                // Preselects the first group as a fallback; InitEinstellungen replaces it when a
                // stored id matches.
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }


        }

        /// <summary>
        /// Initialisiert sämtliche Einstellungs-Elemente.
        /// </summary>
        void InitEinstellungen()
        {
            int tag = CCSettings.Monitoring.EmpfaengerBenachrichtigungen;
            // Tags are compared as strings. If no item matches, the fallback from HoleEmpfaenger
            // stays selected; if several items share the id, the last one wins.
            foreach (ComboBoxItem o in empfaenger_benachrichtigungen.Items)
            {
                if (o.Tag.ToString() == tag.ToString())
                {
                    empfaenger_benachrichtigungen.SelectedItem = o;
                }
            }

            // Controls receive the stored values one to one, and Button_Click writes the same
            // fields back, so a new setting needs an entry in both methods.
            monitoring_min.Value = CCSettings.Monitoring.DatenAlterMinuten;
            min_artikel.Value = CCSettings.Monitoring.MinArtikel;
            start_monitoring_min.Value = CCSettings.Monitoring.StartNachMinuten;

            // The file labels only display the chosen names. The import popups change them, and
            // Button_Click checks them for emptiness before saving.
            label_import_datei_artikel.Content = CCSettings.ImportArtikel.ImportDatei;
            mingroesse_artikelimport.Value = CCSettings.ImportArtikel.MinGroesseDatei;

            label_import_datei_marken.Content = CCSettings.ImportMarken.ImportDatei;
            mingroesse_markenimport.Value = CCSettings.ImportMarken.MinGroesseDatei;

            label_import_datei_lieferanten.Content = CCSettings.ImportLieferanten.ImportDatei;
            mingroesse_lieferantenimport.Value = CCSettings.ImportLieferanten.MinGroesseDatei;

            timer_importcsv.Value = CCSettings.Allgemein.TimerImportCsv;
        }
        #endregion

        #region Buttons
        /// <summary>
        /// Ok
        /// </summary>
        /// <param name="sender">Object: unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        void Button_Click(object sender, RoutedEventArgs e)
        {
            // Non-admins cannot save, and the click returns without any message.
            if (!AktBenutzer.IstAdmin) return;

            // Einstellungen prüfen
            // Artikel-Import
            if (String.IsNullOrWhiteSpace(label_import_datei_artikel.Content.ToString()))
            {
                // MessageBox.Show blocks this handler, so the tab switches are scheduled with
                // delays and marshalled to the UI thread. The outer tab (index 1) is selected
                // first, then the inner import sub-tab (index 1), which also selects the import
                // help file.
                Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(new Action(() => { tabControl.SelectedIndex = 1; })));
                Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(new Action(() => { tabControl_Einstellungen.SelectedIndex = 1; })));
                MessageBox.Show("Sie haben keine Datei für Ihren Artikel-Import angegeben.\n\nBitte geben Sie eine an.", "Fehlernder Artikel-Import", MessageBoxButton.OK, MessageBoxImage.Hand);
                // The matching import popup opens directly after the message; the handler ignores
                // its arguments, so passing null is fine.
                Button_Artikel_Import_Click(null, null);
                return;
            }

            // Marken-Import
            if (String.IsNullOrWhiteSpace(label_import_datei_marken.Content.ToString()))
            {
                Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(new Action(() => { tabControl.SelectedIndex = 1; })));
                Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(new Action(() => { tabControl_Einstellungen.SelectedIndex = 1; })));
                MessageBox.Show("Sie haben keine Datei für Ihren Marken-Import angegeben.\n\nBitte geben Sie eine an. Dies kann auch die selbe Datei sein, in der z.B. Ihre Artikel-Daten stehen.", "Fehlernder Marken-Import", MessageBoxButton.OK, MessageBoxImage.Hand);
                Button_Marken_Import_Click(null, null);
                return;
            }

            // Lieferanten-Import
            if (String.IsNullOrWhiteSpace(label_import_datei_lieferanten.Content.ToString()))
            {
                Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(new Action(() => { tabControl.SelectedIndex = 1; })));
                Task.Delay(200).ContinueWith(_ => Dispatcher.Invoke(new Action(() => { tabControl_Einstellungen.SelectedIndex = 1; })));
                MessageBox.Show("Sie haben keine Datei für Ihren Lieferanten-Import angegeben.\n\nBitte geben Sie eine an. Dies kann auch die selbe Datei sein, in der z.B. Ihre Artikel-Daten stehen.", "Fehlernder Lieferanten-Import", MessageBoxButton.OK, MessageBoxImage.Hand);
                Button_Lieferanten_Import_Click(null, null);
                return;
            }

            // Einstellungen übernehmen
            CCSettings.Monitoring.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
            CCSettings.Monitoring.StartNachMinuten = (int)start_monitoring_min.Value;
            CCSettings.Monitoring.DatenAlterMinuten = (int)monitoring_min.Value;
            CCSettings.Monitoring.MinArtikel = (int)min_artikel.Value;

            CCSettings.ImportArtikel.MinGroesseDatei = (int)mingroesse_artikelimport.Value;
            CCSettings.ImportMarken.MinGroesseDatei = (int)mingroesse_markenimport.Value;
            CCSettings.ImportLieferanten.MinGroesseDatei = (int)mingroesse_lieferantenimport.Value;
            CCSettings.Allgemein.TimerImportCsv = Convert.ToInt32(timer_importcsv.Value);

            // The window closes before the first-run flag is set, so FertigEingerichtet appears
            // after this window is gone; on later saves IstInitialisiert is already true and no
            // dialog follows.
            Close();

            if (!CCSettings.Allgemein.IstInitialisiert)
            {
                CCSettings.Allgemein.IstInitialisiert = true;
                new FertigEingerichtet().ShowDialog();
            }
        }

        /// <summary>
        /// Abbrechen
        /// </summary>
        /// <param name="sender">Object: Unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Admintools: Alles Löschen
        /// </summary>
        /// <param name="sender">Object: Unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        void Button_AllesLoeschen_Click(object sender, RoutedEventArgs e)
        {
            // Only admins may delete; others return silently.
            if (!AktBenutzer.IstAdmin) return;

            // Only an explicit No aborts; Yes proceeds straight to the deletes.
            if (MessageBox.Show("Sollen wirklich SÄMTLICHE vom CSVConnector verwaltete Daten gelöscht werden?\n\nDIESE AKTION KANN NICHT RÜCKGÄNGIG GEMACHT WERDEN!", "Verwaltete Daten löschen", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No)
                return;

            using (NpgsqlConnection cn = new NpgsqlConnection(DB.ConnectionString))
            {
                cn.Open();

                // Each DeleteList call removes the rows of one model's table whose import_kennung
                // is CSVConnector. The calls run one after another on the same connection without
                // a transaction, so an exception partway leaves the earlier tables already cleared
                // and skips the success message.
                cn.DeleteList<Marke>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<Lieferant>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<Artikel>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<ArtikelLieferantR>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<Lager>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<ArtikelLagerR>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<Preisliste>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<ArtikelPreislisteR>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<Marktplatz>(new { import_kennung = "CSVConnector" });
                cn.DeleteList<Steuersatz>(new { import_kennung = "CSVConnector" });

                MessageBox.Show("Sämtliche vom CSVConnector verwaltete Daten wurde erfolgreich aus dem System gelöscht.", "Verwaltete Daten löschen", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Button-Click, zeigt das Einstellungs-Popup als Dialog.
        /// </summary>
        /// <param name="sender">Object: unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        void Button_Artikel_Import_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the popup closes. Its label_Dateiname is then copied however
            // the popup was closed, and that copy is what Button_Click checks before saving.
            Einstellungen.Artikelimport.Dialog wnd = new Einstellungen.Artikelimport.Dialog();
            wnd.ShowDialog();

            label_import_datei_artikel.Content = wnd.label_Dateiname.Content;
        }

        /// <summary>
        /// Button-Click, zeigt das Einstellungs-Popup als Dialog.
        /// </summary>
        /// <param name="sender">Object: unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        void Button_Marken_Import_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the article import: the brand file name is taken from the popup's
            // label once it closes.
            Einstellungen.Markenimport.Dialog wnd = new Einstellungen.Markenimport.Dialog();
            wnd.ShowDialog();

            label_import_datei_marken.Content = wnd.label_Dateiname.Content;
        }

        /// <summary>
        /// Button-Click, zeigt das Einstellungs-Popup als Dialog.
        /// </summary>
        /// <param name="sender">Object: unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        void Button_Lieferanten_Import_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern for the supplier file, whose label Button_Click checks last.
            Einstellungen.Lieferantenimport.Dialog wnd = new Einstellungen.Lieferantenimport.Dialog();
            wnd.ShowDialog();

            label_import_datei_lieferanten.Content = wnd.label_Dateiname.Content;
        }
        #endregion

        /// <summary>
        /// Ruft eien Hilfedatei auf, je nach selektiertem TabItem.
        /// </summary>
        /// <param name="sender">Object: unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 defers to the inner tab handler, so the help file matches the current
            // settings sub-tab. Index 2 selects the administration help, and every other index,
            // including the first tab, selects the information help.
            switch (tabControl.SelectedIndex)
            {
                case 1:
                    TabControl_Einstellungen_SelectionChanged(sender, e);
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
        /// Ruft eien Hilfedatei auf, je nach selektiertem TabItem.
        /// </summary>
        /// <param name="sender">Object: unverwendet</param>
        /// <param name="e">(unverwendet)</param>
        private void TabControl_Einstellungen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Sub-tab 1 is the import page that Button_Click jumps to when a file is missing;
            // every other sub-tab shares the general settings help.
            if (tabControl_Einstellungen.SelectedIndex == 1)
            {
                HilfeDatei = "einstellungen-import";
            }
            else
            {
                HilfeDatei = "einstellungen";
            }
        }
    }
}
