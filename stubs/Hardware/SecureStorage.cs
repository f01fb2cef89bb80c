// Stand-in for the Modular Instruments secure storage library (Agilent.Sa.Module.Security).
// A stand-in: there is no module hardware here. Not simulated, it finds no module. Simulated, the
// modules are read from the XML file SecureStorage.SimulationFilename (again whenever the file
// changes), and each write (SetLicensing, SetInformation, SetHardwareStatistics, Erase) changes the
// module and is stored back into that file. A write does not check its authorization code: the
// maker's key is not available, so the stand-in just stores.
//
// Simulation file (one Module element per module; a missing attribute reads as empty or 0):
// <SecureStorage>
//   <Module ModelNumber="M9391A" SerialNumber="MY12345678" ManufacturingId="MFG01"
//           BusNumber="5" DeviceNumber="0" ChallengeCode="1234" ConfigName="M9391A_MY12345678"
//           Initialized="ModuleInfo, Licensing" Licensing="(base64)" HardwareStatistics="(base64)" />
// </SecureStorage>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Agilent.Sa.Module.Security
{
    #region Fields and flags

    /// <summary>
    /// Parts of a module's secure storage that have been written, as flags.
    /// </summary>
    [Flags]
    public enum SecureStorageField
    {
        /// <summary>Nothing written.</summary>
        None = 0,
        /// <summary>Model number, serial number and manufacturing id.</summary>
        ModuleInfo = 1,
        /// <summary>Licensing data.</summary>
        Licensing = 2,
        /// <summary>Every part written.</summary>
        Initialized = ModuleInfo | Licensing,
    }

    /// <summary>
    /// The initialized flags callers test, as SecureStorageField values.
    /// </summary>
    public static class InitializedFlags
    {
        /// <summary>Module information written.</summary>
        public const SecureStorageField ModuleInfo = SecureStorageField.ModuleInfo;
        /// <summary>Licensing data written.</summary>
        public const SecureStorageField Licensing = SecureStorageField.Licensing;
    }

    #endregion

    #region Module

    /// <summary>
    /// The secure storage of one module.
    /// </summary>
    public interface ISecureStorageModule
    {
        /// <summary>Model number.</summary>
        string ModelNumber { get; }
        /// <summary>Serial number.</summary>
        string SerialNumber { get; }
        /// <summary>Manufacturing id.</summary>
        string ManufacturingId { get; }
        /// <summary>PCI bus number.</summary>
        int BusNumber { get; }
        /// <summary>PCI device number.</summary>
        int DeviceNumber { get; }
        /// <summary>Challenge code for authorization codes.</summary>
        uint ChallengeCode { get; }
        /// <summary>Configuration name of the module.</summary>
        string ConfigName { get; }
        /// <summary>Parts written so far.</summary>
        SecureStorageField Initialized { get; }
        /// <summary>Stored licensing data.</summary>
        byte[] Licensing { get; }

        /// <summary>Stores licensing data.</summary>
        bool SetLicensing(byte[] value, uint authCode);
        /// <summary>Stores the module information.</summary>
        bool SetInformation(string serialNumber, string modelNumber, string manufacturingId, uint authCode);
        /// <summary>Stores hardware statistics.</summary>
        bool SetHardwareStatistics(byte[] value, uint authCode);
        /// <summary>Erases information, licensing and statistics.</summary>
        bool Erase(uint authCode);
    }

    /// <summary>
    /// A module read from the simulation file.
    /// </summary>
    internal sealed class SimulatedModule : ISecureStorageModule
    {
        private readonly SecureStorage _owner;
        private string _modelNumber;
        private string _serialNumber;
        private string _manufacturingId;
        private readonly int _busNumber;
        private readonly int _deviceNumber;
        private readonly uint _challengeCode;
        private readonly string _configName;
        private SecureStorageField _initialized;
        private byte[] _licensing;
        private byte[] _statistics;

        internal SimulatedModule(SecureStorage owner, XElement element)
        {
            _owner = owner;
            _modelNumber = (string)element.Attribute("ModelNumber") ?? string.Empty;
            _serialNumber = (string)element.Attribute("SerialNumber") ?? string.Empty;
            _manufacturingId = (string)element.Attribute("ManufacturingId") ?? string.Empty;
            _busNumber = (int?)element.Attribute("BusNumber") ?? 0;
            _deviceNumber = (int?)element.Attribute("DeviceNumber") ?? 0;
            _challengeCode = (uint?)element.Attribute("ChallengeCode") ?? 0;
            _configName = (string)element.Attribute("ConfigName") ?? string.Empty;
            _initialized = (SecureStorageField)Enum.Parse(typeof(SecureStorageField), (string)element.Attribute("Initialized") ?? "None");
            _licensing = Convert.FromBase64String((string)element.Attribute("Licensing") ?? string.Empty);
            _statistics = Convert.FromBase64String((string)element.Attribute("HardwareStatistics") ?? string.Empty);
        }

        public string ModelNumber { get { return _modelNumber; } }
        public string SerialNumber { get { return _serialNumber; } }
        public string ManufacturingId { get { return _manufacturingId; } }
        public int BusNumber { get { return _busNumber; } }
        public int DeviceNumber { get { return _deviceNumber; } }
        public uint ChallengeCode { get { return _challengeCode; } }
        public string ConfigName { get { return _configName; } }
        public SecureStorageField Initialized { get { return _initialized; } }
        public byte[] Licensing { get { return _licensing; } }

        public bool SetLicensing(byte[] value, uint authCode)
        {
            return _owner.Write(this, () =>
            {
                _licensing = value ?? new byte[0];
                _initialized |= SecureStorageField.Licensing;
            });
        }

        public bool SetInformation(string serialNumber, string modelNumber, string manufacturingId, uint authCode)
        {
            return _owner.Write(this, () =>
            {
                _serialNumber = serialNumber ?? string.Empty;
                _modelNumber = modelNumber ?? string.Empty;
                _manufacturingId = manufacturingId ?? string.Empty;
                _initialized |= SecureStorageField.ModuleInfo;
            });
        }

        public bool SetHardwareStatistics(byte[] value, uint authCode)
        {
            return _owner.Write(this, () => _statistics = value ?? new byte[0]);
        }

        public bool Erase(uint authCode)
        {
            return _owner.Write(this, () =>
            {
                _serialNumber = _modelNumber = _manufacturingId = string.Empty;
                _licensing = _statistics = new byte[0];
                _initialized = SecureStorageField.None;
            });
        }

        /// <summary>
        /// The module as a Module element of the simulation file.
        /// </summary>
        internal XElement ToXml()
        {
            return new XElement("Module",
                new XAttribute("ModelNumber", _modelNumber),
                new XAttribute("SerialNumber", _serialNumber),
                new XAttribute("ManufacturingId", _manufacturingId),
                new XAttribute("BusNumber", _busNumber),
                new XAttribute("DeviceNumber", _deviceNumber),
                new XAttribute("ChallengeCode", _challengeCode),
                new XAttribute("ConfigName", _configName),
                new XAttribute("Initialized", _initialized),
                new XAttribute("Licensing", Convert.ToBase64String(_licensing)),
                new XAttribute("HardwareStatistics", Convert.ToBase64String(_statistics)));
        }
    }

    #endregion

    #region Storage

    /// <summary>
    /// The secure storage of every installed module.
    /// </summary>
    public sealed class SecureStorage
    {
        private static readonly SecureStorage _instance = new SecureStorage();
        private readonly object _lock = new object();
        private readonly List<string> _errorList = new List<string>();
        private List<ISecureStorageModule> _modules = new List<ISecureStorageModule>();
        private string _file;
        private string _loadedKey;

        private SecureStorage()
        {
        }

        /// <summary>Whether the modules come from the simulation file.</summary>
        public static bool Simulated { get; set; }

        /// <summary>The simulation XML file.</summary>
        public static string SimulationFilename { get; set; }

        /// <summary>The one secure storage of the process.</summary>
        public static SecureStorage Instance { get { return _instance; } }

        /// <summary>Errors of the last discovery and of the writes since.</summary>
        public List<string> ErrorList
        {
            get
            {
                lock (_lock)
                {
                    return new List<string>(_errorList);
                }
            }
        }

        /// <summary>The installed modules (simulated: read again when the file has changed).</summary>
        public List<ISecureStorageModule> Modules
        {
            get
            {
                lock (_lock)
                {
                    string file = SimulationFilename;
                    string key = Simulated ? Key(file) : null;
                    if (key != _loadedKey)
                    {
                        _loadedKey = key;
                        _file = file;
                        _errorList.Clear();
                        _modules = Simulated ? Load(file) : new List<ISecureStorageModule>();
                    }
                    return new List<ISecureStorageModule>(_modules);
                }
            }
        }

        /// <summary>
        /// Applies a change to a module and stores every module back into the simulation file.
        /// </summary>
        internal bool Write(SimulatedModule module, Action change)
        {
            lock (_lock)
            {
                if (!_modules.Contains(module))
                {
                    _errorList.Add("Module " + module.SerialNumber + " is no longer installed");
                    return false;
                }
                change();
                try
                {
                    new XDocument(new XElement("SecureStorage", _modules.Cast<SimulatedModule>().Select(m => m.ToXml()))).Save(_file);
                    _loadedKey = Key(_file);
                    return true;
                }
                catch (Exception ex)
                {
                    _errorList.Add(string.Format("Cannot write simulation file '{0}': {1}", _file, ex.Message));
                    return false;
                }
            }
        }

        private List<ISecureStorageModule> Load(string file)
        {
            try
            {
                return XDocument.Load(file).Root.Elements("Module")
                    .Select(e => (ISecureStorageModule)new SimulatedModule(this, e)).ToList();
            }
            catch (Exception ex)
            {
                _errorList.Add(string.Format("Cannot read simulation file '{0}': {1}", file, ex.Message));
                return new List<ISecureStorageModule>();
            }
        }

        private static string Key(string file)
        {
            return file + "|" + (File.Exists(file) ? File.GetLastWriteTimeUtc(file).Ticks : 0);
        }
    }

    #endregion
}
