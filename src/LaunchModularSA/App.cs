using System;
using System.Diagnostics;
using System.Windows;
using Agilent.Sa.SystemBase;
using LaunchModularSA.ViewModel;

namespace LaunchModularSA
{
    /// <summary>
    /// The launcher's start: parses the command line, creates the configuration and shows the main window.
    /// </summary>
    internal static class App
    {
        /// <summary>Controls the launcher's debug output.</summary>
        internal static readonly TraceSwitch DebugSwitch =
            new TraceSwitch("LaunchModularSA", "Control debug output verbosity for LaunchModularSA", "2");

        /// <summary>
        /// Returns the start-up code: the HiSLIP device of a module launched by its PXI VISA address,
        /// a negative error code, or 0.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            CommandLineArguments arguments = new CommandLineArguments(args);
            if (arguments.Refresh)
            {
                // restart the PXI resource manager service (the launcher runs elevated for this)
                ModuleLauncherVM.RunApplication("net.exe", "stop pxiresmgr");
                return ModuleLauncherVM.RunApplication("net.exe", "start pxiresmgr");
            }

            xSAConfiguration.CreateInstance("N/A");
            Application application = new Application();
            MainWindow mainWindow = new MainWindow(arguments);
            application.Run(mainWindow);
            return mainWindow.ExitCode;
        }
    }
}
