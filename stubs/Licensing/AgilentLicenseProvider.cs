// Stand-in for the Keysight licence server client (Keysight.Ccl.Licensing.Api.Full).
// A stand-in that always refuses: no licence is installed, none validates, and there is no way
// to make one. Its events are never raised.
using System;
using System.Collections.Generic;
using System.IO;

namespace Keysight.Ccl.Licensing.Api.Full
{
    /// <summary>
    /// The licence server connection.
    /// </summary>
    public static class AgilentLicenseProvider
    {
        /// <summary>Raised when a licence is removed.</summary>
        public static event Action<AgilentLicense> LicenseRemovedEvent;
        /// <summary>Raised when a licence is installed.</summary>
        public static event Action<AgilentLicense> LicenseInstalledEvent;
        /// <summary>Raised when a licence expires.</summary>
        public static event Action<AgilentLicense> LicenseExpiredEvent;
        /// <summary>Raised when the clock was set back.</summary>
        public static event Action TimeRollbackEvent;

        /// <summary>Folder of the local licence files.</summary>
        public static string LicensePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Agilent", "licensing"); }
        }

        /// <summary>Connects to the licence server.</summary>
        public static void Init()
        {
        }

        /// <summary>Disconnects from the licence server.</summary>
        public static void Finish()
        {
        }

        /// <summary>The installed licences: none.</summary>
        public static IEnumerable<AgilentLicense> InstalledFeatureDefinitions()
        {
            return new AgilentLicense[0];
        }

        /// <summary>Whether a licence for the feature and version is valid: never.</summary>
        public static bool TryValidate(string feature, string version)
        {
            return false;
        }
    }

    /// <summary>
    /// One licence of the server (none can be made).
    /// </summary>
    public sealed class AgilentLicense
    {
        private AgilentLicense()
        {
        }

        /// <summary>Licensed feature.</summary>
        public string Feature { get; }
        /// <summary>Licensed version.</summary>
        public string Version { get; }
        /// <summary>Expiry date.</summary>
        public DateTime ExpirationDateAsDateTime { get; }
        /// <summary>Whether a remote server serves it.</summary>
        public bool IsServedRemotely { get; }
        /// <summary>Whether it can be used on this machine.</summary>
        public bool IsUsableLocally { get; }
        /// <summary>Whether it is a counted licence.</summary>
        public bool IsCountedLicense { get; }
    }
}
