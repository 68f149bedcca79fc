using System.Windows.Controls;

namespace brideTor.WPF
{
    /// <summary>
    /// Eingabefeld fuer den Aktivierungsschluessel.
    /// </summary>
    public class MaskedTextBox : TextBox
    {
    }
}
