using System.Windows;

namespace LaunchModularSA
{
    /// <summary>
    /// Shows the licences of the installed modules, their upgrade options and the host ID.
    /// </summary>
    public partial class ModuleLicensesWindow : Window
    {
        public ModuleLicensesWindow()
        {
            InitializeComponent();
        }
    }
}
