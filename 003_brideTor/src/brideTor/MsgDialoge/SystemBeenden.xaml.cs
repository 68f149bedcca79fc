/*
 * Shows a window that cannot be closed by the user and lists the computers that still have
 * recently pinging modules. The window closes itself as soon as that list is empty. The
 * constructor loads the list once and starts a two-second timer that reloads it until allowClosing
 * is set; ZeigeComputer sets that flag right before calling Close. A window hook swallows WM_CLOSE
 * while the flag is false and greys out the close entry of the system menu, so an empty list is
 * the only way out.
 */
using Npgsql;
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für SystemBeenden.xaml
    /// </summary>
    public partial class SystemBeenden : Window
    {
        /// <summary>
        /// Set only when the query returns no rows; it lets WM_CLOSE through the hook and stops the
        /// timer on its next tick.
        /// </summary>
        private bool allowClosing;

        [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")] private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint SC_CLOSE = 0x0000F060;
        private const int WM_SHOWWINDOW = 0x00000018;
        private const int WM_CLOSE = 0x00000010;

        /// <summary>
        /// When true, modules of the current computer or the current user are left out of the
        /// query.
        /// </summary>
        private readonly bool ignoreOwn = true;

        public SystemBeenden(bool ignoreOwn)
        {
            this.ignoreOwn = ignoreOwn;

            InitializeComponent();

            DispatcherTimer ping_panel_aktualisieren = new DispatcherTimer();
            ping_panel_aktualisieren.Tick += new EventHandler(DispatcherTimer_Tick);
            ping_panel_aktualisieren.Interval = new TimeSpan(0, 0, 2);
            ping_panel_aktualisieren.Start();

            ZeigeComputer();
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (allowClosing)
            {
                ((DispatcherTimer)sender).Stop();
                return;
            }

            ZeigeComputer();
        }

        private void ZeigeComputer()
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                DataTable table = new DataTable();

                // A computer is listed when at least one of its modules pinged within the last
                // minute, measured against y42.utc_now(); distinct keeps one row per computer
                // name.
                string sql = "select distinct c.name from y42.computer c, y42.module m " +
                    "where (c.id = m.id_computer) AND (m.ping >= (y42.utc_now() + interval '-1 minute'))";

                if (ignoreOwn)
                {
                    // A module row drops out if either its computer or its user matches, e.g.
                    // another computer used by the current user is not listed.
                    sql += " and (id_computer != @idc) and (id_benutzer != @idb)";
                }

                using (var command = new NpgsqlCommand(sql, conn))
                {
                    // Parameters are added only together with the clause that refers to them.
                    if (ignoreOwn)
                    {
                        command.Parameters.AddWithValue("@idc", AktComputer.Id);
                        command.Parameters.AddWithValue("@idb", AktBenutzer.Id);
                    }

                    using (var adapter = new NpgsqlDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }

                dataGrid_Computer.ItemsSource = table.DefaultView;

                if (table.Rows.Count == 0)
                {
                    // Set before Close so that the hook does not swallow the resulting close.
                    allowClosing = true;

                    this.Close();
                }
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null)
            {
                hwndSource.AddHook(HwndSourceHook);
            }
        }

        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_CLOSE:
                    if (!allowClosing)
                    {
                        // Marking the message handled stops WPF from processing it, so the window
                        // stays open.
                        handled = true;
                    }
                    break;
                case WM_SHOWWINDOW:
                    // Greys out the close item each time the window is shown, so it cannot be
                    // chosen from the system menu.
                    IntPtr hMenu = GetSystemMenu(hwnd, false);
                    if (hMenu != IntPtr.Zero)
                    {
                        EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                    }
                    break;
            }
            return IntPtr.Zero;
        }
    }
}
