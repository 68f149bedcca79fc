using System.Windows;
using SelectlineConnector.SCSettings;
using brideTor;

namespace SelectlineConnector.HauptDialog
{
    /// <summary>
    /// Bearbeitet die eigene SQL-Abfrage für die Artikel-Zusatzinfos, die der Artikelimport je Artikel ausführt
    /// </summary>
    public partial class SelectlineSql : Window
    {
        public SelectlineSql()
        {
            InitializeComponent();
            sql_abfrage.Text = Option.LeseOption(Settings.ModulKennungOptionen + ".ZusatzfelderSql", "");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ZusatzfelderSql", sql_abfrage.Text);
            Close();
        }
    }
}
