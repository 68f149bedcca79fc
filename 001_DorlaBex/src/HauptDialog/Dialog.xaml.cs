using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorlaBex.BCSettings;
using DorlaBex.BCTools;
using DorlaBex.MsgDialoge;
using Dapper;
using Npgsql;
using brideTor;

namespace DorlaBex.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für Dialog.xaml
    /// </summary>
    public partial class Dialog : FensterMitHilfe
    {
        // Zeit der letzten Komplettabfrage
        private DateTime Start{get; set;}


        // BackgroundWorker für Statistik
        private BackgroundWorker Worker{get; set;} = new BackgroundWorker();


        // Konstruktor - Bekommt als Parameter das Startzeit übergeben
        public Dialog(DateTime start)
        {
            // Startparameter übergeben
            Start = start;

            // Handbuch
            Handbuch = "admin";
            // The Info tab is selected first, so its help file is set before InitializeComponent.
            // TabControl_SelectionChanged later switches it by tab index.
            HilfeDatei = "informationen";
            InitializeComponent();

            // Titel, abhängig von Lizenzstufe
            string title = "zaltetix für GARROLIN ShopControl - Edition ";

            // Edition codes map to the article limits in Const. For any other value no case
            // matches, and the title ends in " Artikel)" without the "(max." part.
            switch (Lizenz.Edition)
            {
                case 100:
                    title += "Ultralight (max. " + Const.MAX_ARTIKEL_UNTRALIGHT.ToString();
                    break;
                case 200:
                    title += "Light (max. " + Const.MAX_ARTIKEL_LIGHT.ToString();
                    break;
                case 300:
                    title += "Standard (max. " + Const.MAX_ARTIKEL_STANDARD.ToString();
                    break;
                case 400:
                    title += "Professional (max. " + Const.MAX_ARTIKEL_PROFESSIONAL.ToString();
                    break;
                case 500:
                    title += "Enterprise (max. " + Const.MAX_ARTIKEL_ENTERPRISE.ToString();
                    break;
            }

            // Wir müssen noch "Artikel" in den Titel schreiben
            title += " Artikel)";

            // Titel setzen anhand obiger Auswertung
            this.Title = title;

            // Einstellungen und Administration nur für Adminbenutzer
            if (!AktBenutzer.IstAdmin)
            {
                // Non-admins see neither settings nor administration. The initialisation check
                // below runs afterwards and can only hide tab_Admin, never show it to them.
                tab_Einstellungen.Visibility = Visibility.Collapsed;
                tab_Admin.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Einstellungen.Visibility = Visibility.Visible;
                tab_Admin.Visibility = Visibility.Visible;
            }

            // Wenn der Connector noch nie initialisiert wurde, kann nur der Reiter "Einstellungen" angezeigt werden
            if (!Settings.IstInitialisiert)
            {
                // Before the first Ok in the settings tab, only "Einstellungen" stays visible, so
                // the first run goes straight to setup.
                tab_Admin.Visibility = Visibility.Collapsed;
                tab_Info.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Admin.Visibility = AktBenutzer.IstAdmin ? Visibility.Visible : Visibility.Collapsed;
                tab_Info.Visibility = Visibility.Visible;
            }

            // Empfänger in Combobox einlesen
            HoleEmpfaenger();

            // Einstellungen einlesen
            InitEinstellungen();


            // Wir starten einen DispatcherTimer, um die Infoansicht jede Sekunde zu aktualisieren
            var dispatcherTimerIAA = new DispatcherTimer();

            // Handler und Intervall setzen
            dispatcherTimerIAA.Tick += DispatcherUpdateInfo_Tick;
            // One-second ticks keep the uptime display current. The database query is rate-limited
            // separately in UpdateStatistik.
            dispatcherTimerIAA.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimerIAA.Start();


            // Workerthread starten, der den Datenstand holt
            Worker.DoWork += Worker_DoWork;
            // The first data-state query runs at once, so the label does not show "---" until the
            // next 30-second mark.
            Worker.RunWorkerAsync();
        }


        // Statistik aktualisieren
        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            // Und aktualisieren
            UpdateStatistik();
        }


        // Workerthread, der Datenstand holt
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Aktuellen Datenstand
            ZeigeDatenstand();
        }


        // Dispatchertimer über UpdateStatistik
        public void UpdateStatistik(bool forceUpdate = false)
        {
            // Aktive Laufzeit
            ZeigeLaufzeit();

            // Nur wenn die Statistik sichtbar ist
            if (!this.IsVisible) { return; }

            // Alle 30 Sekunden Datenbankkram machen
            if (((DateTime.UtcNow.Second % 30) == 0 || forceUpdate) && !Worker.IsBusy)
            {
                // A refresh only starts on ticks that land on second 0 or 30. DispatcherTimer
                // ticks can drift, so a mark may be missed and the refresh waits for the next one.
                // The IsBusy check is required because RunWorkerAsync throws
                // InvalidOperationException while the worker is still running.
                Worker.RunWorkerAsync();
            }
        }


        // Aktive Laufzeit anzeigen
        private void ZeigeLaufzeit()
        {
            // Aktuelle Zeit - Timestamp
            var span = DateTime.MinValue + (DateTime.UtcNow - Start);

            // Jahre, Monate, Tage, Stunden, Minuten und Sekunden
            var years = span.Year - 1;
            // Adding the elapsed time to DateTime.MinValue (1 Jan 0001) turns it into calendar
            // parts, so year, month and day are offset by one. Example: 40 days gives 10 Feb 0001,
            // which shows as 1 month 9 days, because months are counted as calendar months from
            // January. Start must be UTC and not later than now, otherwise the difference is
            // negative and the addition throws.
            var months = span.Month - 1;
            var days = span.Day - 1;
            var hours = span.Hour;
            var minutes = span.Minute;
            var seconds = span.Second;


            // Ausgabetext
            var ausgabe = "";
            // Once a larger unit has been printed, every smaller unit follows even when it is
            // zero. For example, 1 hour and 5 seconds gives "1 Stunde 0 Minuten 5 Sekunden ". At
            // exactly zero elapsed time the label is empty.
            var schonEtwas = false;

            // Jahre gibt es nur wenn welche vorhanden sind
            if (years > 0 || schonEtwas)
            {
                ausgabe += years.ToString() + " Jahr" + (years != 1 ? "e " : " ");
                schonEtwas = true;
            }

            // Monate gibt es nur wenn welche vorhanden sind
            if (months > 0 || schonEtwas)
            {
                ausgabe += months.ToString() + " Monat" + (months != 1 ? "e " : " ");
                schonEtwas = true;
            }

            // Tage gibt es nur wenn welche vorhanden sind
            if (days > 0 || schonEtwas)
            {
                ausgabe += days.ToString() + " Tag" + (days != 1 ? "e " : " ");
                schonEtwas = true;
            }

            // Stunden gibt es nur wenn welche vorhanden sind
            if (hours > 0 || schonEtwas)
            {
                ausgabe += hours.ToString() + " Stunde" + (hours != 1 ? "n " : " ");
                schonEtwas = true;
            }

            // Minuten gibt es auch nur wenn welche vorhanden sind
            if (minutes > 0 || schonEtwas)
            {
                ausgabe += minutes.ToString() + " Minute" + (minutes != 1 ? "n " : " ");
                schonEtwas = true;
            }

            // Sekunden gibt es auch nur wenn welche vorhanden sind
            if (seconds > 0 || schonEtwas)
            {
                ausgabe += seconds.ToString() + " Sekunde" + (seconds != 1 ? "n " : " ");
            }

            // Ausgabe anzeigen
            aktiv_seit.Content = ausgabe;
        }


        // Datenstand anzeigen
        private void ZeigeDatenstand()
        {
            // Datenbankverbindung herstellen
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                // Verbinden
                conn.Open();

                // Wir holen uns den aktuellen Datenstand anhand des letzten import_stand
                string sql = "select max(import_stand) from std.artikel where import_kennung = @k";


                // Befehl anlegen
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    // Parameter setzen
                    cmd.Parameters.AddWithValue("@k", Settings.ModulKennungOptionen);

                    // Datenstand holen zu dem Modul
                    var datum = cmd.ExecuteScalar();

                    // DBNull? Dann ---
                    if (datum == DBNull.Value)
                    {
                        // This runs on the BackgroundWorker thread, so the label is only touched
                        // through Dispatcher.Invoke. max() over no matching rows returns one NULL
                        // row, which arrives here as DBNull.
                        Dispatcher.Invoke(() =>
                        {
                            datenstand.Content = "---";
                        });

                        // und raus
                        return;
                    }


                    try
                    {
                        // Datenstand anzeigen
                        Dispatcher.Invoke(() =>
                        {
                            // The value is reparsed from its string form, which yields an
                            // Unspecified DateTime. ToLocalTime treats that as UTC, so the stored
                            // import_stand is shown as UTC converted to local time. Any parse
                            // failure falls through to the catch and shows "---".
                            datenstand.Content = DateTime.Parse(datum.ToString()).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
                        });
                    }
                    catch
                    {
                        // Datenstand anzeigen
                        Dispatcher.Invoke(() =>
                        {
                            datenstand.Content = "---";
                        });
                    }
                }
            }
        }


        // Empfänger holen
        private void HoleEmpfaenger()
        {
            // Datenbankverbindung herstellen
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                // Verbinden
                conn.Open();


                // Sql
                var sql = "select id, name from y42.gruppen";


                // Befehl anlegen
                using (var cmd = new NpgsqlCommand(sql, conn))
                {

                    // Lesen
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Durchgehen
                        while (reader.Read())
                        {
                            // ComboBoxItem anlegen
                            var item = new ComboBoxItem
                            {
                                Content = reader["name"],
                                Tag = Convert.ToInt32(reader["id"].ToString())
                            };

                            // Item in ComboBox legen
                            empfaenger_benachrichtigungen.Items.Add(item);
                        }
                    }
                }


                // Standardselection im Dropdown
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }


        // Einstellungen starten beim Öffnen des Dialogs
        private void InitEinstellungen()
        {
            // Aktuellen Empfänger auswählen
            var empfaenger = Settings.EmpfaengerBenachrichtigungen;

            // Durchgehen
            foreach (ComboBoxItem cbi in empfaenger_benachrichtigungen.Items)
            {
                // Tag holds a boxed int, so the comparison goes through strings to avoid a
                // reference comparison of boxes. If no group matches, the selection stays on index
                // 0 as set in HoleEmpfaenger.
                if (cbi.Tag.ToString() == empfaenger.ToString())
                {
                    // Standardselection im Dropdown
                    empfaenger_benachrichtigungen.SelectedItem = cbi;
                }
            }

            start_monitoring_min.Value = Settings.MonitoringStartNachMinuten;
            monitoring_min.Value = Settings.MonitoringDatenAlterMinuten;
            mingroesse_import.Value = Settings.MinGroesseDatei;
            min_artikel.Value = Settings.MonitoringMinArtikel;
            timer_artikeldaten.Value = Settings.TimerImportArtikel;
            timer_bestellexport.Value = Settings.TimerExportBestellungen;
        }


        // Ok - Button
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Nur Admins dürfen was ändern
            if(!AktBenutzer.IstAdmin)
            {
                // Raus
                return;
            }

            // Werte zurückschreiben
            Settings.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;
            // The up-down values are long. The casts here wrap silently on values beyond the int
            // range, while Convert.ToInt32 in the two timer lines throws OverflowException
            // instead.
            Settings.MonitoringStartNachMinuten   = (int)start_monitoring_min.Value;
            Settings.MonitoringDatenAlterMinuten  = (int)monitoring_min.Value;
            Settings.MinGroesseDatei              = (int)mingroesse_import.Value;
            Settings.MonitoringMinArtikel         = (int)min_artikel.Value;
            Settings.TimerImportArtikel           = Convert.ToInt32(timer_artikeldaten.Value);
            Settings.TimerExportBestellungen      = Convert.ToInt32(timer_bestellexport.Value);

            // Schließen...
            Close();

            // Wenn noch nie gestartet, dann ist die Einrichtung nun fertig
            if(!Settings.IstInitialisiert){

                // Fertig...
                Settings.IstInitialisiert = true;

                // Dialog anzeigen:
                FertigEingerichtet fe = new FertigEingerichtet();
                // The window is closed before the completion dialog opens. IstInitialisiert is
                // already true at this point, so the next opening of Dialog shows all tabs.
                fe.ShowDialog();
            }
       
        }


        // Abbrechen-Button
        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Dialog nur schließen
            Close();
        }


        // Button um alle Daten zu löschen
        private void Button_AllesLoeschen_Click(object sender, RoutedEventArgs e)
        {
            // Nur Admins dürfen was löschen
            if (!AktBenutzer.IstAdmin)
            {
                // Raus
                return;
            }

            // Sind wir sicher?
            if (MessageBox.Show("Sollen wirklich SÄMTLICHE vom DorlaBex verwaltete Daten gelöscht werden?" +
                                 "\n\nDIESE AKTION KANN NICHT RÜCKGÄNGIG GEMACHT WERDEN!", "Verwaltete Daten löschen",
                                 MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No)
            {
                // Nicht löschen
                return;
            }


            // Datenbankverbindung herstellen
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                // Verbinden 
                conn.Open();


                // Alle vom DorlaBex verwalteten Stammdaten löschen
                conn.DeleteList<brideTor.Models.Std.Marke>(new { import_kennung = "DorlaBex" });
                // Each call deletes only rows whose import_kennung is "DorlaBex". The calls run
                // without a transaction, so an exception part-way leaves the earlier tables
                // already emptied.
                conn.DeleteList<brideTor.Models.Std.Lieferant>(new { import_kennung = "DorlaBex" });
                conn.DeleteList<brideTor.Models.Std.Artikel>(new { import_kennung = "DorlaBex" });

                // Artikelverknuepfungstabellen
                conn.DeleteList<brideTor.Models.Std.ArtikelLieferantR>(new { import_kennung = "DorlaBex" });
                conn.DeleteList<brideTor.Models.Std.Lager>(new { import_kennung = "DorlaBex" });
                conn.DeleteList<brideTor.Models.Std.ArtikelLagerR>(new { import_kennung = "DorlaBex" });
                conn.DeleteList<brideTor.Models.Std.Preisliste>(new { import_kennung = "DorlaBex" });
                conn.DeleteList<brideTor.Models.Std.ArtikelPreislisteR>(new { import_kennung = "DorlaBex" });
                conn.DeleteList<brideTor.Models.Std.Marktplatz>(new { import_kennung = "DorlaBex" });
                conn.DeleteList<brideTor.Models.Std.Steuersatz>(new { import_kennung = "DorlaBex" });

                // Fertig
                MessageBox.Show("Sämtliche vom DorlaBex verwaltete Daten wurde erfolgreich aus dem System gelöscht.",
                                 "Verwaltete Daten löschen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }


        // Skript anlegen/bearbeiten
        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Skripteditor anzeigen
            Script editor = new Script();
            // ShowDialog blocks this window until the script editor is closed.
            editor.ShowDialog();
        }


        // Handbuchseite weiterschalten
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Je nach Index
            switch (tabControl.SelectedIndex)
            {
                // The indices follow the tab order in Dialog.xaml, with 0 for Info, 1 for
                // Einstellungen and 2 for Administration. Collapsed tabs keep their index, so
                // reordering the tabs requires changing these cases.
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
