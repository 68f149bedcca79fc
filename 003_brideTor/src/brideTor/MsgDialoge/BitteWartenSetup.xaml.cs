using System.Windows;

namespace brideTor.MsgDialoge
{
    /// <summary>
    /// Interaction logic für BitteWartenSetup.xaml
    /// </summary>
    public partial class BitteWartenSetup : Window
    {
        /// <summary>
        /// Wait notice with no logic of its own beyond loading its XAML.
        /// </summary>
        public BitteWartenSetup()
        {
            InitializeComponent();
        }
    }
}
