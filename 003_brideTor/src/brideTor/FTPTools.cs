using System;
using System.Windows.Controls;

namespace brideTor
{
    /// <summary>
    /// Maps FTP transfer protocol choices to integer codes and binds them to a WPF ComboBox. Each
    /// item's Tag carries one of the constants below, which is how a selection travels from the UI
    /// back to the caller.
    /// </summary>
    public static class FTPTools
    {
        public const int UNKNOWN = 0;
        public const int FTP = 1;
        public const int FTPS = 2;
        public const int SFTP = 3;
        public const int AUTO_SICHER = 1000;
        public const int AUTO_UNSICHER = 1001;

        /// <summary>
        /// Rebuilds the list and preselects the item whose Tag matches protokoll. Tags are compared
        /// as strings. A code with no item, such as UNKNOWN (0), leaves the default index 0, which
        /// is the secure auto-detect entry.
        /// </summary>
        public static void FuelleComboBoxMitProtokollen(ComboBox combo, int protokoll)
        {
            combo.Items.Clear();
            combo.Items.Add(new ComboBoxItem() { Content = "Automatische Erkennung (nur sichere Protkolle)", Tag = AUTO_SICHER });
            combo.Items.Add(new ComboBoxItem() { Content = "Automatische Erkennung (sichere und unsichere Protkolle)", Tag = AUTO_UNSICHER });
            combo.Items.Add(new ComboBoxItem() { Content = "SSH File Transfer Protocol / SFTP (sicher)", Tag = SFTP });
            combo.Items.Add(new ComboBoxItem() { Content = "FTP über TLS / FTPS (sicher)", Tag = FTPS });
            combo.Items.Add(new ComboBoxItem() { Content = "FTP (unsicher)", Tag = FTP });
            combo.SelectedIndex = 0;

            foreach (ComboBoxItem item in combo.Items)
            {
                if (item.Tag.ToString() == protokoll.ToString())
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the selected item's Tag as an int. If nothing is selected, it first selects
        /// index 0, so an empty selection reads as AUTO_SICHER.
        /// </summary>
        public static Int32 HoleProtokollAuswahl(ComboBox combo)
        {
            if (combo.SelectedItem == null)
            {
                combo.SelectedIndex = 0;
            }
            return Convert.ToInt32((combo.SelectedItem as ComboBoxItem).Tag);
        }
    }
}
