/*
 * Shows article-sync figures read from stored options and counts of matched articles, article
 * images and brands read from PostgreSQL. The constructor fills the labels once and then repeats
 * the refresh every 30 seconds. Each refresh reads the sync options first and then the database
 * counts. The counts come from a per-marketplace matching table whose name is built from the
 * marketplace id found for the shop URL.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Npgsql;
using ShopwareConnector.SCSettings;
using ShopwareConnector.SCTools;
using brideTor;

namespace ShopwareConnector.HauptDialog
{
    public partial class Info
    {
        public Info()
        {
            InitializeComponent();

            // In the designer, skipping the rest avoids opening a database connection and starting
            // a timer.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            UpdateGui();

            // A DispatcherTimer raises Tick on the UI thread, so UpdateGui can set label contents
            // directly.
            var updateInfo = new System.Windows.Threading.DispatcherTimer();
            updateInfo.Tick += DispatcherUpdateInfo_Tick;
            updateInfo.Interval = new TimeSpan(0, 0, 30);
            updateInfo.Start();
        }

        void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateGui();
        }

        private void UpdateGui()
        {
            ZeigeSyncs();
            ZeigeAnzahl();
        }

        private void ZeigeSyncs()
        {
            // Options are strings and default to "0" when missing. "N0" adds group separators in
            // the current culture, so 1234567 becomes "1,234,567" under an English culture.
            syn_a_g.Content = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelSync.Gesamt", "0")).ToString("N0");
            syn_a_s.Content = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelSync.Start", "0")).ToString("N0");
            // "---" means no sync time is stored, and it is shown unchanged.
            var z = Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelSync.Stand", "---");
            if (z != "---")
            {
                var dz = DateTime.Parse(z);
                // The stored time is converted to local time, with the date on the first line and
                // the time on the second.
                z = dz.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            syn_a_z.Content = z;
        }

        private void ZeigeAnzahl()
        {
            // A new connection is opened for each refresh and disposed when the counts are done.
            using (var conMp = new NpgsqlConnection(DB.ConnectionString))
            {
                conMp.Open();

                // Tabellenname ermitteln
                var marktplatzId = 0;
                using (var myCommand = new NpgsqlCommand($"select id from std.marktplaetze where import_id = @url", conMp))
                {
                    try
                    {
                        myCommand.Parameters.AddWithValue("@url", Settings.ShopURL);
                        // If no row matches, ExecuteScalar gives null and Convert.ToInt32 turns it
                        // into 0. On any exception the method returns and the labels keep their
                        // previous values.
                        marktplatzId = Convert.ToInt32(myCommand.ExecuteScalar());
                    }
                    catch { return; }
                }

                // A table name cannot be a command parameter, so it is built from the integer id
                // padded to five digits. For example, id 42 gives
                // "mpm.marktplaetze_matching_00042".
                var tabelle = "mpm.marktplaetze_matching_" + marktplatzId.ToString("00000");

                // Only rows flagged im_marktplatz = 1 are counted. A failure here returns early
                // and skips the remaining counts as well.
                using (var myCommand = new NpgsqlCommand($"select count(*) from {tabelle} where zaltetix_typ='artikel' AND id_marktplatz = @id and im_marktplatz = 1", conMp))
                {
                    try
                    {
                        myCommand.Parameters.AddWithValue("@id", marktplatzId);
                        var anzArtikel = Convert.ToInt32(myCommand.ExecuteScalar());
                        anz_artikel.Content = anzArtikel.ToString("N0");
                    }
                    catch { return; }
                }

                using (var myCommand = new NpgsqlCommand($"select count(*) from {tabelle} where zaltetix_typ='artikelbild' AND id_marktplatz = @id and im_marktplatz = 1", conMp))
                {
                    try
                    {
                        myCommand.Parameters.AddWithValue("@id", marktplatzId);
                        var anzArtikelBilder = Convert.ToInt32(myCommand.ExecuteScalar());
                        anz_artikelbilder.Content = anzArtikelBilder.ToString("N0");
                    }
                    catch { return; }
                }
                using (var myCommand = new NpgsqlCommand($"select count(*) from {tabelle} where zaltetix_typ='marke' AND id_marktplatz = @id and im_marktplatz = 1", conMp))
                {
                    try
                    {
                        myCommand.Parameters.AddWithValue("@id", marktplatzId);
                        var anzMarken = Convert.ToInt32(myCommand.ExecuteScalar());
                        anz_marken.Content = anzMarken.ToString("N0");
                    }
                    catch { return; }
                }
            }

        }


    }
}
