/*
 * Fills a combo box with every user from y42.benutzer, showing the full name where one exists and
 * the user name otherwise, and keeps each user's id in the Tag. Sending passes the chosen id,
 * together with the current user, the subject and the text, to Nachricht.SendeNachrichtAnBenutzer
 * and then closes the window.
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
  /// Interaktionslogik für NeueNachrichtAnBenutzer.xaml
  /// </summary>
  public partial class NeueNachrichtAnBenutzer : FensterMitHilfe
  {
    #region Variablen
    #endregion

    #region Initialisierung
    public NeueNachrichtAnBenutzer()
    {
      this.Handbuch = "benutzer";
      this.HilfeDatei = "nachrichten-neu-an-benutzer";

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

        using (NpgsqlCommand command = new NpgsqlCommand("select id, benutzername, vorname, nachname from y42.benutzer", con))
        using (NpgsqlDataReader reader = command.ExecuteReader())
        {
          while (reader.Read())
          {
            // A database NULL turns into an empty string through ToString, so missing name parts
            // compare equal to "" below.
            string strVorname = reader["vorname"].ToString();
            string strNachname = reader["nachname"].ToString();
            string strAnzeige = reader["benutzername"].ToString();

            // If either name part is set, the full name replaces the user name. The Trim below
            // then removes the extra space when one part is empty, so first name "Anna" with no
            // last name shows as "Anna".
            if (strVorname != "" || strNachname != "") strAnzeige = strVorname + " " + strNachname;

            strAnzeige = strAnzeige.Trim();
            
            // The Tag holds a boxed int, which the (int) cast in Button_Click depends on.
            comboBox.Items.Add(new ComboBoxItem() { Content = strAnzeige, Tag = Convert.ToInt32(reader["id"].ToString()) });
          }
        }
        // The first user is preselected so that a send without any choice still has a recipient.
        comboBox.SelectedIndex = 0;
      }
    }
    #endregion

    #region Events
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      int id = (int)(comboBox.SelectedItem as ComboBoxItem).Tag;
      Nachricht.SendeNachrichtAnBenutzer(AktBenutzer.Id, AktBenutzer.Name, id, textBox_Betreff.Text, textBox_Nachricht.Text);

      this.Close();
    }
    #endregion

    private void Button_Abbrechen_Click_1(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
  }
}
