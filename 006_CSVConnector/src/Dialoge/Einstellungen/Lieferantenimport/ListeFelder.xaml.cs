/*
 * Code-behind of a user control whose constructor only initialises its XAML-defined components.
 */
namespace CSVConnector.Dialoge.Einstellungen.Lieferantenimport
{
    using System.Windows.Controls;
    
    public partial class ListeFelder : UserControl
    {
        public ListeFelder()
        {
            InitializeComponent();
        }
    }
}
