using System.Windows.Controls;

namespace CSVConnector.Dialoge.Einstellungen.Markenimport
{
    /// <summary>
    /// Liste der Feldzuordnungen für den Marken-Import
    /// </summary>
    public partial class ListeFelder : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ListeFelder()
        {
            // The twelve combo boxes are filled and read by the owning dialog; this control holds
            // no logic of its own.
            InitializeComponent();
        }
    }
}
