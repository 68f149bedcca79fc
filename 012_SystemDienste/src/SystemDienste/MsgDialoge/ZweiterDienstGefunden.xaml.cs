using System;
using System.Windows;
using SystemDienste.SDTools;

namespace SystemDienste.MsgDialoge
{
    /// <summary>
    /// Interaktionslogik für ZweiterDienstGefunden.xaml
    /// </summary>
    public partial class ZweiterDienstGefunden : Window
    {
        // Nur OK lässt die Systemdienste weiterlaufen, jedes andere Schließen beendet sie
        private bool ok;

        public ZweiterDienstGefunden()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ok = true;
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!ok)
                ModulHandling.BeendeModul();
        }
    }
}
