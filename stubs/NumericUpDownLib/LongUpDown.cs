// Ersatz für NumericUpDownLib.LongUpDown: nur was XAML und Code-Behind der Programme nutzen
// (Value, MinValue, MaxValue). Eingabefeld mit Knöpfen zum Hoch- und Runterzählen.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NumericUpDownLib
{
    public class LongUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(long), typeof(LongUpDown),
            new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, WertGeaendert, WertBegrenzen));

        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            nameof(MinValue), typeof(long), typeof(LongUpDown), new PropertyMetadata(long.MinValue, GrenzeGeaendert));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            nameof(MaxValue), typeof(long), typeof(LongUpDown), new PropertyMetadata(long.MaxValue, GrenzeGeaendert));

        private readonly TextBox eingabe = new TextBox { Text = "0", VerticalContentAlignment = VerticalAlignment.Center };

        public long Value
        {
            get { return (long)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public long MinValue
        {
            get { return (long)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public long MaxValue
        {
            get { return (long)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public LongUpDown()
        {
            var hoch = new RepeatButton { Content = "▲", FontSize = 7, Padding = new Thickness(3, 0, 3, 0) };
            var runter = new RepeatButton { Content = "▼", FontSize = 7, Padding = new Thickness(3, 0, 3, 0) };
            // The value always moves by exactly 1. NumericUpDownLib's LongUpDown moves by its
            // StepSize property, which this stub does not have.
            hoch.Click += (s, e) => { if (Value < MaxValue) Value++; };
            runter.Click += (s, e) => { if (Value > MinValue) Value--; };

            var knoepfe = new UniformGrid { Rows = 2, Children = { hoch, runter } };
            DockPanel.SetDock(knoepfe, Dock.Right);
            Content = new DockPanel { Children = { knoepfe, eingabe } };

            // Jede gültige Eingabe gilt sofort, damit Value auch ohne Fokuswechsel stimmt
            eingabe.TextChanged += (s, e) =>
            {
                if (long.TryParse(eingabe.Text, out var zahl))
                    Value = zahl;
            };
            // Beim Verlassen zeigt das Feld den (begrenzten) Wert statt ungültiger Eingaben
            eingabe.LostKeyboardFocus += (s, e) => eingabe.Text = Value.ToString();
        }

        private static void WertGeaendert(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var feld = (LongUpDown)d;
            if (!long.TryParse(feld.eingabe.Text, out var zahl) || zahl != (long)e.NewValue)
                feld.eingabe.Text = e.NewValue.ToString();
        }

        private static object WertBegrenzen(DependencyObject d, object wert)
        {
            var feld = (LongUpDown)d;
            var zahl = (long)wert;
            if (zahl < feld.MinValue) return feld.MinValue;
            if (zahl > feld.MaxValue) return feld.MaxValue;
            return zahl;
        }

        private static void GrenzeGeaendert(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
    }
}
