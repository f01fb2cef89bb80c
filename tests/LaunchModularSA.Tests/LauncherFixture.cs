using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.Sa.SystemBase;
using Agilent.SA.LicenseHandler;
using LaunchModularSA.Model;
using LaunchUtilities;
using Xunit;

namespace LaunchModularSA.Tests
{
    /// <summary>
    /// One simulated machine for the tests that use the launcher's singletons: in a temp folder, a
    /// configuration file (simulated physics), a simulated secure storage file and a Program Files folder
    /// with licence metadata. The first module list made here fixes the simulation for the whole run.
    /// </summary>
    public sealed class LauncherFixture : IDisposable
    {
        /// <summary>Configured and installed; holds options B40 and FP2.</summary>
        internal const string Configured = "M9391A_MY00000001";
        /// <summary>Installed, not configured.</summary>
        internal const string NewModule = "M9390A_MY00000002";
        /// <summary>Configured, not installed.</summary>
        internal const string Missing = "M9391A_MY00000003";

        /// <summary>
        /// MY00000003 has no secure storage entry, so it is configured but not installed. Its ports
        /// (5125) and HiSLIP device 1 are the values the port clash test reuses.
        /// </summary>
        private const string ConfigurationXml =
@"<xSAConfiguration IsSimulatedPhysics='True' DefaultConfigName='M9391A_MY00000001'>
  <ProcessConfig ConfigurationName='M9391A_MY00000001' LaunchType='Auto' HostIdModel='M9391A' HostIdSerialNumber='MY00000001'
                 TelnetPort='5023' SocketPort='5025' PhysicsServerPort='5030' HiSLIPDeviceNumber='0' ChassisNumber='1' SlotNumber='2' />
  <ProcessConfig ConfigurationName='M9391A_MY00000003' HostIdModel='M9391A' HostIdSerialNumber='MY00000003'
                 TelnetPort='5123' SocketPort='5125' PhysicsServerPort='5130' HiSLIPDeviceNumber='1' ChassisNumber='1' SlotNumber='4' />
</xSAConfiguration>";

        /// <summary>
        /// {0} takes the Base64 options encoded in the constructor. M9390A has no ProcessConfig, so
        /// it is installed but not configured.
        /// </summary>
        private const string SecureStorageXml =
@"<SecureStorage>
  <Module ModelNumber='M9391A' SerialNumber='MY00000001' BusNumber='5' Initialized='Initialized' Licensing='{0}' />
  <Module ModelNumber='M9390A' SerialNumber='MY00000002' BusNumber='6' Initialized='Initialized' />
</SecureStorage>";

        /// <summary>
        /// Only B40 has a description here; FP2 falls back to its feature name.
        /// </summary>
        private const string LicenseMetadataXml =
@"<my:LicenseMetadata xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2005-05-15T22:01:04'>
  <my:HWLicenseInfo>
    <my:HW_ID-FeatureName>M9391A-B40</my:HW_ID-FeatureName>
    <my:HW_Description>Analysis bandwidth, 40 MHz</my:HW_Description>
  </my:HWLicenseInfo>
</my:LicenseMetadata>";

        public LauncherFixture()
        {
            // A fresh GUID per run keeps the folder apart from other runs and leftover folders.
            Folder = Path.Combine(Path.GetTempPath(), "LaunchModularSA.Tests." + Guid.NewGuid().ToString("N"));
            string metadataFolder = Path.Combine(Folder, "ProgramFiles", "Agilent", "ACCL", "Licensing", "bin");
            Directory.CreateDirectory(metadataFolder);
            File.WriteAllText(Path.Combine(metadataFolder, "LicenseMetadata.xml"), LicenseMetadataXml);
            // Process-wide and never restored, so licence metadata is read from the temp folder
            // for the whole run.
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Folder, "ProgramFiles"));

            // The options are encoded for this model and serial, so they belong only to the
            // Configured module.
            byte[] options = ModularSAModuleLicenseManager.StorageEncoderBase.Encode(
                new ModularSASecurity("M9391A", "MY00000001"), new[] { "B40", "FP2" });
            File.WriteAllText(Path.Combine(Folder, "ModularSASimulatedSS.xml"),
                string.Format(SecureStorageXml, Convert.ToBase64String(options)));
            // Builds the first module list here, so the simulation fixed for the run comes from
            // this fixture's files.
            LoadConfiguration().Dispose();
        }

        internal string Folder { get; private set; }

        internal string ConfigFile
        {
            get { return Path.Combine(Folder, "xSAConfigurations.xml"); }
        }

        /// <summary>Starts again from the fixture's configuration file and lists the modules.</summary>
        internal ModuleListModel LoadConfiguration()
        {
            // Overwrites anything a previous test saved, so each test that loads starts from the
            // same modules.
            File.WriteAllText(ConfigFile, ConfigurationXml);
            return ReadConfiguration();
        }

        /// <summary>Reads the configuration file as it is and lists the modules, as the launcher starts.</summary>
        internal ModuleListModel ReadConfiguration()
        {
            // Without the reset the singleton would keep the configuration of an earlier test.
            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance("N/A", ConfigFile);
            return new ModuleListModel();
        }

        internal static ModuleConfigModel Module(ModuleListModel modules, string name)
        {
            // Single throws when the name is absent or duplicated, so a wrong name fails the test
            // at once.
            return modules.ModuleList.Single(module => module.Name == name);
        }

        /// <summary>Runs action and returns the status messages it reported through DiagStatsUtils.</summary>
        internal static List<string> StatusMessages(Action action)
        {
            var messages = new List<string>();
            StatusMessageDelegate onStatus = messages.Add;
            DiagStatsUtils.StatusEvent += onStatus;
            try
            {
                action();
            }
            finally
            {
                // Unsubscribes even if action throws, so later tests do not add to this list.
                DiagStatsUtils.StatusEvent -= onStatus;
            }
            return messages;
        }

        public void Dispose()
        {
            // Recursive, so everything the tests wrote under the folder goes too.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// All classes in this collection share one fixture, and xUnit does not run them in parallel
    /// with each other.
    /// </summary>
    [CollectionDefinition("Launcher")]
    public class LauncherCollection : ICollectionFixture<LauncherFixture>
    {
    }
}
