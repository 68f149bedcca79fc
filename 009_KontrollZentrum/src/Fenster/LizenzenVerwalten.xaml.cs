/*
 * Shows the rows of y42.lizenzen in a data grid and lets the user step through them, reload them,
 * add a licence through an activation dialog, or delete one. HoleLizenzen rebuilds the grid source
 * from the database each time, keeps the current sort, and reselects the row with a given id.
 * Navigation, selection, sorting and reloads all end in UpdateGUI, which enables the buttons based
 * on the selected index. Deleting removes the row from the database and then from the DataTable
 * behind the grid, without querying again.
 */
using Npgsql;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brideTor;
using brideTor.MsgDialoge;

namespace KontrollZentrum.Fenster
{
  /// <summary>
  /// Interaktionslogik für LizenzenVerwalten.xaml
  /// </summary>
  public partial class LizenzenVerwalten : FensterMitHilfe
  {
    public LizenzenVerwalten()
    {
      this.Handbuch = "admin";
      this.HilfeDatei = "lizenzen-verwalten";

      InitializeComponent();
      HoleLizenzen();
    }

    /// <summary>
    /// With the default id 0, a row is reselected only if its id is 0; otherwise the grid ends up
    /// with no selection.
    /// </summary>
    private void HoleLizenzen(int id = 0)
    {
      using (NpgsqlConnection con = new NpgsqlConnection(DB.ConnectionString))
      {
        con.Open();

        // The sort is read before ItemsSource is replaced, because the new DataView would
        // otherwise replace the user's sort with the SQL order. On the first call ItemsSource is
        // null and the sort stays empty.
        string sort = "";
        if (dataGrid_Gruppen.ItemsSource != null)
        {
          sort = (dataGrid_Gruppen.ItemsSource as DataView).Sort;
        }

        DataTable dt = new DataTable();
        using (NpgsqlCommand command = new NpgsqlCommand("select id, programm, nummer, anz_benutzer, gueltig_bis from y42.lizenzen order by programm", con))
        {
          NpgsqlDataAdapter da = new NpgsqlDataAdapter(command);
          da.Fill(dt);
        }

        dataGrid_Gruppen.ItemsSource = dt.DefaultView;

        // The sort is reapplied before the row search, so the selection is made in the order the
        // user sees.
        GUI.SortDataGrid(dataGrid_Gruppen, sort);

        foreach (object o in dataGrid_Gruppen.Items)
        {
          DataRowView row = o as DataRowView;

          // The ids are compared as text, so an id of 7 matches the cell value "7"; the search
          // stops at the first match.
          if (row.Row["id"].ToString() == id.ToString())
          {
            dataGrid_Gruppen.SelectedItem = o;
            dataGrid_Gruppen.Focus();
            break;
          }
        }

        this.UpdateGUI();
      }
    }

    #region Events

    private void Nav_anfang_Click(object sender, RoutedEventArgs e)
    {
      dataGrid_Gruppen.SelectedIndex = 0;
    }

    private void Nav_vor_Click(object sender, RoutedEventArgs e)
    {
      // With 5 rows and index 4, 4 > 4 is false, so the last row stays selected.
      if (dataGrid_Gruppen.Items.Count - 1 > dataGrid_Gruppen.SelectedIndex)
        dataGrid_Gruppen.SelectedIndex += 1;
    }

    private void Nav_zurueck_Click(object sender, RoutedEventArgs e)
    {
      if (dataGrid_Gruppen.SelectedIndex > 0)
        dataGrid_Gruppen.SelectedIndex -= 1;
    }

    private void Nav_ende_Click(object sender, RoutedEventArgs e)
    {
      // In an empty grid this sets the index to -1, which means no selection.
      dataGrid_Gruppen.SelectedIndex = dataGrid_Gruppen.Items.Count - 1;
    }

    private void Nav_reload_Click(object sender, RoutedEventArgs e)
    {
      // The selected id is kept so that the reload can select the same row again.
      int id = dataGrid_Gruppen.SelectedItem == null ? 0 : Convert.ToInt32((dataGrid_Gruppen.SelectedItem as DataRowView).Row["id"]);
      this.HoleLizenzen(id);
    }

    private void Nav_neu_Click(object sender, RoutedEventArgs e)
    {
      int id = dataGrid_Gruppen.SelectedItem == null ? 0 : Convert.ToInt32((dataGrid_Gruppen.SelectedItem as DataRowView).Row["id"]);

      LizenzAktivieren dia = new LizenzAktivieren("AY", Lizenz.Installationskennung, "");

      // ShowDialog blocks until the dialog closes, so the reload afterwards picks up a licence
      // added in it.
      dia.ShowDialog();

      this.HoleLizenzen(id);
    }

    private void Nav_loeschen_Click(object sender, RoutedEventArgs e)
    {
      using (NpgsqlConnection con = new NpgsqlConnection(DB.ConnectionString))
      {
        con.Open();
        DataRowView row = dataGrid_Gruppen.SelectedItem as DataRowView;

        // The connection is already open here, and an early return still closes it because of the
        // using block.
        if (row == null)
          return;

        if (MessageBox.Show("Die Lizenz [" + row["nummer"] + "] wird aus dem aktuellen System entfernt.\n\nSoll der Vorgang fortgesetzt werden?",
                            "Lizenz entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          // After the delete, the row is also removed from the DataTable behind the grid, so it
          // disappears without a reload.
          using (NpgsqlCommand command = new NpgsqlCommand("delete from y42.lizenzen where id = @idl", con))
          {
            command.Parameters.AddWithValue("@idl", row["id"]);
            command.ExecuteNonQuery();
          }

          (dataGrid_Gruppen.ItemsSource as DataView).Table.Rows.Remove(row.Row);
        }
      }
    }

    private void DataGrid_Gruppen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      UpdateGUI();
    }

    #endregion

    #region Funktionen

    private void UpdateGUI()
    {
      // With no selection the index is -1, so the start and back buttons stay enabled and the
      // delete button is disabled. In an empty grid, -1 equals Count - 1, so the end and forward
      // buttons are disabled.
      GUI.AktiviereButton(nav_anfang, dataGrid_Gruppen.SelectedIndex != 0);
      GUI.AktiviereButton(nav_zurueck, nav_anfang.IsEnabled);
      GUI.AktiviereButton(nav_ende, dataGrid_Gruppen.SelectedIndex != (dataGrid_Gruppen.Items.Count - 1));
      GUI.AktiviereButton(nav_vor, nav_ende.IsEnabled);
      GUI.AktiviereButton(nav_loeschen, dataGrid_Gruppen.SelectedIndex != -1);
    }
    #endregion

    private void DataGrid_Gruppen_Sorting(object sender, DataGridSortingEventArgs e)
    {
      // Sorting fires before the grid reorders its rows, so UpdateGUI is queued on the dispatcher
      // and reads the index only after the new order applies.
      Dispatcher.BeginInvoke((Action)(() =>
      {
        this.UpdateGUI();
      }));
    }
    private void ToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      GUI.VersteckeToolbarOverflow(sender as ToolBar);
    }
  }
}
