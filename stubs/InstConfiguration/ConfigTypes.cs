// Stand-in for the xSA libraries Xsa.InstConfiguration and Keysight.SA.InstConfInterfaces:
// the interfaces, enums and small helper types of the instrument configuration. Not the maker's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xsa.InstConfiguration;

namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>
    /// The host id of this machine.
    /// </summary>
    public interface IxSAHostID
    {
        /// <summary>A stable id of this machine.</summary>
        string HostId { get; }
    }

    /// <summary>
    /// Read side of the whole configuration.
    /// </summary>
    public interface IxSAConfiguration : IxSAHostID
    {
        /// <summary>True once at least one process configuration exists.</summary>
        bool ValidConfigurationExists { get; }

        /// <summary>True when the instrument simulates its hardware.</summary>
        bool IsSimulatedPhysics { get; }

        /// <summary>Name of the default process configuration ("" if none).</summary>
        string DefaultConfigName { get; }

        /// <summary>Family configuration of the current process configuration; never null.</summary>
        IFamilyConfigMaintenance CurrentFamilyConfig { get; }

        /// <summary>The process configuration with this name, or null.</summary>
        IxSAProcessConfiguration GetConfiguration(string name);
        /// <summary>Names of all process configurations.</summary>
        string[] GetConfigurationNames();
        /// <summary>Folder of the configuration file.</summary>
        string GetConfigFileFolder();
    }

    /// <summary>
    /// Update side of the whole configuration.
    /// </summary>
    public interface IxSAConfigMaintenance
    {
        /// <summary>True after a change, until written or read again.</summary>
        bool IsDirty { get; }

        /// <summary>Sets the default process configuration by name.</summary>
        string DefaultConfiguration { set; }

        /// <summary>Family configurations by family.</summary>
        IDictionary<ProductFamilyEnum, IFamilyConfigMaintenance> FamilyConfigs { get; }

        /// <summary>Adds an empty family configuration (or returns the existing one).</summary>
        IFamilyConfigMaintenance CreateDefaultFamilyConfig(ProductFamilyEnum family);
        /// <summary>New process configuration with free ports and HiSLIP device; not yet added.</summary>
        IProcessConfigMaintenance CreateProcessConfiguration(string name, string displayName, bool autoLaunch, xSAModelSerNumSource source);
        /// <summary>Copy of the source's settings under a new name; not yet added.</summary>
        IProcessConfigMaintenance CreateProcessConfiguration(string name, string rawName, IProcessConfigMaintenance source);
        /// <summary>Adds a process configuration (replaces one of the same name).</summary>
        void AddConfig(IProcessConfigMaintenance config);
        /// <summary>Removes the process configuration with this name.</summary>
        void RemoveConfig(string name);
        /// <summary>The update interface of a process configuration.</summary>
        IProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration config);
        /// <summary>A usable configuration name made from the value.</summary>
        string ValidateConfigName(string value);
        /// <summary>Checks a telnet port against the other configurations.</summary>
        bool ValidTelnetPort(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision);
        /// <summary>Checks a socket port against the other configurations.</summary>
        bool ValidSocketPort(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision);
        /// <summary>Checks a physics server port against the other configurations.</summary>
        bool ValidPhysicsServerPort(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision);
        /// <summary>Checks a HiSLIP device number against the other configurations.</summary>
        bool ValidHiSlipDev(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision);
        /// <summary>Writes the configuration file.</summary>
        void WriteConfigFile();
        /// <summary>Reads the configuration from a file ("" = the current file).</summary>
        void ReadConfigFile(string path);
    }
}

namespace Xsa.InstConfiguration
{
    #region Enums

    /// <summary>Product families known by model number.</summary>
    public enum ProductFamilyEnum
    {
        Invalid,
        ModularSA,
        VXT,
        M9390,
        M9391,
        M9420,
        M9421
    }

    /// <summary>How a process configuration is launched.</summary>
    public enum xSALaunchEnum
    {
        Manual,
        Auto
    }

    /// <summary>Hardware state of a process configuration.</summary>
    public enum HWStatusEnum
    {
        Auto,
        Disconnect,
        Unknown
    }

    /// <summary>Where a new configuration's model and serial number come from.</summary>
    public enum xSAModelSerNumSource
    {
        /// <summary>No source: the configuration carries its own (HostIdEnabled).</summary>
        NoSource,
        /// <summary>From the family configuration (HostIdEnabled false).</summary>
        FamilyConfig
    }

    #endregion

    #region Process and family configuration interfaces

    /// <summary>
    /// Read side of a process configuration.
    /// </summary>
    public interface IxSAProcessConfiguration
    {
        /// <summary>Unique name of the configuration.</summary>
        string ConfigurationName { get; }

