/*
 * Read-only view-model wrapper that forwards one ModuleLicenseModel's feature name and description
 * for display, with no state of its own.
 */
using LaunchModularSA.Model;
using System.Windows;

namespace LaunchModularSA.ViewModel
{
    class ModuleLicenseVM
    {
        private ModuleLicenseModel _moduleLicense;

        public ModuleLicenseVM(ModuleLicenseModel moduleLicense)
        {
            _moduleLicense = moduleLicense;
        }

        public string LicenseFeature
        {
            get { return _moduleLicense.LicenseFeature; }
        }

        public string LicenseDescription
        {
            get { return _moduleLicense.LicenseDescription; }
        }
    }
}
