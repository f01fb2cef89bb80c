/*
 * Runs an external FPGA update program once per product family in the maintenance configuration,
 * then refreshes the module view-models. SetModuleList saves unsaved configuration and keeps the
 * module list. DoMaintenanceTask locates each family's program and FPGA folder, runs the program
 * and waits for it, and collects failures. It then re-reads the configuration, refreshes every
 * module and reports the outcome. AfterMaintenanceTask reports and clears the success flag file,
 * and DisposeModel drops the module list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Agilent.Sa.SystemBase;
using Agilent.SA.SystemInternal;
using Keysight.SA.InstConfInterfaces;
using LaunchUtilities;
using Xsa.InstConfiguration;

namespace LaunchModularSA.ViewModel
{
    /// <summary>
    /// The View Model that facilitates the update of onboard FPGA via 
    /// launching the command line program
    /// </summary>
    class UpdateFpgaViewModel : MaintenanceTaskViewModel<ObservableCollection<ModuleConfigVM>>
    {
        private ObservableCollection<ModuleConfigVM> _moduleVMList;

        // the file used to indicate that the ancestor program completes successfully
        private const string FlagFileName = @"c:\Temp\UpdateFPGASuccess.log";

        // the program used to update onboard FPGA
        private const string FpgaProgramName = "UpdateFPGA.exe";

        public UpdateFpgaViewModel() { }

        protected override string DefaultTaskName
        {
            get { return "Update FPGA"; }
        }

        /// <summary>
        /// Writes the maintenance configuration to disk when it has unsaved changes, so the file
        /// matches memory before the update runs and before DoMaintenanceTask re-reads it.
        /// </summary>
        protected override void SetModuleList(ObservableCollection<ModuleConfigVM> moduleVMList)
        {
            if (xSAConfiguration.MaintenanceInstance.IsDirty) // refresh the configuration now
            {
                xSAConfiguration.MaintenanceInstance.WriteConfigFile();
            }
            _moduleVMList = moduleVMList;
        }

        protected override void DoMaintenanceTask()
        {
            // Stays 0 only if every run exits with 0. A nonzero exit code replaces it unless an
            // exception has already set -1, which then sticks. For example, exits 0, 3, 5 give 5,
            // while a throw followed by exit 3 gives -1.
            int exitCode = 0;
            List<string> errorModules = new List<string>();
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Check if Agilent.Sa.SystemBase.xSAConfiguration.Instance is null
            if (xSAConfiguration.Instance == null)
            {
                // Creates a configuration instance when none exists, because IsSimulatedPhysics is
                // read from it below.
                xSAConfiguration.CreateInstance(@"N/A", null, true);
            }

            foreach (IFamilyConfigMaintenance familyConfig in xSAConfiguration.MaintenanceInstance.FamilyConfigs.Values)
            {
                // get registry settings for FPGA directory and the program
                string firmwareDir = string.Empty;
                // Reads this family's FirmwarePath setting into firmwareDir; the executable's
                // directory is also passed to the lookup.
                RegHelper.TryGetKeyValue<string>(RegistryKeys.ProductFamilyKey, "FirmwarePath",
                        familyConfig.ProductFamily.ToString(), out firmwareDir, dir, false);

                string program = Path.GetFullPath(Path.Combine(firmwareDir, FpgaProgramName));
                // A missing program for any family ends the whole task here. This skips the
                // remaining families, the module refresh and the result messages.
                if (!File.Exists(program))
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Off, this,
                        "Could not locate the UpdateFPGA program", null);
                    return;
                }
                // The FPGA folder sits beside firmwareDir under its parent: firmwareDir
                // "C:\A\Firmware" gives "C:\A\Physics\FPGA".
                string fpga = Path.GetFullPath(Path.Combine(firmwareDir, @"..\Physics\FPGA"));

                if (!Directory.Exists(fpga))
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Off, this,
                        "Could not locate FPGA files", null);
                    return;
                }
                // Quoted when it contains a space so it arrives as one argument, e.g. -d
                // "C:\Program Files\Physics\FPGA" -flagfile.
                if (fpga.Contains(" "))
                {
                    fpga = "\"" + fpga + "\"";
                }

                string arguments = string.Format(@"-d {0} -flagfile", fpga);
                // With simulated physics, " -simulate -p" is appended to the arguments.
                if (xSAConfiguration.Instance.IsSimulatedPhysics)
                    arguments += " -simulate -p";
                PostStatusMessage(@"New module is found. Verifying module FPGA ...");
                try
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.FileName = program;
                        p.StartInfo.Arguments = arguments;
                        // Runs the program directly, without the shell, and blocks this thread
                        // until it exits. A failure to start is caught below and recorded with
                        // code -1, and the loop goes on to the next family.
                        p.Start();

                        // wait until it is done
                        p.WaitForExit();
                        if (p.ExitCode != 0)
                        {
                            errorModules.Add(program);
                            if (-1 != exitCode)
                            {
                                exitCode = p.ExitCode;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    DiagStatsUtils.DebugReportException(this, "InvokeUpdateFPGA", e);
                    DiagStatsUtils.ReportStatus(TraceLevel.Error, this,
                        "Failed to update FPGA via the program:" + program, null);
                    errorModules.Add(program);
                    exitCode = -1;
                }
            }
            // After all families are done, the configuration is re-read from disk and each module
            // view-model is refreshed so the list shows the updated state.
            PostStatusMessage("Refreshing module state ...");
            xSAConfiguration.MaintenanceInstance.ReadConfigFile(@"");
            foreach (var vm in _moduleVMList)
            {
                vm.RefreshProcessConfig();
            }

            if (0 == exitCode)
            {
                DiagStatsUtils.ReportStatus(TraceLevel.Off, this,
                    "FPGA Update complete", null);

                // The power-cycle prompt appears only when every run succeeded and the flag file
                // exists. A zero result without the file shows no dialog.
                if ( File.Exists(FlagFileName) )
                {
                    string s = string.Format(@"FPGA update completes successfully.{0}{0}Please power off CHASSIS and power on to make the new FPGA take effect.",
                        Environment.NewLine);

                    MessageBox.Show(s, @"FPGA Update",MessageBoxButton.OK);
                }
            }
            else
            {
                // Each failing run adds its program path, and the paths are reported
                // comma-separated.
                string s = string.Join(",", errorModules);
                DiagStatsUtils.ReportStatus(TraceLevel.Off, this, 
                    "Failed to update FPGA: " + s, null);
            }
        }

        protected override bool AfterMaintenanceTask()
        {
            // The flag file's existence is read before deletion and becomes the return value.
            // Deleting it means a later run starts without a stale flag, and a failed delete is
            // reported but does not change the result.
            bool needshutdown = File.Exists(FlagFileName);
            if ( needshutdown )
            {
                try
                {
                    File.Delete(FlagFileName);
                }
                catch (Exception e)
                {
                    string s = string.Format("Failed to delete {0} with exception: {1}",
                        FlagFileName, e.ToString());
                    PostStatusMessage(s);
                    MessageLogger.Instance.Publish(s, EventLogEntryType.Error);
                }
            }
            return needshutdown;
        }

        /// <summary>
        /// Releases the reference to the module list that was passed in through SetModuleList.
        /// </summary>
        protected override void DisposeModel()
        {
            _moduleVMList = null;
        }
    }
}
