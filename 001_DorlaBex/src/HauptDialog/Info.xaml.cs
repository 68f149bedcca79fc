/*
 * Shows brand, supplier and article counts and import figures for the current module, with the
 * database counting and the display linked only through stored options. A BackgroundWorker counts
 * rows in PostgreSQL and writes each count as an option, and a 30-second timer restarts it
 * whenever it is idle. A separate 5-second timer reads those options on the UI thread and puts
 * them into the labels. It also reads import totals and times, which this class never writes. So
 * the display can trail the database by up to one worker run plus one display tick.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Npgsql;
using brideTor;
using DorlaBex.BCSettings;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace DorlaBex.HauptDialog
{
    /// <summary>
    /// Interaction logic for Info.xaml
    /// </summary>
    public partial class Info : UserControl
    {

        /// <summary>
        /// Runs Worker_DoWorkAsync off the UI thread, and only one run can be active at a time.
        /// </summary>
        BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        readonly DispatcherTimer timerWorker = new DispatcherTimer();


        /// <summary>
        /// Erstellt ein neues Objekt dieser Klasse.
        /// </summary>
        public Info()
        {
            InitializeComponent();

            // In the designer nothing below runs, so there is no database access, no timer and no
            // option read there.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            Worker.DoWork += Worker_DoWorkAsync;
            // The first count starts at once instead of waiting for the first 30-second tick.
            Worker.RunWorkerAsync();

            // Starte das Hintergrundupdate der Anzeige alle 30s
            timerWorker.Tick += DispatcherTimer_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 30);
            timerWorker.Start();

            // Starte das Anzeigeupdate alle 5s
            var timer = new DispatcherTimer();
            // The local timer keeps ticking after the constructor returns, because a started
            // DispatcherTimer is held by its dispatcher.
            timer.Tick += DispatcherUpdateInfo_Tick;
            timer.Interval = new TimeSpan(0, 0, 5);
            timer.Start();

            // Fills the labels at once from stored options, so the first values come from an
            // earlier worker run or the defaults, not from the run just started.
            ZeigeInfo();
        }

        /// <summary>
        /// Update der Anzeige
        /// </summary>
        /// <param name="sender">ignore</param>
        /// <param name="e">ignore</param>
        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            ZeigeInfo();
        }

        /// <summary>
        /// Zeigt alle Infos an
        /// </summary>
        private void ZeigeInfo()
        {
            // Zeige Artikel-Statistik an
            anz_marken.Content = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".Anzahl.Marken", "0")).ToString("N0");
            // Each count is read as text with the default "0" and shown with culture group
            // separators, so a stored "12345" appears as "12.345" under German settings; a
            // non-numeric value makes Convert.ToInt64 throw.
            anz_lieferanten.Content = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".Anzahl.Lieferanten", "0")).ToString("N0");
            anz_artikel.Content = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".Anzahl.Artikel", "0")).ToString("N0");

            // Kompletter Import
            imp_g_g.Content = Convert.ToInt64(Option.LeseOption($"{Settings.ModulKennungOptionen}.ArtikelImport.Komplett", "gesamt", "0")).ToString("N0");
            imp_g_s.Content = Convert.ToInt64(Option.LeseOption($"{Settings.ModulKennungOptionen}.ArtikelImport.Komplett", "start", "0")).ToString("N0");
            // The three-argument reads take an extra name ("gesamt", "start", "zeit") under the
            // same key, and "---" is the default when no time is stored.
            string zeit = Option.LeseOption($"{Settings.ModulKennungOptionen}.ArtikelImport.Komplett", "zeit", "---");
            if (zeit != "---")
            {
                // Parsed with the current culture; ToLocalTime treats a value without time zone
                // information as UTC, and the format puts the date and the time on two label
                // lines.
                var z = DateTime.Parse(zeit);
                zeit = z.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            imp_g_z.Content = zeit;

            // Update nach letztem Import
            imp_u_g.Content = Convert.ToInt64(Option.LeseOption($"{Settings.ModulKennungOptionen}.ArtikelImport.Update", "gesamt", "0")).ToString("N0");
            imp_u_s.Content = Convert.ToInt64(Option.LeseOption($"{Settings.ModulKennungOptionen}.ArtikelImport.Update", "start", "0")).ToString("N0");
            string updatezeit = Option.LeseOption($"{Settings.ModulKennungOptionen}.ArtikelImport.Update", "zeit", "---");
            if (updatezeit != "---")
            {
                updatezeit = DateTime.Parse(updatezeit).ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            imp_u_z.Content = updatezeit;
        }

        /// <summary>
        /// Für ein regelmäßiges ausführen
        /// </summary>
        /// <param name="sender">ignore</param>
        /// <param name="e">ignore</param>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws while a run is still active, so a tick during a slow count is
            // skipped and the next try comes 30 seconds later.
            if (Worker.IsBusy)
                return;

            Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Sucht die Anzahl der Daten aus
        /// </summary>
        /// <param name="sender">ignore</param>
        /// <param name="e">ignore</param>
        private void Worker_DoWorkAsync(object sender, DoWorkEventArgs e)
        {
            // Each run opens its own connection on the worker thread and disposes of it at the
            // end, including on the early returns below.
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                // Marken Anzahl laden
                using (NpgsqlCommand command = new NpgsqlCommand(
                    "select count(*) from std.marken where import_kennung = @kennung",
                    conn))
                {
                    // All three counts are limited to rows whose import_kennung equals this
                    // module's option prefix.
                    command.Parameters.AddWithValue("kennung", Settings.ModulKennungOptionen);
                    try
                    {
                        // PostgreSQL returns count(*) as bigint, and Convert.ToInt32 throws above
                        // Int32.MaxValue. That, or any query error, returns before the later
                        // counts, which keep their old stored values.
                        int i = Convert.ToInt32(command.ExecuteScalar());
                        // ZeigeInfo picks up this value on its next 5-second tick.
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".Anzahl.Marken", i.ToString());
                    }
                    catch
                    {
                        // ignore
                        return;
                    }
                }

                // Lieferanten Anzahl laden
                using (NpgsqlCommand command = new NpgsqlCommand(
                    "select count(*) from std.lieferanten where import_kennung = @kennung",
                    conn))
                {
                    command.Parameters.AddWithValue("kennung", Settings.ModulKennungOptionen);
                    try
                    {
                        int i = Convert.ToInt32(command.ExecuteScalar());
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".Anzahl.Lieferanten", i.ToString());
                    }
                    catch
                    {
                        // ignore
                        return;
                    }
                }

                // Artikel Anzahl laden
                using (NpgsqlCommand command = new NpgsqlCommand(
                    "select count(*) from std.artikel where import_kennung = @kennung",
                    conn))
                {
                    command.Parameters.AddWithValue("kennung", Settings.ModulKennungOptionen);
                    try
                    {
                        int i = Convert.ToInt32(command.ExecuteScalar());
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".Anzahl.Artikel", i.ToString());
                    }
                    catch
                    {
                        // ignore
                        return;
                    }
                }
            }
        }
    }
}