        /// <summary>Model number of the module ("" if not held).</summary>
        string HostIdModel { get; }

        /// <summary>Serial number of the module ("" if not held).</summary>
        string HostIdSerialNumber { get; }
    }

    /// <summary>
    /// Update side of a process configuration.
    /// </summary>
    public interface IProcessConfigMaintenance : IxSAProcessConfiguration
    {
        /// <summary>Model number of the module.</summary>
        new string HostIdModel { get; set; }

        /// <summary>Serial number of the module.</summary>
        new string HostIdSerialNumber { get; set; }

        /// <summary>True when the configuration holds its own model and serial number.</summary>
        bool HostIdEnabled { get; }

        /// <summary>Family from the model number.</summary>
        ProductFamilyEnum ProductFamily { get; }

        /// <summary>Name shown to the user.</summary>
        string DisplayName { get; set; }

        /// <summary>False: the configuration is not launched.</summary>
        bool Enabled { get; set; }

        /// <summary>Launch type.</summary>
        xSALaunchEnum LaunchType { get; set; }

        /// <summary>Hardware state.</summary>
        HWStatusEnum HWStatus { get; set; }

        /// <summary>SCPI telnet port.</summary>
        int TelnetPort { get; set; }

        /// <summary>SCPI socket port.</summary>
        int SocketPort { get; set; }

        /// <summary>Physics server port.</summary>
        int PhysicsServerPort { get; set; }

        /// <summary>HiSLIP device number (hislipN).</summary>
        int HiSLIPDeviceNumber { get; set; }

        /// <summary>PXI chassis number.</summary>
        short ChassisNumber { get; set; }

        /// <summary>PCI bus number.</summary>
        short BusNumber { get; set; }

        /// <summary>PCI device number.</summary>
        short DeviceNumber { get; set; }

        /// <summary>PXI slot number.</summary>
        int SlotNumber { get; set; }

        /// <summary>PCI address.</summary>
        short PCIAddress { get; set; }
    }

    /// <summary>
    /// Configuration of a product family.
    /// </summary>
    public interface IFamilyConfigMaintenance
    {
        /// <summary>The family.</summary>
        ProductFamilyEnum ProductFamily { get; }

        /// <summary>Model number used when a configuration holds none.</summary>
        string ModelNumber { get; }

        /// <summary>Serial number used when a configuration holds none.</summary>
        string SerialNumber { get; }
    }

    #endregion

    #region Helper types

    /// <summary>
    /// Result of a port or HiSLIP check: the other configuration that already uses the value.
    /// </summary>
    public class CollisionInfo
    {
        internal CollisionInfo(string configName, string itemName)
        {
            Collided = configName != null;
            ConfigName = configName ?? string.Empty;
            ItemName = itemName;
        }

        /// <summary>True when another configuration uses the value.</summary>
        public bool Collided { get; private set; }

        /// <summary>Name of the other configuration.</summary>
        public string ConfigName { get; private set; }

        /// <summary>The item checked, e.g. "Telnet Port".</summary>
        public string ItemName { get; private set; }
    }

    /// <summary>
    /// Holds the where-to-post choice of the reporting helper.
    /// </summary>
    public static class RegAndConfigHelper
    {
        /// <summary>Where an error is posted.</summary>
        public enum PostInstErrorEnum
        {
            PostToNone,
            PostToDebugLog
        }
    }

    /// <summary>
    /// Reporting callbacks the configuration uses when something fails.
    /// </summary>
    public interface IRacHelper
    {
        /// <summary>Switch for debug output.</summary>
        TraceSwitch DebugSwitch { get; }

        /// <summary>An unknown product name was met.</summary>
        void OnProductNameValueAccessError(string unknownMsg);
        /// <summary>Posts a warning.</summary>
        void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        /// <summary>Posts an error.</summary>
        void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        /// <summary>Posts an exception.</summary>
        void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError);
        /// <summary>Reports a status message.</summary>
        void ReportDebugStatus(string codeSegment, string msg);
    }

    /// <summary>Resets the static fields of a type.</summary>
    public delegate void StaticResetDelegate();
    /// <summary>
    /// Keeps the static-reset delegates of types.
    /// </summary>
    public static class StaticResetHandler
    {
        private static readonly Dictionary<Type, StaticResetDelegate> _handlers = new Dictionary<Type, StaticResetDelegate>();

        /// <summary>Registers the reset delegate of a type.</summary>
        public static void Register(Type type, StaticResetDelegate handler)
        {
            _handlers[type] = handler;
        }
    }

    #endregion
}
