/*
 * Shows the shop connector's article and order counters and the times of the last import and
 * export, all read from stored options. ZeigeInfo fills the labels once at construction and then
 * every five seconds. A separate 30-second timer restarts the background worker whenever it is
 * idle. Both are dispatcher timers, so their ticks run on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using brideTor;

namespace GenerischerConnectorFuerShops.HauptDialog
{
	public partial class Info : UserControl
	{
		private System.ComponentModel.BackgroundWorker Worker { get; set; } = new System.ComponentModel.BackgroundWorker();

		private readonly System.Windows.Threading.DispatcherTimer timerWorker = new System.Windows.Threading.DispatcherTimer();

		public Info()
		{
			InitializeComponent();

			// In the designer no worker or timers are started, so the control renders without
			// them.
			if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
				return;

			Worker.DoWork += Worker_DoWorkAsync;

			Worker.RunWorkerAsync();

			timerWorker.Tick += DispatcherTimer_Tick;
			timerWorker.Interval = new TimeSpan(0, 0, 30);
			timerWorker.Start();

			// This timer is only a local variable, but a started DispatcherTimer is held by the
			// dispatcher and keeps ticking after the constructor returns.
			System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
			timer.Tick += DispatcherUpdateInfo_Tick;
			timer.Interval = new TimeSpan(0, 0, 5);
			timer.Start();

			ZeigeInfo();
		}

		private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
		{
			ZeigeInfo();
		}

		private void ZeigeInfo()
		{
			// Each count option defaults to "0" when unset and is shown with the current culture's
			// group separators, so a stored 1234567 appears as 1.234.567 under German settings.
			artikel_anz.Content = (Convert.ToInt64(Option.LeseOption(LorreTia.Settings.ModulKennungOptionen + ".ExportArtikelFeed.ArtikelAnz", "0"))).ToString("N0");

			imp_b_g.Content = (Convert.ToInt64(Option.LeseOption(LorreTia.Settings.ModulKennungOptionen + ".BestellungenImport.Gesamt", "0"))).ToString("N0");
			imp_b_s.Content = (Convert.ToInt64(Option.LeseOption(LorreTia.Settings.ModulKennungOptionen + ".BestellungenImport.Start", "0"))).ToString("N0");

			string imp_b_z_text = Option.LeseOption(LorreTia.Settings.ModulKennungOptionen + ".BestellungenImport.Stand", "---");
			// "---" means no time is stored; any other value is parsed, converted to local time (a
			// string without zone information counts as UTC) and shown as date and time on two
			// lines.
			if (imp_b_z_text != "---")
			{
				DateTime dt = DateTime.Parse(imp_b_z_text);
				DateTime lt = dt.ToLocalTime();
				imp_b_z_text = lt.ToString("dd.MM.yyyy\nHH:mm:ss");
			}
			imp_b_z.Content = imp_b_z_text;

			exp_a_g.Content = (Convert.ToInt64(Option.LeseOption(LorreTia.Settings.ModulKennungOptionen + ".ExportArtikelFeed.Gesamt", "0"))).ToString("N0");
			exp_a_s.Content = (Convert.ToInt64(Option.LeseOption(LorreTia.Settings.ModulKennungOptionen + ".ExportArtikelFeed.Start", "0"))).ToString("N0");

			string exp_a_z_text = Option.LeseOption(LorreTia.Settings.ModulKennungOptionen + ".ExportArtikelFeed.Stand", "---");
			if (exp_a_z_text != "---")
			{
				DateTime dt = DateTime.Parse(exp_a_z_text);
				DateTime lt = dt.ToLocalTime();
				exp_a_z_text = lt.ToString("dd.MM.yyyy\nHH:mm:ss");
			}
			exp_a_z.Content = exp_a_z_text;
		}
		private void DispatcherTimer_Tick(object sender, EventArgs e)
		{
			// The worker is restarted only after its previous run has finished, because
			// RunWorkerAsync throws while the worker is busy.
			if (Worker.IsBusy == false)
				Worker.RunWorkerAsync();
		}

		/// <summary>
		/// Worker
		/// </summary>
		private void Worker_DoWorkAsync(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
		}


	}
}
