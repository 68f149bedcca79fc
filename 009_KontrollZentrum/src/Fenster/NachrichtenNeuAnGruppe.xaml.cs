/*
 * Fills a combo box with every group from y42.gruppen, keeping each group's id in the item's Tag,
 * and preselects the first entry. Sending reads the id of the chosen group and passes it with the
 * current user, the subject and the text to Nachricht.SendeNachrichtAnGruppe, then closes the
 * window. Cancelling just closes the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brideTor;
using Npgsql;

namespace KontrollZentrum.Fenster
{
  /// <summary>
  /// Interaktionslogik für NeueNachrichtAnGruppe.xaml
  /// </summary>
  public partial class NeueNachrichtAnGruppe : FensterMitHilfe
  {
    #region Variablen
    #endregion

    #region Initialisierung
    public NeueNachrichtAnGruppe()
    {
      this.Handbuch = "benutzer";
      this.HilfeDatei = "nachrichten-neu-an-gruppe";

      InitializeComponent();
      this.HoleEmpfaenger();
    }
    #endregion

    #region Funktionen

    private void HoleEmpfaenger()
    {
      using (NpgsqlConnection con = new NpgsqlConnection(DB.ConnectionString))
      {
        con.Open();

        using (NpgsqlCommand command = new NpgsqlCommand("select id, name from y42.gruppen", con))
        using (NpgsqlDataReader reader = command.ExecuteReader())
        {
          while (reader.Read())
          {
            // The id is converted to int here because Button_Click unboxes the Tag with an (int)
            // cast, which fails for any other boxed numeric type.
            comboBox.Items.Add(new ComboBoxItem() { Content = reader["name"], Tag = Convert.ToInt32(reader["id"].ToString()) });
          }
        }
        // Preselecting the first group means SelectedItem is set even if the user sends without
        // choosing.
        comboBox.SelectedIndex = 0;
      }
    }
    #endregion

    #region Events
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      int id = (int)(comboBox.SelectedItem as ComboBoxItem).Tag;
      Nachricht.SendeNachrichtAnGruppe(AktBenutzer.Id, AktBenutzer.Name, id, textBox_Betreff.Text, textBox_Nachricht.Text, false);

      this.Close();
    }
    #endregion

    private void Button_Abbrechen_Click_1(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
  }
}
