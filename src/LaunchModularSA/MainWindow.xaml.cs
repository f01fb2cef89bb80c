using System;
using System.Windows;
using System.Windows.Controls;
using LaunchModularSA.ViewModel;
using LaunchUtilities;

namespace LaunchModularSA
{
    /// <summary>
    /// The launcher's window: the module list, its commands and the status line.
    /// </summary>
    public partial class MainWindow : Window
    {
        private ModuleLauncherVM _viewModel;

        internal MainWindow(CommandLineArguments arguments)
        {
            CmdLineArguments = arguments;
            InitializeComponent();
            PropertyChangedBase.ViewDispatcher = this;
            _viewModel = new ModuleLauncherVM(this);
            DataContext = _viewModel;
        }

        /// <summary>The launcher's command line.</summary>
        internal CommandLineArguments CmdLineArguments { get; private set; }

        /// <summary>The code the start-up actions handed back, the program's exit code.</summary>
        internal int ExitCode { get; private set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel.InitiateStartupActions(code => ExitCode = code);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _viewModel.Dispose();
        }

        private void ModuleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel.SelectedModules(_moduleList.SelectedItems);
        }
    }
}
