/*
 * Builds one merged list of modules from three sources: saved process configurations,
 * secure-storage receiver modules matched to VISA PXI sessions, and transceiver discovery. Entries
 * are keyed by model and serial number, and the list records which modules are physically
 * installed. The constructor fills a SortedDictionary of ModuleUniqueID, so each model/serial pair
 * appears once, and it attaches discovered hardware to any configuration-derived ID with the same
 * key. License-availability queries and option upgrades run as thread-pool tasks coordinated
 * through _stateLock, in-process flags and a ManualResetEvent. A finished upgrade clears
 * availability, raises both events, then re-queries after a pause.
 */
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Agilent.Sa.Module.Security;
using Agilent.Sa.SystemBase;
using Agilent.SA.LicenseHandler;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Keysight.SA.InstConfInterfaces;
using LaunchUtilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xsa.InstConfiguration;

namespace LaunchModularSA.Model
{
    /// <summary>
    /// Holds the list of known and installed modules and handles option upgrades
    /// </summary>
    internal class ModuleListModel : IDisposable, IDebugNamed
    {
        /// <summary>
        /// Raised on a background thread when a query's result differs from the previous one, and
        /// unconditionally after an upgrade run.
        /// </summary>
        internal UpgradeAvailableChangedEvent UpgradeAvailableChanged;
        internal UpgradeCompletedEvent UpgradeCompleted;

        /// <summary>
        /// Cached result of the last completed query; UpgradeLicensesAvailable returns it at once
        /// while a newer query runs.
        /// </summary>
        bool _lastUpgradeLicensesAvailable;
        /// <summary>
        /// True while a background availability query is scheduled or running; set under _stateLock
        /// and cleared when the query ends.
        /// </summary>
        bool _availabilityQueryInProcess;
        /// <summary>
        /// True from ApplyOptionUpgrades until DoApplyOptionUpgrades has walked all modules; it
        /// blocks new availability queries and a second upgrade run.
        /// </summary>
        bool _optionUpdateInProcess;
        bool _disposed;
        /// <summary>
        /// Holds every module with a non-empty Name, ordered by ModuleConfigModel's own comparison;
        /// _installedModuleList is the subset whose ID has attached hardware.
        /// </summary>
        SortedSet<ModuleConfigModel> _moduleList = new SortedSet<ModuleConfigModel>();
        SortedSet<ModuleConfigModel> _installedModuleList = new SortedSet<ModuleConfigModel>();
        /// <summary>
        /// MinValue means no query has run yet; MinValue plus 10 s is long past, so the first query
        /// is not delayed.
        /// </summary>
        DateTime _lastUpgradeAvailableCheck = DateTime.MinValue;
        /// <summary>
        /// Lets UpgradeLicensesAreAvailable start exactly one query on its first call.
        /// </summary>
        bool _initialUpgradeLicenseCheckRequired = true;
        object _stateLock = new object();
        /// <summary>
        /// Signaled whenever no query is pending; it starts signaled so a wait before any query
        /// returns at once, and it is reset when a query starts.
        /// </summary>
        ManualResetEvent _availabilityQueryComplete = new ManualResetEvent(true);

