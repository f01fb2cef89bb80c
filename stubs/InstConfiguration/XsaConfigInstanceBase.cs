// Stand-in for Xsa.InstConfiguration's configuration instance (an xSA library): process configurations
// held in memory and kept in one XML file. Not the maker's code.
//
// File shape (every attribute is written; a missing one reads as the default noted):
//
// <xSAConfiguration IsSimulatedPhysics="True" DefaultConfigName="M9391A_SN1">    (False, "")
//   <FamilyConfig ProductFamily="M9391" ModelNumber="M9391A" SerialNumber="SN1" />   ("", "")
//   <ProcessConfig ConfigurationName="M9391A_SN1" DisplayName="Slot 2"               (required, "")
//                  Enabled="True" LaunchType="Auto" HWStatus="Auto"                 (True, Manual, Auto)
//                  HostIdEnabled="True" HostIdModel="M9391A" HostIdSerialNumber="SN1" (True, "", "")
//                  TelnetPort="5023" SocketPort="5025" PhysicsServerPort="5030" HiSLIPDeviceNumber="0"
//                  ChassisNumber="1" BusNumber="5" DeviceNumber="0" SlotNumber="2" PCIAddress="0" />  (all 0)
// </xSAConfiguration>
//
// New configurations get the first free value of base + n * step: telnet 5023, socket 5025 and
// physics 5030 in steps of 100; HiSLIP device 0 in steps of 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Base of the program's configuration singleton: process and family configurations and their file.
    /// </summary>
    public abstract class XsaConfigInstanceBase : IxSAConfiguration, IxSAConfigMaintenance
    {
        #region Fields and statics

        private const string DefaultFileName = "xSAConfigurations.xml";
        private const RegAndConfigHelper.PostInstErrorEnum Post = RegAndConfigHelper.PostInstErrorEnum.PostToDebugLog;

        private static XsaConfigInstanceBase _theInstance;

        private readonly List<ProcessConfiguration> _configs = new List<ProcessConfiguration>();
        private readonly Dictionary<ProductFamilyEnum, IFamilyConfigMaintenance> _familyConfigs = new Dictionary<ProductFamilyEnum, IFamilyConfigMaintenance>();
        private readonly FamilyConfiguration _noFamily = new FamilyConfiguration(ProductFamilyEnum.Invalid, "", "");
        private readonly string _currentConfig;
        private readonly IRacHelper _racHelper;
        private string _configFile;
        private bool _loaded;
        private bool _simulatedPhysics;
        private string _defaultConfigName = "";

        /// <summary>The one instance (null until created or after ResetStatics).</summary>
        public static XsaConfigInstanceBase TheInstance { get { return _theInstance; } }

        /// <summary>True when the instance exists and read its file (a missing file counts as read).</summary>
        public static bool ConfigIsLoaded { get { return _theInstance != null && _theInstance._loaded; } }

        /// <summary>Forgets the instance.</summary>
        public static void ResetStatics()
        {
            _theInstance = null;
        }

        #endregion

        #region Construction

        /// <summary>
        /// Creates the instance and reads the file named (null or "" = the default file) if it exists.
        /// </summary>
        protected XsaConfigInstanceBase(string currentConfig, string configFile, IRacHelper racHelper)
        {
            _currentConfig = currentConfig;
            _racHelper = racHelper;
            _configFile = string.IsNullOrEmpty(configFile)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                               "Agilent", "X-Series Instrument", DefaultFileName)
                : Path.GetFullPath(configFile);
            _theInstance = this;
            ReadConfigFile("");
        }

        /// <summary>The read interface.</summary>
        public IxSAConfiguration PublicInterface { get { return this; } }

        /// <summary>The update interface.</summary>
        public IxSAConfigMaintenance MaintenanceInterface { get { return this; } }

        #endregion

        #region IxSAConfiguration

        /// <summary>The machine name, upper case.</summary>
        public string HostId { get { return Environment.MachineName.ToUpperInvariant(); } }

        /// <summary>True once a process configuration exists.</summary>
        public bool ValidConfigurationExists { get { return _configs.Count > 0; } }

        /// <summary>The simulated-physics flag of the file.</summary>
        public bool IsSimulatedPhysics { get { return _simulatedPhysics; } }

        /// <summary>Name of the default configuration.</summary>
        public string DefaultConfigName { get { return _defaultConfigName; } }

        /// <summary>Family configuration of the current configuration, else an empty one.</summary>
        public IFamilyConfigMaintenance CurrentFamilyConfig
        {
            get
            {
                IFamilyConfigMaintenance family;
                ProcessConfiguration current = Find(_currentConfig);
                if (current != null && _familyConfigs.TryGetValue(current.ProductFamily, out family))
                {
                    return family;
                }
                return _noFamily;
            }
        }

        /// <summary>The configuration with this name, or null.</summary>
        public IxSAProcessConfiguration GetConfiguration(string name)
        {
            return Find(name);
        }

        /// <summary>Names of all configurations, in file order.</summary>
        public string[] GetConfigurationNames()
        {
            return _configs.Select(c => c.ConfigurationName).ToArray();
        }

        /// <summary>Folder of the configuration file.</summary>
        public string GetConfigFileFolder()
        {
            return Path.GetDirectoryName(_configFile);
        }

        #endregion

        #region IxSAConfigMaintenance

        /// <summary>True after a change, until written or read.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>Sets the default configuration by name.</summary>
        public string DefaultConfiguration
        {
            set
            {
                if (_defaultConfigName != value)
                {
                    _defaultConfigName = value ?? "";
                    MarkDirty();
                }
            }
        }

        /// <summary>Family configurations by family.</summary>
        public IDictionary<ProductFamilyEnum, IFamilyConfigMaintenance> FamilyConfigs { get { return _familyConfigs; } }

        /// <summary>Adds an empty family configuration, or returns the existing one.</summary>
        public IFamilyConfigMaintenance CreateDefaultFamilyConfig(ProductFamilyEnum family)
        {
            IFamilyConfigMaintenance config;
            if (!_familyConfigs.TryGetValue(family, out config))
            {
                config = new FamilyConfiguration(family, "", "");
                _familyConfigs.Add(family, config);
                MarkDirty();
            }
            return config;
        }

        /// <summary>New configuration with free ports and HiSLIP device; not yet added.</summary>
        public IProcessConfigMaintenance CreateProcessConfiguration(string name, string displayName, bool autoLaunch, xSAModelSerNumSource source)
        {
            var config = new ProcessConfiguration(this, name);
            config.TelnetPort = NextFree(5023, 100, c => c.TelnetPort);
            config.SocketPort = NextFree(5025, 100, c => c.SocketPort);
            config.PhysicsServerPort = NextFree(5030, 100, c => c.PhysicsServerPort);
            config.HiSLIPDeviceNumber = NextFree(0, 1, c => c.HiSLIPDeviceNumber);
            config.DisplayName = displayName;
            config.LaunchType = autoLaunch ? xSALaunchEnum.Auto : xSALaunchEnum.Manual;
            config.HostIdEnabled = source == xSAModelSerNumSource.NoSource;
            MarkDirty();
            return config;
        }

        /// <summary>Copy of the source's settings under a new name (a default source makes the copy the default); not yet added.</summary>
        public IProcessConfigMaintenance CreateProcessConfiguration(string name, string rawName, IProcessConfigMaintenance source)
        {
            var config = new ProcessConfiguration(this, name);
            foreach (PropertyInfo item in ProcessConfiguration.FileItems)
            {
                item.SetValue(config, item.GetValue(source));
            }
            if (_defaultConfigName == source.ConfigurationName)
            {
                _defaultConfigName = name;
            }
            if (rawName != name)
            {
                _racHelper.ReportDebugStatus("CreateProcessConfiguration", string.Format("'{0}' is stored as '{1}'", rawName, name));
            }
            MarkDirty();
            return config;
        }

        /// <summary>Adds a configuration, replacing one of the same name.</summary>
        public void AddConfig(IProcessConfigMaintenance config)
        {
            _configs.RemoveAll(c => c.ConfigurationName == config.ConfigurationName);
            _configs.Add((ProcessConfiguration)config);
            MarkDirty();
        }

        /// <summary>Removes the configuration with this name.</summary>
        public void RemoveConfig(string name)
        {
            if (_configs.RemoveAll(c => c.ConfigurationName == name) > 0)
            {
                MarkDirty();
            }
        }

        /// <summary>The update interface of a configuration.</summary>
        public IProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration config)
        {
            return config as IProcessConfigMaintenance;
        }

        /// <summary>Trimmed value with every character other than a letter, digit, '_', '-' or '.' made '_'.</summary>
        public string ValidateConfigName(string value)
        {
            var name = new StringBuilder((value ?? "").Trim());
            for (int i = 0; i < name.Length; i++)
            {
                if (!char.IsLetterOrDigit(name[i]) && "_-.".IndexOf(name[i]) < 0)
                {
                    name[i] = '_';
                }
            }
            return name.ToString();
        }

        /// <summary>Checks a telnet port against the other configurations.</summary>
        public bool ValidTelnetPort(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision)
        {
            return Check("Telnet Port", value, c => c.TelnetPort, config, out info, reportCollision);
        }

        /// <summary>Checks a socket port against the other configurations.</summary>
        public bool ValidSocketPort(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision)
        {
            return Check("Socket Port", value, c => c.SocketPort, config, out info, reportCollision);
        }

        /// <summary>Checks a physics server port against the other configurations.</summary>
        public bool ValidPhysicsServerPort(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision)
        {
            return Check("Physics Server Port", value, c => c.PhysicsServerPort, config, out info, reportCollision);
        }

        /// <summary>Checks a HiSLIP device number against the other configurations.</summary>
        public bool ValidHiSlipDev(int value, IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision)
        {
            return Check("HiSLIP Device Number", value, c => c.HiSLIPDeviceNumber, config, out info, reportCollision);
        }

        #endregion

        #region File

        /// <summary>Writes the configuration file (failure is reported; the configuration stays dirty).</summary>
        public void WriteConfigFile()
        {
            try
            {
                var root = new XElement("xSAConfiguration",
                    new XAttribute("IsSimulatedPhysics", _simulatedPhysics),
                    new XAttribute("DefaultConfigName", _defaultConfigName));
                foreach (IFamilyConfigMaintenance family in _familyConfigs.Values)
                {
                    root.Add(new XElement("FamilyConfig",
                        new XAttribute("ProductFamily", family.ProductFamily),
                        new XAttribute("ModelNumber", family.ModelNumber),
                        new XAttribute("SerialNumber", family.SerialNumber)));
                }
                foreach (ProcessConfiguration config in _configs)
                {
                    var element = new XElement("ProcessConfig", new XAttribute("ConfigurationName", config.ConfigurationName));
                    foreach (PropertyInfo item in ProcessConfiguration.FileItems)
                    {
                        element.Add(new XAttribute(item.Name, Convert.ToString(item.GetValue(config), CultureInfo.InvariantCulture)));
                    }
                    root.Add(element);
                }
                Directory.CreateDirectory(GetConfigFileFolder());
                new XDocument(root).Save(_configFile);
                IsDirty = false;
            }
            catch (Exception ex)
            {
                _racHelper.PostDebugException("WriteConfigFile", "Cannot write " + _configFile, ex, false, Post);
            }
        }

        /// <summary>Reads the configuration from a file ("" = the current file); a missing file = no configurations.</summary>
        public void ReadConfigFile(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                _configFile = Path.GetFullPath(path);
            }
            _configs.Clear();
            _familyConfigs.Clear();
            _simulatedPhysics = false;
            _defaultConfigName = "";
            _loaded = false;
            try
            {
                if (File.Exists(_configFile))
                {
                    XElement root = XDocument.Load(_configFile).Root;
                    _simulatedPhysics = bool.Parse(Attr(root, "IsSimulatedPhysics", "false"));
                    _defaultConfigName = Attr(root, "DefaultConfigName", "");
                    foreach (XElement element in root.Elements("FamilyConfig"))
                    {
                        var family = new FamilyConfiguration(
                            (ProductFamilyEnum)Enum.Parse(typeof(ProductFamilyEnum), Attr(element, "ProductFamily", ""), true),
                            Attr(element, "ModelNumber", ""), Attr(element, "SerialNumber", ""));
                        _familyConfigs[family.ProductFamily] = family;
                    }
                    foreach (XElement element in root.Elements("ProcessConfig"))
                    {
                        _configs.Add(ReadProcessConfig(element));
                    }
                }
                _loaded = true;
                if (_racHelper.DebugSwitch.TraceInfo)
                {
                    _racHelper.ReportDebugStatus("ReadConfigFile", string.Format("{0} configurations from {1}", _configs.Count, _configFile));
                }
            }
            catch (Exception ex)
            {
                _configs.Clear();
                _familyConfigs.Clear();
                _racHelper.PostDebugException("ReadConfigFile", "Cannot read " + _configFile, ex, false, Post);
            }
            IsDirty = false;
        }

        private ProcessConfiguration ReadProcessConfig(XElement element)
        {
            string name = Attr(element, "ConfigurationName", "");
            if (name.Length == 0)
            {
                throw new FormatException("A ProcessConfig has no ConfigurationName");
            }
            var config = new ProcessConfiguration(this, name);
            foreach (PropertyInfo item in ProcessConfiguration.FileItems)
            {
                string text = Attr(element, item.Name, null);
                if (text != null)
                {
                    item.SetValue(config, item.PropertyType.IsEnum
                        ? Enum.Parse(item.PropertyType, text, true)
                        : Convert.ChangeType(text, item.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            return config;
        }

        private static string Attr(XElement element, string name, string defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? defaultValue : attribute.Value;
        }

        #endregion

        #region Helpers

        internal void MarkDirty()
        {
            IsDirty = true;
        }

        internal void OnUnknownProductName(string msg)
        {
            _racHelper.OnProductNameValueAccessError(msg);
        }

        private ProcessConfiguration Find(string name)
        {
            return _configs.FirstOrDefault(c => c.ConfigurationName == name);
        }

        private int NextFree(int first, int step, Func<ProcessConfiguration, int> item)
        {
            int value = first;
            while (_configs.Any(c => item(c) == value))
            {
                value += step;
            }
            return value;
        }

        private bool Check(string itemName, int value, Func<ProcessConfiguration, int> item,
                           IxSAProcessConfiguration config, out CollisionInfo info, bool reportCollision)
        {
            ProcessConfiguration other = _configs.FirstOrDefault(c => c.ConfigurationName != config.ConfigurationName && item(c) == value);
            info = new CollisionInfo(other == null ? null : other.ConfigurationName, itemName);
            if (info.Collided && reportCollision)
            {
                _racHelper.PostDebugWarning("Valid " + itemName,
                    string.Format("{0} {1} is already used by {2}", itemName, value, info.ConfigName), Post);
            }
            return !info.Collided;
        }

        #endregion
    }

    /// <summary>
    /// One process configuration; every setter marks the owner dirty when the value changes.
    /// </summary>
    internal sealed class ProcessConfiguration : IProcessConfigMaintenance
    {
        /// <summary>The properties kept in the file (besides ConfigurationName), also those copied.</summary>
        internal static readonly PropertyInfo[] FileItems = new[]
        {
            "DisplayName", "Enabled", "LaunchType", "HWStatus", "HostIdEnabled", "HostIdModel", "HostIdSerialNumber",
            "TelnetPort", "SocketPort", "PhysicsServerPort", "HiSLIPDeviceNumber",
            "ChassisNumber", "BusNumber", "DeviceNumber", "SlotNumber", "PCIAddress"
        }.Select(n => typeof(ProcessConfiguration).GetProperty(n)).ToArray();

        private readonly XsaConfigInstanceBase _owner;
        private string _displayName = "";
        private bool _enabled = true;
        private xSALaunchEnum _launchType = xSALaunchEnum.Manual;
        private HWStatusEnum _hwStatus = HWStatusEnum.Auto;
        private bool _hostIdEnabled = true;
        private string _hostIdModel = "";
        private string _hostIdSerialNumber = "";
        private int _telnetPort;
        private int _socketPort;
        private int _physicsServerPort;
        private int _hiSlipDeviceNumber;
        private short _chassisNumber;
        private short _busNumber;
        private short _deviceNumber;
        private int _slotNumber;
        private short _pciAddress;

        internal ProcessConfiguration(XsaConfigInstanceBase owner, string name)
        {
            _owner = owner;
            ConfigurationName = name;
        }

        public string ConfigurationName { get; private set; }
        public string DisplayName { get { return _displayName; } set { Set(ref _displayName, value ?? ""); } }
        public bool Enabled { get { return _enabled; } set { Set(ref _enabled, value); } }
        public xSALaunchEnum LaunchType { get { return _launchType; } set { Set(ref _launchType, value); } }
        public HWStatusEnum HWStatus { get { return _hwStatus; } set { Set(ref _hwStatus, value); } }
        public bool HostIdEnabled { get { return _hostIdEnabled; } set { Set(ref _hostIdEnabled, value); } }
        public string HostIdModel { get { return _hostIdEnabled ? _hostIdModel : ""; } set { Set(ref _hostIdModel, value ?? ""); } }
        public string HostIdSerialNumber { get { return _hostIdEnabled ? _hostIdSerialNumber : ""; } set { Set(ref _hostIdSerialNumber, value ?? ""); } }
        public int TelnetPort { get { return _telnetPort; } set { Set(ref _telnetPort, value); } }
        public int SocketPort { get { return _socketPort; } set { Set(ref _socketPort, value); } }
        public int PhysicsServerPort { get { return _physicsServerPort; } set { Set(ref _physicsServerPort, value); } }
        public int HiSLIPDeviceNumber { get { return _hiSlipDeviceNumber; } set { Set(ref _hiSlipDeviceNumber, value); } }
        public short ChassisNumber { get { return _chassisNumber; } set { Set(ref _chassisNumber, value); } }
        public short BusNumber { get { return _busNumber; } set { Set(ref _busNumber, value); } }
        public short DeviceNumber { get { return _deviceNumber; } set { Set(ref _deviceNumber, value); } }
        public int SlotNumber { get { return _slotNumber; } set { Set(ref _slotNumber, value); } }
        public short PCIAddress { get { return _pciAddress; } set { Set(ref _pciAddress, value); } }

        public ProductFamilyEnum ProductFamily { get { return ProductNames.GetProductFamilyFromModelNumber(HostIdModel, _owner.OnUnknownProductName); } }

        public override string ToString()
        {
            return ConfigurationName;
        }

        private void Set<T>(ref T field, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                _owner.MarkDirty();
            }
        }
    }

    /// <summary>
    /// Configuration of one product family.
    /// </summary>
    internal sealed class FamilyConfiguration : IFamilyConfigMaintenance
    {
        internal FamilyConfiguration(ProductFamilyEnum family, string modelNumber, string serialNumber)
        {
            ProductFamily = family;
            ModelNumber = modelNumber;
            SerialNumber = serialNumber;
        }

        public ProductFamilyEnum ProductFamily { get; private set; }
        public string ModelNumber { get; private set; }
        public string SerialNumber { get; private set; }
    }
}
