namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Validates licences on behalf of the module licence handler, e.g. the licences of the licence server.
    /// </summary>
    public interface IExternalLicenseValidator
    {
        /// <summary>True when a valid licence for the feature is installed.</summary>
        bool IsFeatureLicensed(string feature);

        /// <summary>Deletes the licence of the feature once it has been used.</summary>
        void DeleteFeature(string feature);
    }

    /// <summary>Notifies that the set of installed licences has changed.</summary>
    public delegate void LicensesChangedDelegate();
}