        /// <summary>
        /// Constructor
        /// </summary>
        public ModuleListModel()
        {
            // Becomes true if any ModularSA session reports a chassis number above 1; every
            // ModuleConfigModel receives this value.
            bool isMultiFrame = false;
            ModularSAReportingProxy.Initialize();

            // Key and value are the same object, so an ID that compares equal (same model and
            // serial) fetches the stored instance, which is then updated in place.
            var uniqueIds = new SortedDictionary<ModuleUniqueID, ModuleUniqueID>();

            // modules known by the saved process configurations
            foreach (var configName in xSAConfiguration.Instance.GetConfigurationNames())
            {
                // Configuration-derived IDs are added first, so hardware found later with the same
                // model/serial attaches to them instead of creating new entries.
                var configId = new ModuleUniqueID(xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(xSAConfiguration.Instance.GetConfiguration(configName)));
                if (!uniqueIds.ContainsKey(configId))
                    uniqueIds.Add(configId, configId);
            }

            int moduleIndex = 0;
            List<ISecureStorageModule> secureModules = new List<ISecureStorageModule>();
            try
            {
                // If this throws, the error is reported and the list stays empty, so no receiver
                // modules are added and VISA discovery is skipped.
                secureModules = SecureStorage.Instance.Modules;
            }
            catch (Exception ex)
            {
                string message = "Failed to get module list from secure storage!";
                DiagStatsUtils.DebugReportException(this, message, ex);
                ModularSAModuleLicenseManager.ReportModuleSSErrors(message);
            }

            var pxiSessions = new List<PxiSession>();
            // VISA discovery runs only when secure storage reports modules and physics is not
            // simulated.
            if (0 < secureModules.Count && !xSAConfiguration.Instance.IsSimulatedPhysics)
            {
                var discovery = new PXIVisaDiscovery();
                discovery.GetPxiResourceStrings();
                PxiSession[] sessions = discovery.PxiVisaSessions;
                if (sessions == null)
                {
                    MessageLogger.Instance.Publish("ModuleListModel: VISA doesn't find any module", EventLogEntryType.Warning);
                }
                else
                {
                    foreach (var session in sessions)
                    {
                        // Unknown product values are swallowed by the empty handler; only sessions
                        // in the ModularSA family are kept.
                        var family = ProductNames.GetProductFamilyFromModelNumber(session.ModelName, _unknownValueHandler);
                        if (ProductFamilyEnum.ModularSA == family)
                        {
                            pxiSessions.Add(session);
                            if (1 < session.ChassisNumber)
                                isMultiFrame = true;
                        }
                    }

                    // A count mismatch is only reported; construction continues and each module is
                    // matched individually below.
                    if (pxiSessions.Count != secureModules.Count)
                    {
                        string message = "The module numbers discovered are not compatible.";
                        var ex = new Exception("HW Discovery Exception");
                        DiagStatsUtils.DebugReportException(this, message, ex);
                        ModularSAModuleLicenseManager.ReportModuleSSErrors(message);
                    }
                }
            }

            // modules found in secure storage
            int slotNumber = -1;
            short chassisNumber = -1;
            // In simulated physics no VISA matching happens: slot and chassis stay -1 and the
            // resource name stays empty.
            foreach (var secureModule in secureModules)
            {
                string resourceName = "";
                if (!xSAConfiguration.Instance.IsSimulatedPhysics)
                {
                    // Reset for each module so an earlier module's match is not reused when this
                    // one has none.
                    slotNumber = -1;
                    chassisNumber = -1;
                    foreach (var session in pxiSessions)
                    {
                        // Matching uses bus and device numbers; if several sessions match, the
                        // last one wins.
                        if (secureModule.BusNumber == session.BusNumber && secureModule.DeviceNumber == session.DeviceNumber)
                        {
                            chassisNumber = session.ChassisNumber;
                            slotNumber = session.SlotNumber;
                            resourceName = session.ResourceString;
                        }
                    }

                    // An unmatched module is reported and skipped before moduleIndex++, so the
                    // index counts only added receiver modules.
                    if (-1 == slotNumber)
                    {
                        string message = "The discoverid module can't be found by VISA.";
                        var ex = new Exception("HW Discovery Exception");
                        DiagStatsUtils.DebugReportException(this, message, ex);
                        ModularSAModuleLicenseManager.ReportModuleSSErrors(message);
                        continue;
                    }
                }

                var rxModule = new ModuleRxSS(secureModule);
                // moduleIndex is passed in the pciAddress position, so receiver modules get 0, 1,
                // 2… in secure-storage order.
                var rxId = new ModuleUniqueID(rxModule, slotNumber, chassisNumber, resourceName, (short)moduleIndex);
                // A saved configuration with the same model/serial receives the hardware and syncs
                // its config location; otherwise the new hardware ID is added.
                if (uniqueIds.ContainsKey(rxId))
                    uniqueIds[rxId].SetInstalledModule(rxModule, slotNumber, chassisNumber, resourceName, (short)moduleIndex);
                else
                    uniqueIds.Add(rxId, rxId);
                moduleIndex++;
            }

            // transceiver modules
            int simulatedHardware = 0;
            // Reads SimulatedHardware under the VXT simulation key, defaulting to 0; only the
            // value 1 turns on simulated transceivers with this fixed four-entry model list.
            RegHelper.TryGetKeyValue<int>(RegistryKeys.Simulation, "SimulatedHardware", ProductFamilyEnum.VXT.ToString(), out simulatedHardware, 0, false);
            if (1 == simulatedHardware)
            {
                ModuleUtility.Simulated = true;
                ModuleUtility.SimulateModelNumbers = new List<string>() { "M9420A", "M9420A", "M9421A", "M9421A" };
            }

            var transceivers = new List<Transceiver>();
            // A nonzero error is only logged; whatever list came back is still used.
            int error = ModuleUtility.GetSupportedModelList(out transceivers, false);
            if (error != 0)
                MessageLogger.Instance.Publish("ModuleListModel: SecureStorage throws error during HW discovery: " + error.ToString(), EventLogEntryType.Warning);

            // Warns only when both sources are empty; a null transceiver list is otherwise treated
            // as empty by the loop.
            if ((transceivers == null || transceivers.Count == 0) && secureModules.Count == 0)
            {
                MessageLogger.Instance.Publish("ModuleListModel: SecureStorage doesn't find any module", EventLogEntryType.Warning);
            }
            else
            {
                foreach (var transceiver in transceivers ?? new List<Transceiver>())
                {
                    // Only model numbers containing M9420 or M9421 become transceiver modules, and
                    // they are given pciAddress -1.
                    if (transceiver.ModelNumber.Contains("M9420") || transceiver.ModelNumber.Contains("M9421"))
                    {
                        ModuleSSBase trxModule = new ModuleTrxSS(transceiver);
                        var trxId = new ModuleUniqueID(trxModule, transceiver.Slot, transceiver.ChassisNum, transceiver.PXIAddress, -1);
                        // This overload takes slot, chassis and PXI address from the transceiver
                        // module itself.
                        if (uniqueIds.ContainsKey(trxId))
                            uniqueIds[trxId].SetInstalledModule(trxModule);
                        else
                            uniqueIds.Add(trxId, trxId);
                    }
                }
            }

            // Runs in sorted ID order; an ID whose ModuleConfigModel has a null or empty Name is
            // dropped from both lists, even if hardware is installed.
            foreach (var uniqueId in uniqueIds.Values)
            {
                var module = new ModuleConfigModel(uniqueId, isMultiFrame);
                if (!string.IsNullOrEmpty(module.Name))
                {
                    _moduleList.Add(module);
                    if (uniqueId.InstalledModule != null)
                        _installedModuleList.Add(module);
                }
            }
        }

