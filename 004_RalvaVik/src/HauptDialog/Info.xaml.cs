/*
 * Shows import counters kept in this module's ArtikelBestand options: the total and start counts
 * as N0-formatted numbers and the time of the last run. UpdateGui runs once in the constructor and
 * then on a 30-second DispatcherTimer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using brideTor;
using RalvaVik.WELRAVIOSettings;

namespace RalvaVik.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für Info.xaml
    /// </summary>
    public partial class Info : UserControl
    {
        public Info()
        {
            InitializeComponent();
            UpdateGui();

            var timer = new DispatcherTimer();
            timer.Tick += new EventHandler(DispatcherUpdateInfo_Tick);
            timer.Interval = new TimeSpan(0, 0, 30);
            timer.Start();
        }

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateGui();
        }

        private void UpdateGui()
        {
            ZeigeImports();
            ZeigeAnzahl();
        }

        /// <summary>
        /// A stored time is parsed and shown in local time, split over two lines; the default "---"
        /// is shown unchanged and never parsed.
        /// </summary>
        private void ZeigeImports()
        {
            imp_b_g.Content = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "gesamt", "0")).ToString("N0");
            imp_b_s.Content = Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "start", "0")).ToString("N0");
            string uhrzeit = Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelBestand", "zeit", "---");
            if (uhrzeit != "---")
            {
                var zeit = DateTime.Parse(uhrzeit);
                uhrzeit = zeit.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            imp_b_z.Content = uhrzeit;
        }

        private void ZeigeAnzahl()
        {
        }
    }
}
