/*
 * Provides a settings and status window: it shows how long the process has been running, the
 * article export queue count and the last logged error, and lets administrators edit the FTP
 * access for article and order data, the timer intervals and the notification recipient group. The
 * constructor loads the recipient groups from the database, fills the controls from
 * LorreTia.Settings, and starts a one-second dispatcher timer that drives UpdateStatistik.
 * UpdateStatistik hands the error display to a BackgroundWorker. Saving goes through Button_Click
 * into SpeichereEinstellungen, which tests both server connections with WinSCP before it writes
 * any setting, so a failed test leaves every stored value unchanged.
 */
using NumericUpDownLib;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WinSCP;
using brideTor;
using brideTor.Models.Std;

namespace GenerischerConnectorFuerShops.HauptDialog
{
    /// <summary>
    /// Interaction logic for Dialog.xaml
    /// </summary>
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// Reference point for the runtime display; ZeigeLaufzeit subtracts it from
        /// DateTime.UtcNow, so the caller is expected to pass a UTC time.
        /// </summary>
        private DateTime Start { get; set; }
        /// <summary>
        /// Runs ZeigeDatenstand off the UI thread; its DoWork handler is attached once in the
        /// constructor, and UpdateStatistik starts it only while it is idle.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Worker { get; set; } = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Initializes a new instance of the <see cref="Dialog"/> class.
        /// </summary>
        public Dialog(DateTime start)
        {
            this.Start = start;

            Handbuch = "admin";
            HilfeDatei = "informationen";

            InitializeComponent();
            bitte_warten.Visibility = Visibility.Hidden;
            // Without admin rights both the settings and the admin tab are hidden; the
            // initialization check below can hide the admin tab again, so it ends up visible only
            // for an admin in an initialized setup.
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
            // Until a first successful save has set IstInitialisiert, only the settings tab (for
            // admins) stays reachable, which forces the initial configuration.
            if (!LorreTia.Settings.IstInitialisiert)
            {
                tab_Info.Visibility = Visibility.Collapsed;
                tab_Admin.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_Info.Visibility = Visibility.Visible;
                tab_Admin.Visibility = AktBenutzer.IstAdmin ? Visibility.Visible : Visibility.Collapsed;
            }

            // Order matters: the combo box must hold the recipient groups before InitEinstellungen
            // can select the stored one by its id.
            HoleEmpfaenger();
            InitEinstellungen();

            // DispatcherTimer ticks on the UI thread, so the tick handler may touch controls
            // directly; it fires once per second and is never stopped here.
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(DispatcherUpdateInfo_Tick);
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();
            Worker.DoWork += Worker_DoWork;
            // Forced update fills the queue count and the error display at once, even though the
            // window is not visible yet and the current second need not be a multiple of 30.
            UpdateStatistik(true);
        }

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateStatistik();
        }

        private void Worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ZeigeDatenstand();
        }

        /// <summary>
        /// The runtime label is refreshed on every call. Queue count and error display are
        /// refreshed only when the window is visible (or forced), and then only when the UTC second
        /// is 0 or 30, so twice a minute with the one-second timer.
        /// </summary>
        public void UpdateStatistik(bool forceUpdate = false)
        {
            ZeigeLaufzeit();

            if (!IsVisible && !forceUpdate) return;

            if ((DateTime.UtcNow.Second % 30 == 0) | forceUpdate)
            {
                queue_anz.Content = Option.LeseOption($"{LorreTia.Settings.ModulKennungOptionen}.ArtikelExport.Queue.Anz", "0");
                // RunWorkerAsync throws while the worker is still running, so a slow previous
                // refresh is simply skipped instead of queued.
                if (!Worker.IsBusy)
                    Worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Adds the elapsed time to DateTime.MinValue and reads the calendar fields back,
        /// subtracting 1 from year, month and day because those start at 1. Elapsed 40 days gives
        /// 0001-02-10, shown as 1 Monat 9 Tage, since the first month counts as 31 days.
        /// </summary>
        private void ZeigeLaufzeit()
        {
            var ts = (DateTime.MinValue + (DateTime.UtcNow - Start));
            int jahre = ts.Year - 1, monate = ts.Month - 1, tage = ts.Day - 1, std = ts.Hour, minuten = ts.Minute, sekunden = ts.Second;
            string txt = "";
            // Once a larger unit has been written, every smaller unit follows even when zero: 1 h
            // 0 min 5 s becomes "1 Stunde 0 Minuten 5 Sekunden ", with a trailing space; an
            // elapsed time under one second yields an empty label.
            bool dazu = false;
            if (jahre > 0 | dazu)
            {
                txt += jahre + " Jahr" + (jahre != 1 ? "e " : " ");
                dazu = true;
            }
            if (monate > 0 | dazu)
            {
                txt += monate + " Monat" + (monate != 1 ? "e " : " ");
                dazu = true;
            };
            if (tage > 0 | dazu)
            {
                txt += tage + " Tag" + (tage != 1 ? "e " : " ");
                dazu = true;
            };
            if (std > 0 | dazu)
            {
                txt += std + " Stunde" + (std != 1 ? "n " : " ");
                dazu = true;
            };
            if (minuten > 0 | dazu)
            {
                txt += minuten + " Minute" + (minuten != 1 ? "n " : " ");
                dazu = true;
            };
            if (sekunden > 0 | dazu)
            {
                txt += sekunden + " Sekunde" + (sekunden != 1 ? "n " : " ");
            };
            aktiv_seit.Content = txt;
        }

        /// <summary>
        /// Called on the worker thread, but the whole body is marshalled back with
        /// Dispatcher.Invoke because it reads into and writes WPF controls.
        /// </summary>
        private void ZeigeDatenstand()
        {
            Dispatcher.Invoke(() =>
            {
                letzter_fehler_fehler.Text = Option.LeseOption($"{LorreTia.Settings.ModulKennungOptionen}.LetzterLog", "eintrag", "");
                string dt = "kein Fehler bekannt";
                try
                {
                    // When the stored time is the text "kein Fehler bekannt" (the default, or
                    // after Button_Click_2), Parse throws, the empty catch swallows it and the
                    // header keeps that text instead of a date.
                    DateTime dt1 = DateTime.Parse(Option.LeseOption($"{LorreTia.Settings.ModulKennungOptionen}.LetzterLog", "zeit", "kein Fehler bekannt"));
                    // The stored time is converted to local time before formatting as dd.MM.yyyy
                    // HH:mm:ss.
                    dt1 = dt1.ToLocalTime();
                    dt = dt1.ToString("dd.MM.yyyy HH:mm:ss");
                }
                catch { }
                group_letzer_fehler.Header = "Letzter Fehler ( " + dt + " )";
            });
        }

        /// <summary>
        /// Fills the recipient combo box from y42.gruppen, one item per row, with the group name as
        /// content and the id as an int Tag; SpeichereEinstellungen later casts that Tag back to
        /// int.
        /// </summary>
        private void HoleEmpfaenger()
        {
            using (var conn = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (var comm = new Npgsql.NpgsqlCommand("select id, name from y42.gruppen", conn))
                using (var r = comm.ExecuteReader())
                    while (r.Read())
                    {
                        empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem() { Content = r["name"], Tag = Convert.ToInt32(r["id"].ToString()) });

                    }
                // Preselects the first group so a selection exists even when no stored recipient
                // matches later.
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies the stored settings into the controls; it depends on HoleEmpfaenger having run
        /// first.
        /// </summary>
        private void InitEinstellungen()
        {
            var empfaenger = LorreTia.Settings.EmpfaengerBenachrichtigungen;
            foreach (ComboBoxItem ci in empfaenger_benachrichtigungen.Items)
            {
                // Tag and stored id are compared as strings. When no item matches, the loop ends
                // without a change and the first group stays selected.
                if (ci.Tag.ToString() == empfaenger.ToString())
                    { empfaenger_benachrichtigungen.SelectedItem = ci; break; }
            }

            artikeldaten_host.Text = LorreTia.Settings.ArtikelFTPHost;
            artikeldaten_port.Value = LorreTia.Settings.ArtikelFTPPort.Value;
            artikeldaten_username.Text = LorreTia.Settings.ArtikelFTPUserName;
            artikeldaten_pwd.Password = LorreTia.Settings.ArtikelFTPPwd;
            artikeldaten_verzeichnis.Text = LorreTia.Settings.ArtikelVerzeichnis;
            FTPTools.FuelleComboBoxMitProtokollen(artikeldaten_protokoll, LorreTia.Settings.ArtikelFTPTyp);

            bestelldaten_host.Text = LorreTia.Settings.BestellungFTPHost;
            bestelldaten_port.Value = LorreTia.Settings.BestellungFTPPort.Value;
            bestelldaten_username.Text = LorreTia.Settings.BestellungFTPUserName;
            bestelldaten_pwd.Password = LorreTia.Settings.BestellungFTPPwd;
            FTPTools.FuelleComboBoxMitProtokollen(bestelldaten_protokoll, LorreTia.Settings.BestellungFTPTyp);
            bestelldaten_verzeichnis.Text = LorreTia.Settings.BestellungVerzeichnis;

            timer_artikeldaten.Value = LorreTia.Settings.TimerExportArtikel;
            timer_bestellimport.Value = LorreTia.Settings.TimerImportBestellungen;
        }

        /// <summary>
        /// Shows the wait overlay, then waits 200 ms before saving, so the dispatcher can render
        /// the overlay before the connection tests block the UI thread. ContinueWith runs on a
        /// thread-pool thread, hence Dispatcher.Invoke back to the UI.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;
            bitte_warten.Visibility = Visibility.Visible;

            Task.Delay(200).ContinueWith(_ =>
            Dispatcher.Invoke(() =>
            {
                SpeichereEinstellungen();
            }));
        }


        /// <summary>
        /// Tests the article server first, then the order server, and writes all settings only
        /// after both tests pass. Any early return still hides the overlay through the finally
        /// block.
        /// </summary>
        private void SpeichereEinstellungen()
        {
            try
            {
                //ftp-verbindung testen
                var artikeldaten_host_ = artikeldaten_host.Text;
                var artikeldaten_port_ = artikeldaten_port.Value;
                var artikeldaten_username_ = artikeldaten_username.Text;
                var artikeldaten_pwd_ = artikeldaten_pwd.Password;
                var artikeldaten_protokoll_ = FTPTools.HoleProtokollAuswahl(artikeldaten_protokoll);
                var artikeldaten_verzeichnis_ = artikeldaten_verzeichnis.Text;

                // The connection test runs only when a username or password is entered; with both
                // blank, protocol and port are saved exactly as selected, untested.
                if ((!string.IsNullOrWhiteSpace(artikeldaten_username_)) || (!string.IsNullOrWhiteSpace(artikeldaten_pwd_)))
                {
                    // One option set per candidate protocol, with default ports 22 for SFTP and 21
                    // for both FTP variants; a non-zero port entered by the user replaces the
                    // default in all three.
                    var s_sftp = new SessionOptions
                    {
                        Protocol = Protocol.Sftp,
                        HostName = artikeldaten_host_,
                        PortNumber = 22,
                        UserName = artikeldaten_username_,
                        Password = artikeldaten_pwd_,
                        GiveUpSecurityAndAcceptAnySshHostKey = true,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    var s_ftps = new SessionOptions
                    {
                        Protocol = Protocol.Ftp,
                        FtpSecure = FtpSecure.ExplicitTls,
                        HostName = artikeldaten_host_,
                        PortNumber = 21,
                        UserName = artikeldaten_username_,
                        Password = artikeldaten_pwd_,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    var s_ftp = new SessionOptions
                    {
                        Protocol = Protocol.Ftp,
                        FtpSecure = FtpSecure.None,
                        HostName = artikeldaten_host_,
                        PortNumber = 21,
                        UserName = artikeldaten_username_,
                        Password = artikeldaten_pwd_,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    if (artikeldaten_port_ != 0)
                    {
                        s_sftp.PortNumber = Convert.ToInt32(artikeldaten_port_);
                        s_ftps.PortNumber = Convert.ToInt32(artikeldaten_port_);
                        s_ftp.PortNumber = Convert.ToInt32(artikeldaten_port_);
                    }
                    string error = "";

                    // Probes run in the order SFTP, FTPS, plain FTP on one Session, closing it
                    // after each success. A successful probe replaces the selection with the
                    // concrete protocol, so no later block matches. SFTP, FTPS and FTP each test
                    // only themselves. AUTO_SICHER tries SFTP, then FTPS. AUTO_UNSICHER also falls
                    // back to plain FTP.
                    using (var session = new Session())
                    {
                        if (artikeldaten_protokoll_ == FTPTools.SFTP || artikeldaten_protokoll_ == FTPTools.AUTO_SICHER || artikeldaten_protokoll_ == FTPTools.AUTO_UNSICHER)
                        {
                            try
                            {
                                session.Open(s_sftp);
                                if (session.Opened)
                                {
                                    session.Close();
                                    artikeldaten_protokoll_ = FTPTools.SFTP;
                                    // Storing the probed port turns an entered 0 into the default.
                                    // Example: AUTO_UNSICHER, port 0, SFTP fails, FTPS connects:
                                    // FTPS with port 21 is saved.
                                    artikeldaten_port_ = s_sftp.PortNumber;
                                }
                                else throw new Exception();
                            }
                            catch (Exception caught)
                            {
                                // error keeps the message of the last failed probe for the dialog
                                // below. For the automatic modes a failed SFTP probe only moves on
                                // to the next protocol.
                                error = caught.Message;
                                if (artikeldaten_protokoll_ == FTPTools.SFTP)
                                    artikeldaten_protokoll_ = FTPTools.UNKNOWN;
                            }
                        }
                        if (artikeldaten_protokoll_ == FTPTools.FTPS || artikeldaten_protokoll_ == FTPTools.AUTO_SICHER || artikeldaten_protokoll_ == FTPTools.AUTO_UNSICHER)
                        {
                            try
                            {
                                session.Open(s_ftps);
                                if (session.Opened)
                                {
                                    session.Close();
                                    artikeldaten_protokoll_ = FTPTools.FTPS;
                                    artikeldaten_port_ = s_ftps.PortNumber;
                                }
                                else throw new Exception();
                            }
                            catch (Exception caught)
                            {
                                error = caught.Message;
                                // AUTO_SICHER ends here when FTPS fails too, because it never
                                // falls back to unencrypted FTP.
                                if (artikeldaten_protokoll_ == FTPTools.FTPS || artikeldaten_protokoll_ == FTPTools.AUTO_SICHER)
                                    artikeldaten_protokoll_ = FTPTools.UNKNOWN;
                            }
                        }
                        if (artikeldaten_protokoll_ == FTPTools.FTP || artikeldaten_protokoll_ == FTPTools.AUTO_UNSICHER)
                        {
                            try
                            {
                                session.Open(s_ftp);
                                if (session.Opened)
                                {
                                    session.Close();
                                    artikeldaten_protokoll_ = FTPTools.FTP;
                                    artikeldaten_port_ = s_ftp.PortNumber;
                                }
                                else throw new Exception();
                            }
                            catch (Exception caught)
                            {
                                error = caught.Message;
                                // Plain FTP is the last candidate, so its failure always marks the
                                // test as failed.
                                artikeldaten_protokoll_ = FTPTools.UNKNOWN;
                            }
                        }
                    }

                    // On failure nothing is saved. SetzeFocus switches to the settings tab and
                    // focuses the host field, and the return still passes through finally.
                    if (artikeldaten_protokoll_ == FTPTools.UNKNOWN)
                    {
                        MessageBox.Show("Beim Versuch, mit den eingegebenen Zugangsdaten eine Verbindung zu dem FTP-SERVER aufzubauen ist ein Fehler aufgetreten.\n\nBitte überprüfen Sie Ihre Einstellungen\n\n" + error, "Fehler beim Verbindungsaufbau", MessageBoxButton.OK, MessageBoxImage.Error);
                        SetzeFocus(1, artikeldaten_host);
                        return;
                    }
                }

                //ftp-verbindung testen
                var bestelldaten_host_ = bestelldaten_host.Text;
                var bestelldaten_port_ = bestelldaten_port.Value;
                var bestelldaten_username_ = bestelldaten_username.Text;
                var bestelldaten_pwd_ = bestelldaten_pwd.Password;
                var bestelldaten_protokoll_ = FTPTools.HoleProtokollAuswahl(bestelldaten_protokoll);

                // Same probe sequence as for the article server, with the order credentials; these
                // catch blocks do not record an exception message.
                if ((!string.IsNullOrWhiteSpace(bestelldaten_username_)) || (!string.IsNullOrWhiteSpace(bestelldaten_pwd_)))
                {
                    var s_sftp = new SessionOptions
                    {
                        Protocol = Protocol.Sftp,
                        HostName = bestelldaten_host_,
                        PortNumber = 22,
                        UserName = bestelldaten_username_,
                        Password = bestelldaten_pwd_,
                        GiveUpSecurityAndAcceptAnySshHostKey = true,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    var s_ftps = new SessionOptions
                    {
                        Protocol = Protocol.Ftp,
                        FtpSecure = FtpSecure.ExplicitTls,
                        HostName = bestelldaten_host_,
                        PortNumber = 21,
                        UserName = bestelldaten_username_,
                        Password = bestelldaten_pwd_,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    var s_ftp = new SessionOptions
                    {
                        Protocol = Protocol.Ftp,
                        FtpSecure = FtpSecure.None,
                        HostName = bestelldaten_host_,
                        PortNumber = 21,
                        UserName = bestelldaten_username_,
                        Password = bestelldaten_pwd_,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    if (bestelldaten_port_ != 0)
                    {
                        s_sftp.PortNumber = Convert.ToInt32(bestelldaten_port_);
                        s_ftps.PortNumber = Convert.ToInt32(bestelldaten_port_);
                        s_ftp.PortNumber = Convert.ToInt32(bestelldaten_port_);
                    }

                    using (var session = new Session())
                    {
                        if (bestelldaten_protokoll_ == FTPTools.SFTP || bestelldaten_protokoll_ == FTPTools.AUTO_SICHER || bestelldaten_protokoll_ == FTPTools.AUTO_UNSICHER)
                        {
                            try
                            {
                                session.Open(s_sftp);
                                if (session.Opened)
                                {
                                    session.Close();
                                    bestelldaten_protokoll_ = FTPTools.SFTP;
                                    bestelldaten_port_ = s_sftp.PortNumber;
                                }
                                else throw new Exception();
                            }
                            catch
                            {
                                if (bestelldaten_protokoll_ == FTPTools.SFTP)
                                    bestelldaten_protokoll_ = FTPTools.UNKNOWN;
                            }
                        }
                        if (bestelldaten_protokoll_ == FTPTools.FTPS || bestelldaten_protokoll_ == FTPTools.AUTO_SICHER || bestelldaten_protokoll_ == FTPTools.AUTO_UNSICHER)
                        {
                            try
                            {
                                session.Open(s_ftps);
                                if (session.Opened)
                                {
                                    session.Close();
                                    bestelldaten_protokoll_ = FTPTools.FTPS;
                                    bestelldaten_port_ = s_ftps.PortNumber;
                                }
                                else throw new Exception();
                            }
                            catch
                            {
                                if (bestelldaten_protokoll_ == FTPTools.FTPS || bestelldaten_protokoll_ == FTPTools.AUTO_SICHER)
                                    bestelldaten_protokoll_ = FTPTools.UNKNOWN;
                            }
                        }
                        if (bestelldaten_protokoll_ == FTPTools.FTP || bestelldaten_protokoll_ == FTPTools.AUTO_UNSICHER)
                        {
                            try
                            {
                                session.Open(s_ftp);
                                if (session.Opened)
                                {
                                    session.Close();
                                    bestelldaten_protokoll_ = FTPTools.FTP;
                                    bestelldaten_port_ = s_ftp.PortNumber;
                                }
                                else throw new Exception();
                            }
                            catch
                            {
                                bestelldaten_protokoll_ = FTPTools.UNKNOWN;
                            }
                        }
                    }

                    if (bestelldaten_protokoll_ == FTPTools.UNKNOWN)
                    {
                        MessageBox.Show("Beim Versuch, mit den eingegebenen Zugangsdaten eine Verbindung zu Ihrem Internet-Server aufzubauen ist ein Fehler aufgetreten.\n\nBitte überprüfen Sie Ihre Einstellungen", "Fehler beim Verbindungsaufbau", MessageBoxButton.OK, MessageBoxImage.Error);
                        SetzeFocus(1, bestelldaten_host);
                        return;
                    };
                }

                // Cast relies on the Tag holding the int that HoleEmpfaenger put there and on an
                // item being selected.
                LorreTia.Settings.EmpfaengerBenachrichtigungen = (int)((ComboBoxItem)empfaenger_benachrichtigungen.SelectedItem).Tag;
                LorreTia.Settings.ArtikelFTPHost = artikeldaten_host_;
                // Port and protocol here are the values the probe settled on, not necessarily what
                // was typed or selected.
                LorreTia.Settings.ArtikelFTPPort = Convert.ToInt32(artikeldaten_port_);
                LorreTia.Settings.ArtikelFTPUserName = artikeldaten_username_;
                LorreTia.Settings.ArtikelFTPPwd = artikeldaten_pwd_;
                LorreTia.Settings.ArtikelFTPTyp = artikeldaten_protokoll_;
                LorreTia.Settings.ArtikelVerzeichnis = artikeldaten_verzeichnis_;

                LorreTia.Settings.BestellungFTPHost = bestelldaten_host_;
                LorreTia.Settings.BestellungFTPPort = Convert.ToInt32(bestelldaten_port_);
                LorreTia.Settings.BestellungFTPUserName = bestelldaten_username_;
                LorreTia.Settings.BestellungFTPPwd = bestelldaten_pwd_;
                LorreTia.Settings.BestellungFTPTyp = bestelldaten_protokoll_;
                LorreTia.Settings.BestellungVerzeichnis = bestelldaten_verzeichnis.Text;

                LorreTia.Settings.TimerExportArtikel = Convert.ToInt32(timer_artikeldaten.Value);

                LorreTia.Settings.TimerImportBestellungen = Convert.ToInt32(timer_bestellimport.Value);

                // The window closes before the first-setup flag is set, so the completion dialog
                // appears after this window is gone.
                Close();
                // Only the first successful save marks the setup as initialized and shows the
                // completion dialog; later saves skip this block.
                if (!LorreTia.Settings.IstInitialisiert)
                {
                    LorreTia.Settings.IstInitialisiert = true;

                    var msg = new MsgDialoge.FertigEingerichtet();
                    msg.ShowDialog();
                }
            }
            finally
            {
                bitte_warten.Visibility = Visibility.Hidden;
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Admin-only and needs a confirmation. It resets zaltetix_stand to 1990-01-01 for every
        /// article row of the marketplace that ShopConnectorMarktplatz returns.
        /// </summary>
        private void Button_NeuUebertragen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;
            if (MessageBox.Show("SÄMTLICHE Artikel erneut übertragen?", "Daten neu übertragen", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No) return;
            using (var conn = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                var mp = BrateBex.Tools.ShopConnectorMarktplatz();
                if (mp != null)
                {
                    // The table name holds the marketplace id padded to five digits, e.g. id 42
                    // gives mpm.marktplaetze_matching_00042. It is interpolated because a table
                    // name cannot be a SQL parameter; the id in the WHERE clause is bound as @idm.
                    string tbl = $"mpm.marktplaetze_matching_{mp.Id:00000}";
                    using (var cmm = new Npgsql.NpgsqlCommand($"update {tbl} set zaltetix_stand = '1990-01-01' where id_marktplatz = @idm and zaltetix_typ = 'artikel'", conn))
                    {
                        cmm.Parameters.AddWithValue("@idm", mp.Id);
                        cmm.ExecuteNonQuery();
                    }
                    MessageBox.Show("Sämtliche Artikeldaten werden erneut übertragen.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Reached only when no marketplace was found; no rows are changed.
                MessageBox.Show("Beim Versuch, das Übertragen der Artikel erneut zu veranlassen, ist leider ein Fehler aufgetreten.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            var sc = new Script();
            sc.ShowDialog();
        }

        /// <summary>
        /// Chooses the help topic for the outer tab: 0 and any other index pick informationen, 2
        /// picks administration, and 1 leaves it to the inner settings tab handler.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (tabControl.SelectedIndex)
            {
                case 0:
                default:
                    HilfeDatei = "informationen";
                    break;
                case 1:
                    break;
                case 2:
                    HilfeDatei = "administration";
                    break;
            }
        }

        private void Tabcontrol_einstellungen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The settings sub-tabs change the help topic only while the outer settings tab is
            // selected: 1 is autorisierung, 2 is intervalle, and every other index is
            // benachrichtigungen.
            if (tabControl.SelectedIndex == 1)
            {
                switch (tabcontrol_einstellungen.SelectedIndex)
                {
                    case 1:
                        HilfeDatei = "einstellungen-autorisierung"; break;
                    case 2:
                        HilfeDatei = "einstellungen-intervalle"; break;
                    default:
                        HilfeDatei = "einstellungen-benachrichtigungen"; break;
                }
            }
        }

        /// <summary>
        /// Switches tabs after 100 ms and focuses after 200 ms, so the tab content is shown before
        /// Focus is called. Both continuations run on pool threads and are marshalled to the UI
        /// through Dispatcher.Invoke.
        /// </summary>
        private void SetzeFocus(int tabIndex, TextBox obj)
        {
            Task.Delay(100).ContinueWith(_ =>
            Dispatcher.Invoke(() =>
            {
                this.tabControl.SelectedIndex = tabIndex;
            }));

            Task.Delay(200).ContinueWith(_ =>
            Dispatcher.Invoke(() =>
            {
                obj.Focus();
            }));
        }

        /// <summary>
        /// Resets the stored last error. The time entry gets text that DateTime.Parse rejects, so
        /// ZeigeDatenstand falls back to "kein Fehler bekannt". The display changes only at the
        /// next refresh, within 30 seconds while visible.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            Option.SchreibeOption($"{LorreTia.Settings.ModulKennungOptionen}.LetzterLog", "eintrag", "");
            Option.SchreibeOption($"{LorreTia.Settings.ModulKennungOptionen}.LetzterLog", "zeit", "kein Fehler bekannt");
            MessageBox.Show("Der letzte Fehler wurde gelöscht. Er wird in wenigen Sekunden in der Anzeige verschwinden.", "Fehler löschen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
