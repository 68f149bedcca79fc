/*
 * Shows every row of y42.gruppen (id, name, remark, system key) in a grid and lets the user move
 * through it, add or edit groups in a GruppeBearbeiten dialog, and delete them. HoleGruppen
 * reloads the whole table on each call, then restores the grid's previous sort and reselects a row
 * by id. Every selection change and sort ends in UpdateGUI, which enables the navigation, edit and
 * delete buttons from the selected index. Groups with a system key are protected: some keys block
 * editing, and any non-blank key blocks deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using Npgsql;

using brideTor;

namespace KontrollZentrum.Fenster
{
    /// <summary>
    /// Interaktionslogik für gruppenverwalten.xaml
    /// </summary>
    public partial class GruppenVerwalten : FensterMitHilfe
    {
        public GruppenVerwalten()
        {
            Handbuch = "admin";
            HilfeDatei = "gruppen-verwalten";

            InitializeComponent();

            HoleGruppen();
        }

        /// <summary>
        /// Reads all groups again and selects the row whose id equals the argument; with the
        /// default 0, or an id that is not in the table, no row is selected.
        /// </summary>
        private void HoleGruppen(int id = 0)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {

                conn.Open();

                // alten Sort-Status merken
                string sortierung = "";
                // The sort string has to be read before ItemsSource is replaced, because the new
                // DataView has no sort of its own.
                if (dataGrid_Gruppen.ItemsSource != null)
                    sortierung = (dataGrid_Gruppen.ItemsSource as DataView).Sort;

                DataTable tabelle = new DataTable();
                string strAbfrage = "select id, name, bemerkung, sys_key from y42.gruppen";

                using (NpgsqlCommand cmd = new NpgsqlCommand(strAbfrage, conn))
                {
                    NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(cmd);
                    adapter.Fill(tabelle);
                }

                dataGrid_Gruppen.ItemsSource = tabelle.DefaultView;

                // gemerkte Sortierung wieder herstellen
                GUI.SortDataGrid(dataGrid_Gruppen, sortierung);

                // suche Gruppe und markiere diese
                foreach (System.Data.DataRowView item in dataGrid_Gruppen.Items)
                {
                    // Ids are compared as strings, so an argument of 7 matches a row whose id
                    // column holds 7.
                    if (item.Row["id"].ToString() == id.ToString())
                    {
                        dataGrid_Gruppen.SelectedItem = item;
                        dataGrid_Gruppen.Focus();
                        break;
                    }
                }

                // The buttons are refreshed here because replacing ItemsSource may change the
                // selection.
                UpdateGUI();
            }
        }

        private void Nav_anfang_Click(object sender, RoutedEventArgs e)
        {
            dataGrid_Gruppen.SelectedIndex = 0;
        }

        private void Nav_vor_Click(object sender, RoutedEventArgs e)
        {
            // With 5 items and index 4, 4 > 4 is false and the selection stays on the last row;
            // with nothing selected (index -1) it moves to row 0.
            if (dataGrid_Gruppen.Items.Count - 1 > dataGrid_Gruppen.SelectedIndex)
                dataGrid_Gruppen.SelectedIndex++;
        }

        private void Nav_zurueck_Click(object sender, RoutedEventArgs e)
        {
            // At index 0, or with no selection (-1), nothing changes.
            if (dataGrid_Gruppen.SelectedIndex > 0)
                dataGrid_Gruppen.SelectedIndex--;
        }

        private void Nav_ende_Click(object sender, RoutedEventArgs e)
        {
            // On an empty grid this sets the index to -1, which leaves nothing selected.
            dataGrid_Gruppen.SelectedIndex = dataGrid_Gruppen.Items.Count - 1;
        }

        private void Nav_reload_Click(object sender, RoutedEventArgs e)
        {
            // und aktualisieren
            int id = dataGrid_Gruppen.SelectedItem == null ? 0 : Convert.ToInt32((dataGrid_Gruppen.SelectedItem as DataRowView).Row["id"]);
            // Reloads the table and keeps the current row selected by passing its id, or 0 when
            // nothing is selected.
            HoleGruppen(id);
        }

        private void Nav_neu_Click(object sender, RoutedEventArgs e)
        {
            BearbeiteGruppe(true);
        }

        private void Nav_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            BearbeiteGruppe(false);
        }

        private void DataGrid_Gruppen_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BearbeiteGruppe(false);
        }

        /// <summary>
        /// For a new group the dialog gets id -1; otherwise it gets the selected row's id, unless
        /// the row's system key blocks editing.
        /// </summary>
        private void BearbeiteGruppe(bool neueGruppe = false)
        {
            int id;

            if (neueGruppe)
                id = -1;
            else
            {
                if (!(dataGrid_Gruppen.SelectedItem is System.Data.DataRowView))
                    return;

                string sysKey = (dataGrid_Gruppen.SelectedItem as System.Data.DataRowView).Row["sys_key"].ToString();
                string name = (dataGrid_Gruppen.SelectedItem as System.Data.DataRowView).Row["name"].ToString();

                // Groups with these three keys cannot be opened at all, and the method returns
                // before the dialog is created.
                if (sysKey == "be" || sysKey == "ba" || sysKey == "bn")
                {
                    MessageBox.Show($"Die Gruppe [{name}] wird komplett vom System verwaltet und kann deshalb nicht bearbeitet werden.", "System-Gruppe", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                else if ((dataGrid_Gruppen.SelectedItem as System.Data.DataRowView).Row["sys_key"].ToString() == "ad")
                    MessageBox.Show($"Die Gruppe [Administratoren] wird vom System benötigt.\n\nEin Umbenennen der Gruppe bzw. ein Ändern der Bemerkung ist aus Sicherheitsgründen nicht möglich!\n\nEs können lediglich die damit verbundenen Mitglieder geändert werden.", "System-Gruppe", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // The "ad" case only shows a notice and still falls through to here, so its dialog
                // opens with the row's id.
                id = Convert.ToInt32((dataGrid_Gruppen.SelectedItem as System.Data.DataRowView).Row["id"]);
            }

            // ShowDialog blocks until the dialog is closed, so the reload below sees any changes
            // saved there. After a new group, HoleGruppen(-1) normally selects no row.
            GruppeBearbeiten dlg = new GruppeBearbeiten(id);
            dlg.ShowDialog();

            // hole die Gruppen und aktualisiere die Ansicht
            HoleGruppen(id);
        }

        /// <summary>
        /// Deletes the selected group from the database after a Yes/No confirmation, then removes
        /// the same row from the bound table without querying again.
        /// </summary>
        private void Nav_loeschen_Click(object sender, RoutedEventArgs e)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                DataRowView selItem = dataGrid_Gruppen.SelectedItem as DataRowView;

                // ganz sicher ist sicher
                if (selItem == null)
                    return;

                // avoid to delete system group
                if (!string.IsNullOrWhiteSpace(selItem["sys_key"].ToString()))
                {
                    // Any non-blank sys_key blocks deletion. This is stricter than editing, which
                    // only blocks three keys.
                    MessageBox.Show($"Die Gruppe [" + selItem["name"].ToString() + "] wird vom System benötigt und kann deshalb nicht gelöscht werden.", "System-Gruppe", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                string strNachricht = $"Die Gruppe [" + selItem["name"].ToString() + "] wird gelöscht.";

                strNachricht += $"\n\nSoll der Vorgang fortgesetzt werden?";

                // Only on Yes is the row deleted by its id. The row is then removed from the
                // grid's underlying table so the grid updates without a reload.
                if (MessageBox.Show(strNachricht, "Gruppe löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(@"delete from y42.gruppen where id = @idg", conn))
                    {
                        cmd.Parameters.AddWithValue("@idg", selItem["id"]);
                        cmd.ExecuteNonQuery();
                    }

                    (dataGrid_Gruppen.ItemsSource as DataView).Table.Rows.Remove(selItem.Row);
                }
            }
        }

        private void DataGrid_Gruppen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateGUI();
        }

        /// <summary>
        /// Example with 3 rows and index 2: start and back are enabled, end and forward are
        /// disabled. With no selection (-1), start and back stay enabled, and edit and delete are
        /// disabled.
        /// </summary>
        private void UpdateGUI()
        {
            GUI.AktiviereButton(nav_anfang, (dataGrid_Gruppen.SelectedIndex != 0));
            // Back and forward copy the state of start and end, so each pair is always enabled
            // together.
            GUI.AktiviereButton(nav_zurueck, nav_anfang.IsEnabled);

            // On an empty grid the index is -1 and Count - 1 is also -1, so end and forward are
            // disabled.
            GUI.AktiviereButton(nav_ende, (dataGrid_Gruppen.SelectedIndex != (dataGrid_Gruppen.Items.Count - 1)));
            GUI.AktiviereButton(nav_vor, nav_ende.IsEnabled);

            GUI.AktiviereButton(nav_bearbeiten, (dataGrid_Gruppen.SelectedIndex == -1 ? false : true));
            GUI.AktiviereButton(nav_loeschen, nav_bearbeiten.IsEnabled);
        }

        private void DataGrid_Gruppen_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // DataGrid raises Sorting before it reorders its rows, so UpdateGUI is queued on the
            // dispatcher to run after the new order has changed the selected index.
            this.Dispatcher.BeginInvoke((Action)(() => UpdateGUI()));
        }

        #region Toolbar verkürzen bei Bedarf

        /// <summary>
        /// Runs on every resize of the toolbar and passes it to GUI.VersteckeToolbarOverflow.
        /// </summary>
        private void ToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GUI.VersteckeToolbarOverflow(sender as ToolBar);
        }

        #endregion

    }
}
