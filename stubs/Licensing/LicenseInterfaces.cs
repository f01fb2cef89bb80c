// Stand-in for the X-Series licensing framework types (Agilent.SA.LicenseHandlerInterfaces,
// Agilent.SA.LicenseCommonInterfaces): only what the module licence manager names.
namespace Agilent.SA.LicenseHandlerInterfaces
{
    /// <summary>
    /// A source of physical licences (nothing calls through it here).
    /// </summary>
    public interface IPhysicalLicenseSource
    {
    }

    /// <summary>
    /// A provider of physical licences (nothing calls through it here).
    /// </summary>
    public interface IPhysicalLicenseProvider
    {
    }
}

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// A feature and version asked of a licence source.
    /// </summary>
    public sealed class PhysicalLicenseKey
    {
        /// <summary>Feature name.</summary>
        public string Feature { get; }
        /// <summary>Version, as text.</summary>
        public string VersionText { get; }
    }

    /// <summary>
    /// Where a licence comes from.
    /// </summary>
    public enum LicenseSourceEnum
    {
        /// <summary>Stored in a module.</summary>
        Module,
    }

    /// <summary>
    /// Checkout state of a licence.
    /// </summary>
    public enum PhysLicCheckoutState
    {
        /// <summary>It cannot be checked out.</summary>
        StateUnavailable,
    }
}