        public ModuleConfigModel[] ModuleList
        {
            get
            {
                lock (_stateLock)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while
                    // background tasks run.
                    return _moduleList.ToArray();
                }
            }
        }

        public ModuleConfigModel[] InstalledModuleList
        {
            get
            {
                lock (_stateLock)
                {
                    return _installedModuleList.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the last known state and starts a new background query
        /// </summary>
        public bool UpgradeLicensesAvailable
        {
            get
            {
                lock (_stateLock)
                {
                    // After Dispose, only the cached value is returned and no query is started.
                    if (_disposed)
                        return _lastUpgradeLicensesAvailable;

                    // Allows at most one query at a time and none during an upgrade; the event is
                    // reset before the task starts, so waiters block until this query sets it.
                    if (!_availabilityQueryInProcess && !_optionUpdateInProcess)
                    {
                        _availabilityQueryInProcess = true;
                        _availabilityQueryComplete.Reset();
                        Task.Factory.StartNew(() => DoUpgradeAvailabilityQuery());
                    }
                }
                // Returns the previous result, not the one from the query just started; changes
                // arrive later through UpgradeAvailableChanged.
                return _lastUpgradeLicensesAvailable;
            }
        }

        void DoUpgradeAvailabilityQuery()
        {
            // do not query more often than every 10 seconds
            DateTime nextCheck = _lastUpgradeAvailableCheck.AddSeconds(10d);
            // Throttles by polling every 50 ms until 10 s after the last check. If the last check
            // was at t and this runs at t+3 s, it sleeps about 7 s; disposal ends the wait early.
            while (!_disposed && nextCheck > DateTime.Now)
                Thread.Sleep(50);

            // On disposal, the flag is cleared and the event is set so threads waiting in
            // UpgradeLicensesAreAvailable are released.
            if (_disposed)
            {
                lock (_stateLock)
                {
                    _availabilityQueryInProcess = false;
                    _availabilityQueryComplete.Set();
                }
                return;
            }

            // Logs the time since the previous check, but only from the second query onward.
            if (_lastUpgradeAvailableCheck > DateTime.MinValue)
                DiagStatsUtils.DebugReportTimedStatus(TraceLevel.Verbose, this, "DoUpgradeAvailabilityQuery()", DateTime.Now - _lastUpgradeAvailableCheck);

            _lastUpgradeAvailableCheck = DateTime.Now;
            bool previousState = _lastUpgradeLicensesAvailable;
            bool available = false;
            // Modules with Unknown HW status are ignored; the first module reporting an upgrade
            // license makes the result true and ends the scan.
            foreach (var module in _moduleList)
            {
                if (module.HWStatus != HWStatusEnum.Unknown && module.UpgradeLicenseAvailable)
                {
                    available = true;
                    break;
                }
            }
            // Stored before the event is set, so waiters released by it read the new value.
            _lastUpgradeLicensesAvailable = available;

            lock (_stateLock)
            {
                _availabilityQueryInProcess = false;
                _availabilityQueryComplete.Set();
            }

            // Raised only when the result changed, outside the lock, on this worker thread.
            if (_lastUpgradeLicensesAvailable != previousState && UpgradeAvailableChanged != null)
                UpgradeAvailableChanged(_lastUpgradeLicensesAvailable);
        }

        public bool OptionUpgradeInProcess
        {
            // Read without the lock; it may briefly lag behind the background task.
            get { return _optionUpdateInProcess; }
        }

        public void ApplyOptionUpgrades(IEnumerable<string> upgradeLicenseList = null)
        {
            // A null list means all features currently licensed by LicenseValidator.
            if (upgradeLicenseList == null)
                upgradeLicenseList = LicenseValidator.Instance.LicensedFeatures;

            lock (_stateLock)
            {
                // Calls after disposal or during a running upgrade are silently ignored, not
                // queued.
                if (_disposed)
                    return;
                if (_optionUpdateInProcess)
                    return;

                _optionUpdateInProcess = true;
                Task.Factory.StartNew(() => DoApplyOptionUpgrades(upgradeLicenseList));
            }
        }

        void DoApplyOptionUpgrades(IEnumerable<string> upgradeLicenseList = null)
        {
            // Polls every 50 ms until any running availability query finishes; no new query can
            // start meanwhile because _optionUpdateInProcess is already true.
            while (_availabilityQueryInProcess)
                Thread.Sleep(50);

            int installedOptionCount = 0;
            var upgradedModuleNames = new List<string>();
            // DoOptionUpgrade returns the number of options installed on that module; only modules
            // with a positive count are named in the completion event.
            foreach (var module in _moduleList)
            {
                int count = module.DoOptionUpgrade(upgradeLicenseList);
                if (count > 0)
                {
                    installedOptionCount += count;
                    upgradedModuleNames.Add(module.DisplayName);
                }
            }

            // Availability is forced to false and the query flag is set before the events fire, so
            // UpgradeLicensesAvailable starts nothing during the pause. The event is left
            // signaled, so UpgradeLicensesAreAvailable does not block here.
            lock (_stateLock)
            {
                _optionUpdateInProcess = false;
                _lastUpgradeLicensesAvailable = false;
                _availabilityQueryInProcess = true;
            }

            // Raised even when nothing was installed, with a count of 0 and an empty list.
            if (UpgradeCompleted != null)
                UpgradeCompleted(installedOptionCount, upgradedModuleNames);
            // Always raised here with false, whatever the previous value was.
            if (UpgradeAvailableChanged != null)
                UpgradeAvailableChanged(_lastUpgradeLicensesAvailable);

            if (!_disposed)
            {
                // Re-checks on this same thread after 2 s; the 10 s throttle inside the query can
                // delay it further.
                Thread.Sleep(2000);
                DoUpgradeAvailabilityQuery();
            }
        }

        /// <summary>
        /// Waits for a running availability query and returns its result
        /// </summary>
        public bool UpgradeLicensesAreAvailable(int timeout = 15000)
        {
            // On the first call with no query running, reading the property starts one; the
            // returned value is discarded, and later calls only wait.
            if (!_availabilityQueryInProcess && _initialUpgradeLicenseCheckRequired)
            {
                var started = UpgradeLicensesAvailable;
                _initialUpgradeLicenseCheckRequired = false;
            }
            // Waits up to timeout milliseconds; on timeout the cached and possibly stale value is
            // returned.
            _availabilityQueryComplete.WaitOne(timeout);
            return _lastUpgradeLicensesAvailable;
        }

        public void Dispose()
        {
            // Only sets the flag; background loops check it to stop waiting, and later property
            // reads and upgrade requests start nothing.
            lock (_stateLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
        }

        #region IDebugNamed implementation

        public string DebugName
        {
            get { return GetType().Name; }
        }

        #endregion

        public override string ToString()
        {
            return string.Format("{0} Count={1}", GetType().Name, _moduleList.Count);
        }

        /// <summary>
        /// Empty handler, so unknown product values during family lookup are ignored.
        /// </summary>
        static void OnProductNamesValueError(string msg)
        {
        }

        /// <summary>
        /// Shared by all instances and passed to GetProductFamilyFromModelNumber during discovery.
        /// </summary>
        static ProductNames.OnUnknownValueDelegate _unknownValueHandler = new ProductNames.OnUnknownValueDelegate(OnProductNamesValueError);

        internal delegate void UpgradeAvailableChangedEvent(bool updatesAvailable);

        internal delegate void UpgradeCompletedEvent(int installedOptionCount, List<string> upgradedModuleNames);
    }

    /// <summary>
    /// Identifies one module by model and serial number and carries its hardware location plus
    /// optional process configuration and installed module. Every CompareTo overload compares model
    /// first, then serial, so location fields never affect ordering or equality. The same module
    /// seen at different slots therefore compares equal.
    /// </summary>
    public class ModuleUniqueID : IDebugNamed, IComparable<ModuleUniqueID>
                                        , IComparable<IxSAProcessConfiguration>
                                        , IComparable<Agilent.SA.LicenseHandler.ModuleSSBase>
    {
        String _modelNumber;
        String _serialNumber;
        String _resourceName;
        /// <summary>
        /// Null for IDs built from hardware, until a matching configuration is assigned.
        /// </summary>
        IProcessConfigMaintenance _procConfig;
        /// <summary>
        /// Null for configuration-derived IDs until hardware with the same model/serial is
        /// attached.
        /// </summary>
        ModuleSSBase _installedModule;
        short _chassisNumber;
        /// <summary>
        /// The Bus Number is the Logical number assigned from the controller to a device. (not direct logical index system).
        /// </summary>
        short _busNumber;
        /// <summary>
        /// The Device Number is the Logical number assigned to the device. (not direct logical index system).
        /// </summary>
        short _deviceNumber;
        /// <summary>
        /// The Slot Number may change when IS Sweep is performed.
        /// </summary>
        int _slotNumber;
        /// <summary>
        /// The PCI Address of the RF IN (only available at run-time).
        /// </summary>
        short _pciAddress;

        /// <summary>
        /// Constructor Process Config
        /// </summary>
        public ModuleUniqueID(IProcessConfigMaintenance procConfig)
        {
            AssertUtil.DebugAssert("ModuleUniqueID constructor", procConfig != null, "procConfig parameter cannot be null", "", null);
            // An empty host ID model or serial is replaced by the current family's values,
            // matching the substitution used for hardware and in CompareTo.
            _modelNumber = (String.IsNullOrEmpty(procConfig.HostIdModel)) ? xSAConfiguration.Instance.CurrentFamilyConfig.ModelNumber : procConfig.HostIdModel;
            _serialNumber = (String.IsNullOrEmpty(procConfig.HostIdSerialNumber)) ? xSAConfiguration.Instance.CurrentFamilyConfig.SerialNumber : procConfig.HostIdSerialNumber;
            _chassisNumber = procConfig.ChassisNumber;
            _busNumber = procConfig.BusNumber;
            _deviceNumber = procConfig.DeviceNumber;
            _slotNumber = procConfig.SlotNumber;
            _pciAddress = procConfig.PCIAddress;
            _procConfig = procConfig;
        }

        /// <summary>
        /// Constructor Physics Module
        /// </summary>
        internal ModuleUniqueID(ModuleSSBase physicsModule, int slotNumber, short chassisNumber, string resourceName, short pciAddress)
        {
            AssertUtil.DebugAssert("ModuleUniqueID constructor", physicsModule != null, "physicsModule parameter cannot be null", "", null);
            // Uses the same empty-value substitution as the configuration constructor, so both
            // kinds of ID compare consistently.
            _modelNumber = (String.IsNullOrEmpty(physicsModule.ModelNumber)) ? xSAConfiguration.Instance.CurrentFamilyConfig.ModelNumber : physicsModule.ModelNumber;
            _serialNumber = (String.IsNullOrEmpty(physicsModule.SerialNumber)) ? xSAConfiguration.Instance.CurrentFamilyConfig.SerialNumber : physicsModule.SerialNumber;
            _installedModule = physicsModule;
            _chassisNumber = chassisNumber;
            _busNumber = physicsModule.BusNumber;
            _deviceNumber = physicsModule.DeviceNumber;
            _slotNumber = slotNumber;
            _pciAddress = pciAddress;
            _resourceName = resourceName;
        }

        public IProcessConfigMaintenance ProcessConfig 
        { 
            get { return _procConfig; }
            set
            {
                // A configuration with a different model/serial is silently ignored; null is
                // accepted and detaches the current configuration.
                if (value != null && CompareTo(value) != 0)
                    return;

                _procConfig = value;
                // When hardware is attached, the live location overwrites the values stored in the
                // newly assigned configuration.
                if (_installedModule != null && _procConfig != null)
                {
                    //sync installed state to ProcessConfig
                    _procConfig.ChassisNumber = _chassisNumber;
                    _procConfig.BusNumber = _busNumber;
                    _procConfig.DeviceNumber = _deviceNumber;
                    _procConfig.SlotNumber = _slotNumber;
                    _procConfig.PCIAddress = _pciAddress;
                }
            }
        }

        internal ModuleSSBase InstalledModule { get { return _installedModule; } }

        public string ModelNumber { get { return _modelNumber; } }

        public string SerialNumber { get { return _serialNumber; } }

        /// <summary>
        /// Joins model and serial with a comma; model "A1" and serial "S2" give "A1,S2".
        /// </summary>
        public string ModuleHostId { get { return _modelNumber + "," + _serialNumber; } }

        public string ResourceName { get { return _resourceName; } }

        /// <summary>
        /// Interface to shield operation inside Process Config parameter.
        /// </summary>
        public short ChassisNumber { get { return _chassisNumber; } }

        /// <summary>
        /// Interface to shield operation inside Process Config parameter.
        /// </summary>
        public short BusNumber { get { return _busNumber; } }

        /// <summary>
        /// Interface to shield operation inside Process Config parameter.
        /// </summary>
        public short DeviceNumber { get { return _deviceNumber; } }

        /// <summary>
        /// Interface to shield operation inside Process Config parameter.
        /// </summary>
        public int SlotNumber { get { return _slotNumber; } }

        /// <summary>
        /// Interface to shield operation inside Process Config parameter.
        /// </summary>
        public short PCIAddress { get { return _pciAddress; } }

        /// <summary>
        /// Makes ModuleUniqueID sortable based on the hardware identification
        /// </summary>
        public int CompareTo(Agilent.SA.LicenseHandler.ModuleSSBase other)
        {
            // replace Null ModelNumber or Null SerialNumber with default value.
            var otherModel = (String.IsNullOrEmpty(other.ModelNumber)) ? xSAConfiguration.Instance.CurrentFamilyConfig.ModelNumber : other.ModelNumber;
            var otherSerial = (String.IsNullOrEmpty(other.SerialNumber)) ? xSAConfiguration.Instance.CurrentFamilyConfig.SerialNumber : other.SerialNumber;
            
            int result = 0;
            // Module model is the primary key
            result = _modelNumber.CompareTo(otherModel);
            if (result != 0)
                return result;

            // If the model is the same, serial number is the secondary key
            result = _serialNumber.CompareTo(otherSerial);
            return result;
        }

        /// <summary>
        /// Makes ModuleUniqueID sortable based on the hardware identification
        /// </summary>
        public int CompareTo(IxSAProcessConfiguration other)
        {
            // replace Null ModelNumber or Null SerialNumber with default value.
            var otherModel = (String.IsNullOrEmpty(other.HostIdModel)) ? xSAConfiguration.Instance.CurrentFamilyConfig.ModelNumber : other.HostIdModel;
            var otherSerial = (String.IsNullOrEmpty(other.HostIdSerialNumber)) ? xSAConfiguration.Instance.CurrentFamilyConfig.SerialNumber : other.HostIdSerialNumber;

            int result = 0;
            // Module model is the primary key
            result = _modelNumber.CompareTo(otherModel);
            if (result != 0)
                return result;

            // If the model is the same, serial number is the secondary key
            result = _serialNumber.CompareTo(otherSerial);
            return result;
        }        

        /// <summary>
        /// Makes ModuleUniqueID sortable based on the hardware identification
        /// </summary>
        public int CompareTo(ModuleUniqueID other)
        {
            int result = 0;
            // Uses the stored fields directly, since both constructors already applied the
            // empty-value substitution.
            result = _modelNumber.CompareTo(other._modelNumber);
            if (result != 0)
                return result;
            result = _serialNumber.CompareTo(other._serialNumber);
            return result;
        }

        public override string ToString()
        {
            return ModuleHostId;
        }

        /// <summary>
        /// Needs a non-null _procConfig. If the name exactly matches an existing configuration, it
        /// only warns and changes nothing. Otherwise it removes the old configuration, creates a
        /// copy under the new and raw names, registers the copy and adopts it.
        /// </summary>
        internal void ChangeProcessConfigName(string configName, string rawConfigName)
        {
            // Check to see whether name already in use
            foreach (var configurationName in xSAConfiguration.Instance.GetConfigurationNames())
            {
                if (configName == configurationName)
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, string.Format("{0} is already in use, please choose a unique ID", configName), null);
                    return;
                }
            }

            // remove this instance (already cached by caller) since name will be changing
            xSAConfiguration.MaintenanceInstance.RemoveConfig(_procConfig.ConfigurationName);

            // create a new process configuration instance using all parameters from current instance
            var newConfig = xSAConfiguration.MaintenanceInstance.CreateProcessConfiguration(configName, rawConfigName, _procConfig);

            // cache the new name
            xSAConfiguration.MaintenanceInstance.AddConfig(newConfig);
            // update our instance
            _procConfig = newConfig;
        }

        public void SetInstalledModule(ModuleSSBase value, int slotNumber, short chassisNumber, string resourceName, short pciAddress)
        {
            // A module with a different model/serial is ignored and leaves this ID unchanged.
            if (value != null && CompareTo(value) != 0)
                return;

            _installedModule = value;
            // Slot, chassis, resource and PCI address come from the caller's VISA match; bus and
            // device come from the module.
            SetInstalledModuleParameters(slotNumber, chassisNumber, value.BusNumber, value.DeviceNumber, resourceName, pciAddress);
        }
        public void SetInstalledModule(ModuleSSBase value)
        {
            if (value != null && CompareTo(value) != 0)
                return;

            _installedModule = value;
            // Takes location from the module itself, uses PxiAddress as the resource name, and
            // sets the PCI address to -1.
            SetInstalledModuleParameters(value.SlotNumber, value.ChassisNumber, value.BusNumber, value.DeviceNumber, value.PxiAddress, -1);
        }

        /// <summary>
        /// Updates the cached location and, if a configuration is attached, copies it there as
        /// well; the resource name is kept only in this object.
        /// </summary>
        void SetInstalledModuleParameters(int slotNumber, short chassisNumber, short busNumber, short deviceNumber, string resourceName, short pciAddress)
        {
            _chassisNumber = chassisNumber;
            _slotNumber = slotNumber;
            _busNumber = busNumber;
            _deviceNumber = deviceNumber;
            _pciAddress = pciAddress;
            _resourceName = resourceName;
            // new HW is physically present, sync ProcessConfig values
            if (_procConfig != null)
            {
                _procConfig.ChassisNumber = chassisNumber;
                _procConfig.SlotNumber = slotNumber;
                _procConfig.BusNumber = busNumber;
                _procConfig.DeviceNumber = deviceNumber;
                _procConfig.PCIAddress = pciAddress;
            }
        }

        #region IDebugNamed implementation

        public string DebugName
        {
            // Combines the type name with ModuleHostId, for example "ModuleUniqueID[A1,S2]".
            get { return string.Format("{0}[{1}]", this.GetType().Name, this.ToString()); }
        }

        #endregion
    }
}
