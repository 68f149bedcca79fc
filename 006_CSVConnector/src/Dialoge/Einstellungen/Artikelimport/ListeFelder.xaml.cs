using System.Windows.Controls;

namespace CSVConnector.Dialoge.Einstellungen.Artikelimport
{
    /// <summary>
    /// Interaction logic for ListeFelder.xaml
    /// </summary>
    public partial class ListeFelder : UserControl
    {
        /// <summary>
        /// Only the named combo boxes are exposed. Dialog fills them and reads them back.
        /// </summary>
        public ListeFelder()
        {
            InitializeComponent();
        }
    }
}
