/*
 * Runs the module list's option upgrades as a blocking maintenance step under its own task name.
 * DoMaintenanceTask works on the list stored by SetModuleList, and DisposeModel drops that
 * reference.
 */
using System.Threading;
using LaunchModularSA.Model;

namespace LaunchModularSA.ViewModel
{
    /// <summary>
    /// Installs the available upgrade licences into every module, as a maintenance task.
    /// </summary>
    internal class InstallUpgradeLicenseViewModel : MaintenanceTaskViewModel<ModuleListModel>
    {
        private ModuleListModel _moduleList;

        protected override string DefaultTaskName
        {
            get { return "Install Upgrade Licenses"; }
        }

        protected override void SetModuleList(ModuleListModel moduleList)
        {
            _moduleList = moduleList;
        }

        protected override void DoMaintenanceTask()
        {
            PostStatusMessage("Installing module upgrade licenses ...");
            _moduleList.ApplyOptionUpgrades();
            // Checks every 100 ms until the list reports the upgrade finished. This blocks the
            // calling thread and has no timeout.
            while (_moduleList.OptionUpgradeInProcess)
            {
                Thread.Sleep(100);
            }
        }

        protected override bool AfterMaintenanceTask()
        {
            return false;
        }

        protected override void DisposeModel()
        {
            _moduleList = null;
        }
    }
}
