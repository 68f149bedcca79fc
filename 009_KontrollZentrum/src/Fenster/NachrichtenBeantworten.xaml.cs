/*
 * Reply dialog that shows the recipient's name and fills in the subject with an "AW: " prefix and
 * the given text. Sending passes the recipient id, subject and text along with the current user's
 * id and name to Nachricht.SendeNachrichtAnBenutzer, then closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using brideTor;

namespace KontrollZentrum.Fenster
{
  /// <summary>
  /// Interaktionslogik für NachrichtBeantworten.xaml
  /// </summary>
  public partial class NachrichtBeantworten : FensterMitHilfe
  {
    #region Variablen
    private int an_id;
    private string an_name;
    #endregion

    #region Initialisierung
    public NachrichtBeantworten(int an_id, string an_name, string betreff, string inhalt)
    {
      this.Handbuch = "benutzer";
      this.HilfeDatei = "nachrichten-antworten";

      this.an_id = an_id;
      this.an_name = an_name;

      InitializeComponent();

      label_AntwortAn.Content = an_name;
      // The prefix is added every time, so replying to "AW: Test" gives "AW: AW: Test".
      textBox_Betreff.Text = "AW: " + betreff;
      textBox_Nachricht.Text = inhalt;
      textBox_Nachricht.Focus();
    }
    #endregion

    #region Events
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      Nachricht.SendeNachrichtAnBenutzer(AktBenutzer.Id, AktBenutzer.Name, an_id, textBox_Betreff.Text, textBox_Nachricht.Text);

      this.Close();
    }
    #endregion
    private void Button_Abbrechen_Click_1(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
  }
}
