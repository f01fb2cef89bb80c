/*
 * Exercises module licensing against the fixture's simulated secure storage. Licence lists are
 * built from the options stored for each module and described from the licence metadata file.
 * Option upgrades are tried when no licence is present. ModularSAModuleLicenseManager is checked
 * as it validates option codes, encrypts them into storage and reads them back. The tests sit in
 * the Launcher collection because the module list, SecureStorage.Instance and the reporting hooks
 * are shared singletons.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Agilent.Sa.Module.Security;
using Agilent.SA.LicenseHandler;
using LaunchModularSA.Model;
using LaunchUtilities;
using Xunit;
using static LaunchModularSA.Tests.LauncherFixture;

namespace LaunchModularSA.Tests
{
    /// <summary>Module licences, upgrades and the options stored in a module.</summary>
    [Collection("Launcher")]
    public class LicensingTests
    {
        private readonly LauncherFixture _fixture;

        public LicensingTests(LauncherFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ModuleLicensesCarryTheirDescriptions()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                // The fixture encoded options B40 and FP2 into this module's storage entry.
                ModuleLicenseModel[] licenses = Module(modules, Configured).ModuleLicenses;

                Assert.Equal(new[] { "M9391A-B40", "M9391A-FP2" }, licenses.Select(license => license.LicenseFeature));
                // Only B40 has an entry in the metadata, so FP2 falls back to its feature name as
                // its description.
                Assert.Equal("Analysis bandwidth, 40 MHz", licenses[0].LicenseDescription);
                Assert.Equal("M9391A-FP2", licenses[1].LicenseDescription);
                // The missing module has no storage entry and gets an empty array.
                Assert.Empty(Module(modules, Missing).ModuleLicenses);
            }
        }

        [Fact]
        public void UpgradeInstallsNothingWithoutALicence()
        {
            using (ModuleListModel modules = _fixture.LoadConfiguration())
            {
                // Starting at -1 keeps a handler that never ran from passing as zero installed.
                int installed = -1;
                var completed = new ManualResetEvent(false);
                modules.UpgradeCompleted += (count, names) =>
                {
                    installed = count;
                    completed.Set();
                };

                modules.ApplyOptionUpgrades();

                // The upgrade reports completion through the event, so the test waits up to 10 s
                // for the signal.
                Assert.True(completed.WaitOne(10000));
                Assert.Equal(0, installed);
                Assert.False(modules.UpgradeLicensesAvailable);

                // a given list of upgrade licences is checked in place of the installed ones
                var reports = new ConcurrentQueue<string>();
                // Debug reports are redirected into the queue so the validation message can be
                // checked.
                ModularSAReporting.Setup(debugReportMessage: reports.Enqueue);
                try
                {
                    completed.Reset();
                    modules.ApplyOptionUpgrades(new[] { "M9391A_B85_MU_MY00000001" });
                    Assert.True(completed.WaitOne(10000));
                }
                finally
                {
                    // Default reporting is restored so later tests do not write into this queue.
                    ModularSAReportingProxy.Initialize();
                }
                Assert.Contains(reports, report => report.EndsWith("'M9391A_B85_MU_MY00000001' is not a valid license"));
            }
        }

        [Fact]
        public void DisposingTheListEndsAWaitForUpgradeAvailability()
        {
            // No using block here, because the list is disposed partway through the test.
            ModuleListModel modules = _fixture.LoadConfiguration();
            Assert.False(modules.UpgradeLicensesAreAvailable());
            Assert.False(modules.UpgradeLicensesAvailable); // the next query is held back for 10 s
            modules.Dispose();

            Stopwatch wait = Stopwatch.StartNew();
            // After disposal, a wait that would otherwise last up to 5 s must return within 2 s.
            modules.UpgradeLicensesAreAvailable(5000);
            Assert.True(wait.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public void StoredOptionsAreEncryptedAndReadBack()
        {
            // The new module's storage entry starts with no Licensing attribute.
            var manager = new ModularSAModuleLicenseManager("M9390A", "MY00000002", LicenseValidator.Instance);
            ISecureStorageModule stored = SecureStorage.Instance.Modules.Single(module => module.SerialNumber == "MY00000002");

            // Options are written through ModuleRxSS using the module's security, and true reports
            // success.
            Assert.True(new ModuleRxSS(stored).SetLicensing(new[] { "B25", "FP2" }, manager.ModuleSecurity));

            // The stored bytes must not contain the option code as plain ASCII.
            Assert.DoesNotContain("FP2", Encoding.ASCII.GetString(stored.Licensing));
            // A fresh manager reads the options back from storage rather than from the first
            // manager's memory.
            var reader = new ModularSAModuleLicenseManager("M9390A", "MY00000002", LicenseValidator.Instance);
            Assert.Equal("Enabled by FP2 stored in M9390A module MY00000002", reader.GetEnabledByText("M9390A-FP2"));
            Assert.Equal(new[] { "B25", "FP2" }, reader.LicensedOptionCodes);
            // Lookup ignores case and the ":1.000" version suffix.
            Assert.True(reader.IsFeatureLicensed("m9390a-b25:1.000"));
            Assert.False(reader.IsFeatureLicensed("M9390A-B40"));
        }

        [Fact]
        public void OptionCodesAreValidatedAndUpgradesNeedALicence()
        {
            var manager = new ModularSAModuleLicenseManager("M9391A", "MY00000001", LicenseValidator.Instance);
            List<string> messages = StatusMessages(() =>
            {
                // The three codes are refused for different reasons: "B4!" has an invalid
                // character, "M9390A-B40" names another model, and "m9391a-b85" is well formed but
                // has no licence.
                Assert.False(manager.AddLicense("B4!"));
                Assert.False(manager.AddLicense("M9390A-B40"));
                Assert.False(manager.AddLicense("m9391a-b85"));
            });

            Assert.Contains(messages, message => message.Contains("invalid character '!'"));
            Assert.Contains(messages, message => message.Contains("does not start with module model number"));
            Assert.Contains(messages, message => message.Contains("No license to update module option list"));
            // An invalid upgrade name applies nothing, and the stored options stay as the fixture
            // set them.
            Assert.Equal(0, manager.ApplyUpgradeLicenses(new[] { "M9391A_B85_MU_MY00000001" }));
            Assert.Equal(new[] { "B40", "FP2" }, manager.LicensedOptionCodes);
        }
    }
}
