using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace brideTor
{
    /// <summary>
    /// Hilfen fuer Fenster: Sortierung, Schaltflaechen, Werkzeugleisten und Auswahllisten.
    /// </summary>
    public static class GUI
    {
        /// <summary>
        /// Stellt eine gemerkte Sortierung der DataView ("spalte ASC, ...") auch in den Spaltenkoepfen wieder her.
        /// </summary>
        public static void SortDataGrid(DataGrid grid, string sortierung)
        {
            if (string.IsNullOrWhiteSpace(sortierung))
            {
                return;
            }
            ICollectionView ansicht = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            ansicht.SortDescriptions.Clear();
            foreach (string teil in sortierung.Split(','))
            {
                string[] t = teil.Trim().Split(' ');
                string spalte = t[0].Trim('[', ']');
                ListSortDirection richtung = t.Length > 1 && t[1].ToUpper() == "DESC" ? ListSortDirection.Descending : ListSortDirection.Ascending;
                ansicht.SortDescriptions.Add(new SortDescription(spalte, richtung));
                foreach (DataGridColumn column in grid.Columns)
                {
                    if (column.SortMemberPath == spalte)
                    {
                        column.SortDirection = richtung;
                    }
                }
            }
        }

        public static void AktiviereButton(Button button, bool aktiv)
        {
            button.IsEnabled = aktiv;
            button.Opacity = aktiv ? 1.0 : 0.4;
        }

        /// <summary>
        /// Blendet den Ueberlauf-Pfeil der Werkzeugleiste aus, solange nichts ueberlaeuft.
        /// </summary>
        public static void VersteckeToolbarOverflow(ToolBar toolBar)
        {
            if (toolBar?.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflow)
            {
                overflow.Visibility = toolBar.HasOverflowItems ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Die Auswahlliste laesst sich durch Tippen des Anfangs eines Eintrags durchsuchen.
        /// </summary>
        public static void MakeComboBoxSearchable(ComboBox comboBox)
        {
            comboBox.IsEditable = true;
            comboBox.IsTextSearchEnabled = true;
            comboBox.StaysOpenOnEdit = true;
        }
    }
}
