/*
 * Edits the per-computer CPU factor with a slider that writes every change straight to the stored
 * option. OK keeps what was written, and Cancel writes back the value read when the window opened.
 */
using System;
using System.Windows;
using brideTor;

namespace KontrollZentrum.Fenster
{
    public partial class Einstellungen : FensterMitHilfe
    {
        private int alterWert;

        public Einstellungen()
        {
            Handbuch = "admin";
            HilfeDatei = "einstellungen";

            alterWert = KOSettings.KOStettings.CPUFaktor;

            InitializeComponent();

            // If this differs from the slider's current value, ValueChanged fires and writes the
            // same number back.
            slider_CPU.Value = alterWert;

            UpdateGUI();
        }

        private void UpdateGUI()
        {
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            KOSettings.KOStettings.CPUFaktor = alterWert;

            Close();
        }

        private void Slider_CPU_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Convert.ToInt32 rounds half to even, so 50.5 is stored as 50 and 51.5 as 52.
            KOSettings.KOStettings.CPUFaktor = Convert.ToInt32(slider_CPU.Value);
        }
    }
}
