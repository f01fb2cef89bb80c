/*
 * Builds the module list from the fixture's configuration file and simulated secure storage. The
 * tests check how configured and installed modules are joined, how started configurations show as
 * running, and how status is derived from installation and hardware state. They also check how
 * edits through ModuleConfigModel and ModuleConfigVM are applied, refused or saved. Most tests
 * start from LoadConfiguration, which rewrites the file, so edits do not carry over between tests.
 * The shared xSAConfiguration, SecureStorage and ModuleUtility singletons are why the class joins
 * the Launcher collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Agilent.Sa.Module.Security;
using Agilent.Sa.SystemBase;
using Agilent.SA.Utils;
using LaunchModularSA.Model;
using LaunchModularSA.ViewModel;
using LaunchUtilities;
using Xsa.InstConfiguration;
using Xunit;
using static LaunchModularSA.Tests.LauncherFixture;

namespace LaunchModularSA.Tests
{
    /// <summary>The module list, launching, saving and editing.</summary>
    [Collection("Launcher")]
    public class ModuleListTests
    {
        private readonly LauncherFixture _fixture;

        public ModuleListTests(LauncherFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void NoConfigurationWithoutAnInstalledModule()
        {
            // The configuration holds no ProcessConfig entries at all.
            File.WriteAllText(_fixture.ConfigFile, "<xSAConfiguration IsSimulatedPhysics='True' />");
            // With simulation off the test expects no module to be found. Simulation is switched
            // back on afterwards because the rest of the run depends on it.
            SecureStorage.Simulated = false;
            ModuleUtility.Simulated = false;
            try
            {
                using (ModuleListModel modules = _fixture.ReadConfiguration())
                {
                    Assert.Empty(modules.ModuleList);
                    Assert.False(xSAConfiguration.Instance.ValidConfigurationExists);
                }
            }
            finally
            {
                SecureStorage.Simulated = true;
                ModuleUtility.Simulated = true;
            }
        }

        [Fact]
        public void ListJoinsConfiguredAndInstalledModules()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                Assert.True(Module(modules, Configured).Installed);
                Assert.False(Module(modules, Missing).Installed);
                // A configured module that is not installed is shown by its configured slot
                // number, 4.
                Assert.Equal("Slot 4", Module(modules, Missing).DisplayName);

                // a new module gets a configuration named Model_Serial, shown by its slot
                ModuleConfigModel transceiver = Module(modules, "M9420A_SIM0000001");
                Assert.True(transceiver.Installed);
                Assert.Equal("Slot 2", transceiver.DisplayName);
                Assert.True(Module(modules, NewModule).Installed);
                // Each newly installed module also gets a configuration added.
                Assert.NotNull(xSAConfiguration.Instance.GetConfiguration(NewModule));

                Assert.DoesNotContain(modules.InstalledModuleList, module => module.Name == Missing);
                // Only the missing module is left out of the installed list.
                Assert.Equal(modules.ModuleList.Length - 1, modules.InstalledModuleList.Length);
            }
        }

        [Fact]
        public void StartedModulesShowAsRunning()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                // Both names are plain words, so both become configurations to start.
                var arguments = new CommandLineArguments(new[] { Configured, NewModule });
                try
                {
                    // Each started program writes a note file holding its process id, and
                    // IsRunning is read from these notes.
                    Assert.True(new LauncherUtils().RunMultipleSA(arguments, arguments.ProcessConfigurations));

                    Assert.True(Module(modules, Configured).IsRunning);
                    Assert.True(Module(modules, NewModule).IsRunning);
                    // The missing module was not started, so it must not show as running.
                    Assert.False(Module(modules, Missing).IsRunning);
                    Assert.Equal(StatusEnum.Running, new ModuleConfigVM(Module(modules, Configured)).GetStatusType());
                }
                finally
                {
                    // Deleting each note makes its program exit, so no process outlives the test.
                    foreach (string name in arguments.ProcessConfigurations.Keys)
                    {
                        File.Delete(SingleApplication.NoteFile("Agilent.SA.xSA.exe", name));
                    }
                }
            }
        }

        [Fact]
        public void StatusFollowsInstallationAndHardwareState()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                Assert.Equal(StatusEnum.Uninstalled, new ModuleConfigVM(Module(modules, Missing)).GetStatusType());
                var module = new ModuleConfigVM(Module(modules, Configured));
                Assert.Equal(StatusEnum.Installed, module.GetStatusType());

                // An installed module whose hardware state is unknown is shown as needing an FPGA
                // update.
                Module(modules, Configured).HWStatus = HWStatusEnum.Unknown;
                Assert.Equal(StatusEnum.UpdateFPGA, module.GetStatusType());
                Assert.Equal("Update FPGA", module.Status);
            }
        }

        [Fact]
        public void SavedChangesAreReadBack()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                // Writing once first clears any dirty state left from loading, such as the new
                // module's added configuration.
                xSAConfiguration.MaintenanceInstance.WriteConfigFile();
                Assert.False(xSAConfiguration.MaintenanceInstance.IsDirty);

                // Changing a port through the model marks the maintenance configuration dirty.
                Module(modules, Configured).TelnetPort = 6023;
                Assert.True(xSAConfiguration.MaintenanceInstance.IsDirty);
                xSAConfiguration.MaintenanceInstance.WriteConfigFile();
                Assert.False(xSAConfiguration.MaintenanceInstance.IsDirty);
            }

            // ReadConfiguration reads the saved file as it is, without rewriting it.
            using (ModuleListModel modules = _fixture.ReadConfiguration())
            {
                Assert.Equal(6023, Module(modules, Configured).TelnetPort);
                // The new module's configuration was saved along with the port change.
                Assert.Contains(NewModule, xSAConfiguration.Instance.GetConfigurationNames());
            }
        }

        [Fact]
        public void PortClashIsRefusedWithAStatusMessage()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                ModuleConfigModel module = Module(modules, Configured);
                List<string> messages = StatusMessages(() =>
                {
                    // Port 5125 and HiSLIP device 1 both belong to the missing module, so each
                    // change is refused and the old values 5025 and 0 stay.
                    module.SocketPort = 5125;
                    module.HiSLIPDev = 1;
                });

                Assert.Equal(5025, module.SocketPort);
                Assert.Equal(0, module.HiSLIPDev);
                // The refusal names both the port and the configuration that already holds it.
                Assert.Contains(messages, message => message.Contains("Socket Port to 5125") && message.Contains(Missing));
                Assert.Contains(messages, message => message.Contains("HiSLIP Device number to 1"));

                // No configuration uses 7030, so this change is accepted.
                module.PhysicsPort = 7030;
                Assert.Equal(7030, module.PhysicsPort);
            }
        }

        [Fact]
        public void RenameMovesTheConfigurationAndRefusesBlankOrTakenNames()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                ModuleConfigModel module = Module(modules, Configured);
                List<string> messages = StatusMessages(() =>
                {
                    // A blank name and a name already in use are both refused, and the name stays
                    // unchanged.
                    module.Name = "";
                    module.Name = Missing;
                });
                Assert.Equal(Configured, module.Name);
                Assert.Contains(messages, message => message.Contains("cannot be blank"));
                Assert.Contains(messages, message => message.Contains(Missing + " is already in use"));

                // The space becomes an underscore, and the configuration moves to the new name
                // while keeping its default flag.
                module.Name = "Bench 1";
                Assert.Equal("Bench_1", module.Name);
                Assert.NotNull(xSAConfiguration.Instance.GetConfiguration("Bench_1"));
                Assert.Null(xSAConfiguration.Instance.GetConfiguration(Configured));
                Assert.True(module.IsDefault);
            }
        }

        [Fact]
        public void LaunchTypeAndDefaultAreEditedThroughTheRow()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                var row = new ModuleConfigVM(Module(modules, Missing));
                // The launch type is set as text through the row, and Disabled clears the model's
                // Enabled flag.
                row.LaunchType = "Disabled";
                Assert.Equal(LaunchTypeEnum.Disabled, row.GetLaunchType());
                Assert.False(Module(modules, Missing).Enabled);

                row.LaunchType = "Auto";
                Assert.Equal(LaunchTypeEnum.Auto, row.GetLaunchType());
                // Setting the row to Auto sets the model's launch type to xSALaunchEnum.Auto.
                Assert.Equal(xSALaunchEnum.Auto, Module(modules, Missing).LaunchType);

                // Only one configuration is the default at a time, so marking this one clears the
                // former default.
                row.IsDefault = true;
                Assert.True(Module(modules, Missing).IsDefault);
                Assert.False(Module(modules, Configured).IsDefault);
            }
        }
    }
}
