/*
 * Modal message window showing a caller-supplied problem text; the static ShowDialog fills the
 * inhalt element, then blocks until the button closes the window.
 */
using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    ///   Interaktionslogik für LizenzProblem.xaml</summary>
    public partial class LizenzProblem : Window
    {
        public LizenzProblem()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Zeigt das Fenster (modal)
        /// </summary>
        public static void ShowDialog(string problem)
        {
            // The nested initializer sets Text on the inhalt element created by
            // InitializeComponent, after the constructor has run.
            LizenzProblem w = new LizenzProblem()
            {
                inhalt = { Text = problem }
            };
            w.ShowDialog();
        }
    }
}
