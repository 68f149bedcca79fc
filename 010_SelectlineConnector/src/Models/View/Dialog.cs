using System.Windows;

namespace SelectlineConnector.Models.View
{
    /// <summary>
    /// Sichtbarkeit der Felder Benutzer/Kennwort im Einstellungsdialog (ohne Windows-Authentifizierung sichtbar).
    /// </summary>
    public class Dialog
    {
        public Visibility MSSQLElementVisibility { get; private set; } = Visibility.Visible;

        public void setSQLVisibility(Visibility visibility)
        {
            MSSQLElementVisibility = visibility;
        }
    }
}
