using System;
using System.Linq.Expressions;

using Agilent.Sa.SystemBase;
using Agilent.SA.LicenseHandler;

namespace LaunchUtilities {
    /// <summary>
    /// Proxy entry-point for Reporting functions within Modular License Handler.
    /// </summary>
    internal class ModularSAReportingProxy : IDebugNamed {
        /// <summary>
        /// Holds the instance whose methods are handed to ModularSAReporting.Setup as callbacks.
        /// </summary>
        private static ModularSAReportingProxy _proxy;

        private static void CheckSimulationSettings() {
            bool simulationMode = false;
            string simulationFolder = null;

            // Simulation check is done in the proxy even if the realtime license is not available
            if (xSAConfiguration.Instance != null && xSAConfiguration.Instance.IsSimulatedPhysics) {
                // This is only reached when IsSimulatedPhysics is true, so simulationMode is true
                // whenever the folder is read.
                simulationMode = xSAConfiguration.Instance.IsSimulatedPhysics;
                simulationFolder = xSAConfiguration.Instance.GetConfigFileFolder();
            }
            // This runs even without an xSA configuration, passing false and a null folder.
            ModularSAModuleLicenseManager.CheckSimulationSetting(true, simulationMode, simulationFolder, "ModularSASimulatedSS.xml");
        }

        /// <summary>
        /// First call for the managed vs. wrapper assignment to the licensing reporting object.
        /// </summary>
        internal static void Initialize() {
            _proxy = new ModularSAReportingProxy();
            CheckSimulationSettings();          // set simulation mode early (xSA is first user of license).
            ModularSAReporting.Setup(
                _proxy.ReportException, LaunchModularSA.App.DebugSwitch, _proxy.DebugReportMessage);
        }

        /// <summary>Report an exception using License Handler extraction/format for xSA error report.</summary>
        private void ReportException(string msg, Exception ex) {
            // Only the exception type name and message are logged, with no stack trace. For
            // example: "msg; TimeoutException: text".
            DiagStatsUtils.ReportStatus(System.Diagnostics.TraceLevel.Error, this,
                msg + "; " + ex.GetType().Name + ": " + ex.Message);
        }


        /// <summary>Report a debug log message using License Handler extraction/format for DiagStats output
        /// from licensing subsystem.</summary>
        private void DebugReportMessage(string msg) {
            DiagStatsUtils.DebugReportStatus(System.Diagnostics.TraceLevel.Info, this, msg);
        }

        #region ===================== IDebugNamed ==================================

        // For this class, we are returning the class name of the implemented interface
        // as used for calls to DiagStatsUtils.
        public string DebugName { get { return typeof(ModularSAReporting).Name; } }

        #endregion
    }
}
