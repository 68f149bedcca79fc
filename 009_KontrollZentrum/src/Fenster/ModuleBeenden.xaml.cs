/*
 * Lists the modules that the current user still has running on the current computer, leaving out
 * KontrollZentrum.exe itself. The window stays open until none are left. A two-second
 * DispatcherTimer repeats the query, and when it comes back empty the window sets allowClosing and
 * closes itself. Until then, a window hook swallows WM_CLOSE and greys out the Close entry of the
 * system menu whenever the window is shown, so the user cannot dismiss it.
 */
using Npgsql;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using brideTor;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace KontrollZentrum.Fenster
{
  /// <summary>
  /// Interaktionslogik für ModuleBeenden.xaml
  /// </summary>
  public partial class ModuleBeenden : FensterMitHilfe
  {
    /// <summary>
    /// This flag is set only in ZeigeModule once no modules remain, and the hook reads it to decide
    /// whether a close may go through.
    /// </summary>
    private bool allowClosing = false;

    [DllImport("user32.dll")]
    static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
    [DllImport("user32.dll")]
    static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    private const uint MF_BYCOMMAND = 0x00000000;
    private const uint MF_GRAYED = 0x00000001;
    private const uint SC_CLOSE = 0xF060;
    private const int WM_SHOWWINDOW = 0x00000018;
    private const int WM_CLOSE = 0x0010;

    public ModuleBeenden()
    {
      this.Handbuch = "admin";
      this.HilfeDatei = "module-beenden";

      InitializeComponent();

      DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
      dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
      dispatcherTimer.Interval = new TimeSpan(0, 0, 2);
      // Stopping the timer on Closed prevents further ticks, which would query again and call
      // Close on a closed window.
      this.Closed += (s, a) => dispatcherTimer.Stop();
      dispatcherTimer.Start();

      // The first query runs at once instead of waiting for the first two-second tick.
      ZeigeModule();
    }

    private void DispatcherTimer_Tick(object sender, EventArgs e)
    {
      ZeigeModule();
    }

    private void ZeigeModule()
    {
      using (NpgsqlConnection con = new NpgsqlConnection(DB.ConnectionString))
      {
        con.Open();

        DataTable dt = new DataTable();
        // A module counts as running if its ping is at most one minute old. DISTINCT lists each
        // module name once, and UPPER makes the comparison with the own exe name ignore case.
        using (NpgsqlCommand command = new NpgsqlCommand("select distinct name_modul from y42.module where id_computer = @idc AND id_benutzer = @idb AND ping >= (y42.utc_now() + interval '-1 minute') AND UPPER(name_exe) != 'KONTROLLZENTRUM.EXE'", con))
        {
          command.Parameters.AddWithValue("@idc", AktComputer.Id);
          command.Parameters.AddWithValue("@idb", AktBenutzer.Id);
          using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(command))
            da.Fill(dt);
        }

        dataGrid_Module.ItemsSource = dt.DefaultView; 


        if (dt.Rows.Count == 0)
        {
          // The flag must be set before Close, because the hook marks WM_CLOSE as handled while it
          // is false.
          this.allowClosing = true;
          this.Close();
        }
      }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);

      // The hook can only be attached once the window has its native handle, which is why this
      // happens in OnSourceInitialized and not in the constructor.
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
          if (!this.allowClosing)
          {
            handled = true; // Der Schließen-Vorgang wird abgefangen
          }
          break;
        case WM_SHOWWINDOW:
          // Adressieren des Systemmenüs des Fensters
          IntPtr hMenu = GetSystemMenu(hwnd, false);
          if (hMenu != IntPtr.Zero)
          {
            // Deaktiviert den Menüeintrag, um den Button im Systemmenü zu deaktivieren
            EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
          }
          break;
      }
      return IntPtr.Zero;
    }
  }
}
