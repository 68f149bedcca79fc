/*
 * Shows the current user's messages in a grid and keeps the buttons and text box in step with the
 * selected row. Rows come from NachrichtenDaten, which opens its own connection for each call.
 * Selecting an unread message marks it read both in the database and in the loaded row. Deleting
 * flags the message for this recipient and removes the row locally without a reload. After the
 * new-message and reply dialogs close, the list is reloaded and the previous selection is found
 * again by id.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using brideTor;
using Npgsql;

namespace KontrollZentrum.Fenster
{
  /// <summary>
  /// Interaktionslogik für NachrichtenVerwalten.xaml: die Nachrichten des aktuellen Benutzers
  /// </summary>
  public partial class NachrichtenVerwalten : FensterMitHilfe
  {
    public NachrichtenVerwalten()
    {
      this.Handbuch = "benutzer";
      this.HilfeDatei = "nachrichten";

      InitializeComponent();
      // The default id 0 selects nothing, unless a message really has id 0.
      HoleNachrichten();
    }

    /// <summary>
    /// Reloads the messages and reselects the one with the given id.
    /// </summary>
    private void HoleNachrichten(int id = 0)
    {
      // Setting a new ItemsSource drops the old selection, so it is searched again below.
      dataGrid_Nachrichten.ItemsSource = NachrichtenDaten.HoleNachrichten(AktBenutzer.Id).DefaultView;

      foreach (object o in dataGrid_Nachrichten.Items)
      {
        // Both ids are compared as strings, so the boxed database value matches the int.
        if ((o as DataRowView).Row["id"].ToString() == id.ToString())
        {
          dataGrid_Nachrichten.SelectedItem = o;
          break;
        }
      }
      // This also runs when no row matched, which clears the text and disables answering and
      // deleting.
      UpdateGUI();
    }

    private void UpdateGUI()
    {
      DataRowView row = dataGrid_Nachrichten.SelectedItem as DataRowView;
      // Answers go to a user; messages of the system have no sender id.
      GUI.AktiviereButton(nav_antworten, row != null && row["id_absender"] != DBNull.Value);
      GUI.AktiviereButton(nav_loeschen, row != null);
      textBox_Nachricht.Text = row == null ? "" : row["nachricht"].ToString();
    }

    #region Events

    /// <summary>
    /// Showing a message marks it as read.
    /// </summary>
    private void DataGrid_Nachrichten_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      DataRowView row = dataGrid_Nachrichten.SelectedItem as DataRowView;
      // Only an unread row (flag 0) causes a database write, so selecting an already read message
      // again costs nothing.
      if (row != null && Convert.ToInt32(row["ist_gelesen"]) == 0)
      {
        NachrichtenDaten.SetzeGelesen(Convert.ToInt32(row["id"]), AktBenutzer.Id);
        // Setting the flag in the loaded row keeps the grid current without querying again.
        row["ist_gelesen"] = 1;
      }
      UpdateGUI();
    }

    private void Nav_reload_Click(object sender, RoutedEventArgs e)
    {
      // The selected id is kept so that HoleNachrichten can select the same message after the
      // reload; with nothing selected it is 0.
      int id = dataGrid_Nachrichten.SelectedItem == null ? 0 : Convert.ToInt32((dataGrid_Nachrichten.SelectedItem as DataRowView).Row["id"]);
      HoleNachrichten(id);
    }

    private void Nav_neu_benutzer_Click(object sender, RoutedEventArgs e)
    {
      new NeueNachrichtAnBenutzer().ShowDialog();
      // The list is reloaded whether or not a message was sent in the dialog.
      Nav_reload_Click(sender, e);
    }

    private void Nav_neu_gruppe_Click(object sender, RoutedEventArgs e)
    {
      new NeueNachrichtAnGruppe().ShowDialog();
      Nav_reload_Click(sender, e);
    }

    private void Nav_antworten_Click(object sender, RoutedEventArgs e)
    {
      DataRowView row = dataGrid_Nachrichten.SelectedItem as DataRowView;
      // This is the same condition that enables the button in UpdateGUI.
      if (row == null || row["id_absender"] == DBNull.Value)
        return;

      new NachrichtBeantworten(Convert.ToInt32(row["id_absender"]), row["absender"].ToString(), row["betreff"].ToString(), row["nachricht"].ToString()).ShowDialog();
      Nav_reload_Click(sender, e);
    }

    private void Nav_loeschen_Click(object sender, RoutedEventArgs e)
    {
      DataRowView row = dataGrid_Nachrichten.SelectedItem as DataRowView;
      if (row == null)
        return;

      // The database is changed first, then the row is taken out of the bound table; the selection
      // is then empty, so UpdateGUI disables the buttons.
      NachrichtenDaten.Loesche(Convert.ToInt32(row["id"]), AktBenutzer.Id);
      (dataGrid_Nachrichten.ItemsSource as DataView).Table.Rows.Remove(row.Row);
      UpdateGUI();
    }

    private void ToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      GUI.VersteckeToolbarOverflow(sender as ToolBar);
    }

    #endregion
  }

  /// <summary>
  /// The messages of one recipient in y42.nachrichten / y42.nachrichten_empfaenger_r; deleting only
  /// hides a message for that recipient.
  /// </summary>
  internal static class NachrichtenDaten
  {
    public static DataTable HoleNachrichten(int idBenutzer)
    {
      DataTable dt = new DataTable();
      using (NpgsqlConnection con = new NpgsqlConnection(DB.ConnectionString))
      {
        con.Open();
        // Only links not deleted for this recipient are read, newest first; equal times are
        // ordered by the higher id.
        using (NpgsqlCommand command = new NpgsqlCommand("select n.id, n.erstellt_am, n.id_absender, n.absender, n.betreff, n.nachricht, r.ist_gelesen " +
          "from y42.nachrichten n join y42.nachrichten_empfaenger_r r on r.id_nachricht = n.id " +
          "where r.id_empfaenger = @idb and r.ist_geloescht = 0 order by n.erstellt_am desc, n.id desc", con))
        {
          command.Parameters.AddWithValue("@idb", idBenutzer);
          new NpgsqlDataAdapter(command).Fill(dt);
        }
      }
      return dt;
    }

    public static void SetzeGelesen(int idNachricht, int idBenutzer)
    {
      Setze("ist_gelesen", idNachricht, idBenutzer);
    }

    public static void Loesche(int idNachricht, int idBenutzer)
    {
      Setze("ist_geloescht", idNachricht, idBenutzer);
    }

    /// <summary>
    /// The column name goes into the statement text and the ids go as parameters; both callers pass
    /// a fixed name. If no link matches, nothing changes and no error is raised.
    /// </summary>
    private static void Setze(string spalte, int idNachricht, int idBenutzer)
    {
      using (NpgsqlConnection con = new NpgsqlConnection(DB.ConnectionString))
      {
        con.Open();
        using (NpgsqlCommand command = new NpgsqlCommand("update y42.nachrichten_empfaenger_r set " + spalte + " = 1 where id_nachricht = @idn and id_empfaenger = @idb", con))
        {
          command.Parameters.AddWithValue("@idn", idNachricht);
          command.Parameters.AddWithValue("@idb", idBenutzer);
          command.ExecuteNonQuery();
        }
      }
    }
  }
}
