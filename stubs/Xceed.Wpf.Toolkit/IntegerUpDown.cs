// Ersatz für Xceed.Wpf.Toolkit.IntegerUpDown: nur was XAML und Code-Behind der Programme nutzen
// (Value, Minimum; XAML-Namensraum http://schemas.xceed.com/wpf/xaml/toolkit). Eingabefeld mit Knöpfen.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, WertGeaendert, WertBegrenzen));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        private readonly TextBox eingabe = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };

        public int? Value
        {
            get { return (int?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public IntegerUpDown()
        {
            var hoch = new RepeatButton { Content = "▲", FontSize = 7, Padding = new Thickness(3, 0, 3, 0) };
            var runter = new RepeatButton { Content = "▼", FontSize = 7, Padding = new Thickness(3, 0, 3, 0) };
            // Each click steps by exactly 1 and no upper bound is applied; Xceed's IntegerUpDown
            // has Increment and Maximum properties for this, which the stub lacks.
            hoch.Click += (s, e) => Value = (Value ?? Minimum) + 1;
            runter.Click += (s, e) => Value = (Value ?? Minimum) - 1;

            var knoepfe = new UniformGrid { Rows = 2, Children = { hoch, runter } };
            DockPanel.SetDock(knoepfe, Dock.Right);
            Content = new DockPanel { Children = { knoepfe, eingabe } };

            eingabe.TextChanged += (s, e) =>
            {
                if (int.TryParse(eingabe.Text, out var zahl))
                    Value = zahl;
            };
            eingabe.LostKeyboardFocus += (s, e) => eingabe.Text = Value?.ToString() ?? "";
        }

        private static void WertGeaendert(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var feld = (IntegerUpDown)d;
            if (!int.TryParse(feld.eingabe.Text, out var zahl) || zahl != (int?)e.NewValue)
                feld.eingabe.Text = e.NewValue?.ToString() ?? "";
        }

        private static object WertBegrenzen(DependencyObject d, object wert)
        {
            var feld = (IntegerUpDown)d;
            return wert is int zahl && zahl < feld.Minimum ? feld.Minimum : wert;
        }
    }
}
