/*
 * Shows a wait window that the user cannot close while a computer update runs. A hook on the
 * native window grays out Close in the system menu each time the window is shown, and it swallows
 * WM_CLOSE while allowClosing is false.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace WartungsModul.Fenster
{
    public partial class ComputerUpdate : Window
    {
        /// <summary>
        /// While false, the hook marks WM_CLOSE as handled, so Alt+F4 and the title-bar button do
        /// not close the window.
        /// </summary>
        private bool allowClosing = false;

        public ComputerUpdate()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The native HWND exists only from OnSourceInitialized onward, so the hook cannot be
            // added in the constructor.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(HwndSourceHook);
            }
        }
        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_SHOWWINDOW:
                    {
                        // Graying SC_CLOSE in the system menu also disables the close button in
                        // the title bar.
                        IntPtr hSysMenu = GetSystemMenu(hwnd, false);
                        if (hSysMenu != IntPtr.Zero)
                        {
                            EnableMenuItem(hSysMenu, SC_CLOSE, MF_GRAYED);
                        }
                    }
                    break;

                case WM_CLOSE:
                    {
                        if (!allowClosing) handled = true;
                    }
                    break;
            }
            // Other messages pass on unchanged because handled stays false for them.
            return IntPtr.Zero;
        }


        #region WM_SHOWWINDOW
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint SC_CLOSE = 0xF060;
        // Window Message Constants
        private const int WM_SHOWWINDOW = 24;
        private const int WM_CLOSE = 16;

        #endregion
    }
}
