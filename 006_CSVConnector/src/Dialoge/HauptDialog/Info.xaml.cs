/*
 * Shows, for the identifier in Allgemein.ModulKennungOptionen, how many brands, suppliers and
 * articles carry it in the database, plus the stored figures and time of the last complete
 * article, supplier and brand import read from options. The constructor fills the labels once,
 * then a DispatcherTimer repeats the refresh every 30 seconds. Each refresh runs the database
 * counts first and the option readouts second.
 */
using CSVConnector.CCSettings;
using Npgsql;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using brideTor;

namespace CSVConnector.Dialoge.HauptDialog
{
    public partial class Info : UserControl
    {

        public Info()
        {
            InitializeComponent();
            // Returning here keeps the XAML designer from opening a database connection or
            // starting the timer.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;
            UpdateGui();
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += DispatcherUpdateInfo_Tick;
            // DispatcherTimer ticks on the UI thread, so UpdateGui can set label content directly.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 30); //hh,mm,ss
            dispatcherTimer.Start();
        }

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateGui();
        }

        private void UpdateGui()
        {
            ZeigeAnzahl();
            ZeigeImports();
        }

        /// <summary>
        /// One connection serves three count queries in a fixed order: brands, suppliers, articles.
        /// A failing query returns at once, so the later counts are skipped and their labels keep
        /// old values; a failure on std.marken leaves all three labels unchanged. Open sits outside
        /// the try blocks, so a connection error propagates to the caller.
        /// </summary>
        private void ZeigeAnzahl()
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand("select count(*) from std.marken where import_kennung = @kennung", conn))
                {
                    // A null identifier is sent as DBNull; in SQL, import_kennung = NULL is never
                    // true, so the count is 0.
                    cmd.Parameters.AddWithValue("kennung", (object)Allgemein.ModulKennungOptionen ?? DBNull.Value);
                    try
                    {
                        Int32 anzahl = Convert.ToInt32(cmd.ExecuteScalar());
                        // count(*) is bigint in PostgreSQL; a result above Int32.MaxValue makes
                        // Convert.ToInt32 throw, which the catch turns into an early return. N0
                        // groups digits by current culture with no decimals.
                        anz_marken.Content = anzahl.ToString("N0");
                    }
                    catch
                    {
                        return;
                    }
                }

                using (NpgsqlCommand cmd = new NpgsqlCommand("select count(*) from std.lieferanten where import_kennung = @kennung", conn))
                {
                    cmd.Parameters.AddWithValue("kennung", (object)Allgemein.ModulKennungOptionen ?? DBNull.Value);
                    try
                    {
                        Int32 anzahl = Convert.ToInt32(cmd.ExecuteScalar());
                        anz_lieferanten.Content = anzahl.ToString("N0");
                    }
                    catch
                    {
                        return;
                    }
                }

                using (NpgsqlCommand cmd = new NpgsqlCommand("select count(*) from std.artikel where import_kennung = @kennung", conn))
                {
                    cmd.Parameters.AddWithValue("kennung", (object)Allgemein.ModulKennungOptionen ?? DBNull.Value);
                    try
                    {
                        Int32 anzahl = Convert.ToInt32(cmd.ExecuteScalar());
                        anz_artikel.Content = anzahl.ToString("N0");
                    }
                    catch
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads three option groups named by the identifier plus ".ArtikelImport.Komplett",
        /// ".LieferantenImport.Komplett" or ".MarkenImport.Komplett", each with gesamt and start
        /// (default "0") and zeit (default "---"). Nothing is caught here: a non-numeric gesamt or
        /// start, or an unparseable zeit, throws out of the method.
        /// </summary>
        private void ZeigeImports()
        {
            imp_a_g.Content = Convert.ToInt64((Option.LeseOption(Allgemein.ModulKennungOptionen + ".ArtikelImport.Komplett", "gesamt", "0"))).ToString("N0");
            imp_a_s.Content = Convert.ToInt64((Option.LeseOption(Allgemein.ModulKennungOptionen + ".ArtikelImport.Komplett", "start", "0"))).ToString("N0");
            string zeit = Option.LeseOption(Allgemein.ModulKennungOptionen + ".ArtikelImport.Komplett", "zeit", "---");
            // "---" marks a missing time and is shown as is; otherwise the text is parsed and
            // shown as date and time on two lines. A value parsed without offset has Kind
            // Unspecified, which ToLocalTime treats as UTC.
            if (zeit != "---")
            {
                DateTime dt = DateTime.Parse(zeit);
                zeit = dt.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            imp_a_z.Content = zeit;

            imp_l_g.Content = Convert.ToInt64((Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Komplett", "gesamt", "0"))).ToString("N0");
            imp_l_s.Content = Convert.ToInt64((Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Komplett", "start", "0"))).ToString("N0");
            zeit = Option.LeseOption(Allgemein.ModulKennungOptionen + ".LieferantenImport.Komplett", "zeit", "---");
            if (zeit != "---")
            {
                DateTime dt = DateTime.Parse(zeit);
                zeit = dt.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            imp_l_z.Content = zeit;

            imp_m_g.Content = Convert.ToInt64((Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Komplett", "gesamt", "0"))).ToString("N0");
            imp_m_s.Content = Convert.ToInt64((Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Komplett", "start", "0"))).ToString("N0");
            zeit = Option.LeseOption(Allgemein.ModulKennungOptionen + ".MarkenImport.Komplett", "zeit", "---");
            if (zeit != "---")
            {
                DateTime dt = DateTime.Parse(zeit);
                zeit = dt.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            imp_m_z.Content = zeit;
        }

    }
}
