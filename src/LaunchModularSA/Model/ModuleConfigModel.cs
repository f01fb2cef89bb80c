/*
 * Wraps one module's identity and its process configuration for display and editing, together with
 * the module's option licenses. The constructor reuses the module's configuration, changing only
 * its display text, or builds a new one from model, serial and bus placement. It then registers
 * that configuration with the maintenance configuration when the global one lacks it. Most
 * properties read or write that configuration, and port setters reject values that collide with
 * another configuration. Licenses are cached under _stateLock and rebuilt on the next read after
 * InvalidateLicenses or a successful upgrade, both of which raise LicensesMayHaveChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using Agilent.Sa.SystemBase;
using Agilent.SA.LicenseHandler;
using Agilent.SA.Utils;
using LaunchUtilities;
using Xsa.InstConfiguration;

namespace LaunchModularSA.Model
{
    public class ModuleConfigModel : IDebugNamed, IComparable<ModuleConfigModel>, IDisposable
    {
        /// <summary>
        ///  Delegates and events used for License snooping
        /// </summary>
        internal delegate void LicensesMayHaveChangedEvent(ModuleConfigModel module);

        /// <summary>
        /// A plain delegate field rather than an event, so internal code can invoke or overwrite
        /// it; it is called with this model whenever the license cache is invalidated.
        /// </summary>
        internal LicensesMayHaveChangedEvent LicensesMayHaveChanged;

        /// <summary>
        /// Source of the module's identity and placement, and holder of the current ProcessConfig,
        /// which the constructor and RefreshProcessConfig assign.
        /// </summary>
        ModuleUniqueID _module;

        /// <summary>
        /// License cache filled by ModuleLicenses; as a sorted set it drops entries that compare
        /// equal and yields them in sorted order.
        /// </summary>
        SortedSet<ModuleLicenseModel> _moduleLicenses = new SortedSet<ModuleLicenseModel>();
        /// <summary>
        /// Null for a module with no installed hardware and after Dispose; each license member that
        /// uses it checks for null and returns an empty, false or zero result.
        /// </summary>
        ModularSAModuleLicenseManager _moduleLicenseManager;

        /// <summary>
        /// Guards the license cache, the refresh flag and the manager reference in ModuleLicenses,
        /// InvalidateLicenses and Dispose.
        /// </summary>
        object _stateLock = new object();
        /// <summary>
        /// Starts true so the first ModuleLicenses read builds the cache.
        /// </summary>
        bool _licenseRefreshRequired = true;
        bool _displayChassisNumber;
        /// <summary>
        /// Last non-empty resource name seen by VisaAddress, kept so the address stays available if
        /// the resource name later becomes empty; null until one is seen.
        /// </summary>
        string _visaAddress;
        
        /// <summary>
        /// displayChassisNumber only chooses between the chassis-and-slot and the slot-only display
        /// names.
        /// </summary>
        public ModuleConfigModel(ModuleUniqueID module, bool displayChassisNumber)
        {
            _module = module;
            _displayChassisNumber = displayChassisNumber;
            if (module.InstalledModule != null)
            {
                // License management is set up only for installed modules; for others the manager
                // stays null.
                _moduleLicenseManager = new ModularSAModuleLicenseManager(module.InstalledModule, LicenseValidator.Instance);
            }
            // When the module already has a configuration it is kept and only its display name is
            // refreshed; with none, a new configuration is built from the module's identity.
            _module.ProcessConfig = CreatexSAProcessConfiguration(module.ProcessConfig);
            // Check if the config exists, this is done because no process configs are present in the case of the USB-All modules, chassis 0 standalone.
            if (_module.ProcessConfig != null && xSAConfiguration.Instance.GetConfiguration(_module.ProcessConfig.ConfigurationName) == null)
            {
                // Registers the configuration with the maintenance copy and, the first time a
                // product family appears, gives that family a default family configuration.
                xSAConfiguration.MaintenanceInstance.AddConfig(_module.ProcessConfig);
                if (!xSAConfiguration.MaintenanceInstance.FamilyConfigs.ContainsKey(_module.ProcessConfig.ProductFamily))
                {
                    xSAConfiguration.MaintenanceInstance.CreateDefaultFamilyConfig(_module.ProcessConfig.ProductFamily);
                }
            }
        }


        public bool IsDefault
        {
            get
            {
                return (xSAConfiguration.Instance.DefaultConfigName == _module.ProcessConfig.ConfigurationName);
            }
            set
            {
                xSAConfiguration.MaintenanceInstance.DefaultConfiguration = _module.ProcessConfig.ConfigurationName;
            }
        }

        public bool IsRunning
        {
            get
            {
                // Looks for an already running application instance tied to this configuration
                // name.
                return SingleApplication.IsAlreadyRunning("Agilent.SA.xSA.exe", _module.ProcessConfig.ConfigurationName, false, false);

            }
        }

        public string SerialNumber
        {
            get
            {
                return _module.SerialNumber;
            }
        }

        public string ModelNumber
        {
            get
            {
                return _module.ModelNumber;
            }
        }

        public string Name
        {
            get
            {
                // Returns an empty name, not null, when there is no configuration, so CompareTo
                // can still compare such modules.
                if (_module.ProcessConfig == null)
                {
                    return string.Empty;
                }
                else
                {
                    return _module.ProcessConfig.ConfigurationName;
                }
            }
            set
            {
                // Blank names are refused with a warning and leave the configuration unchanged.
                if (string.IsNullOrEmpty(value))
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, "Unique ID cannot be blank", null);
                    return;
                }
                // The maintenance configuration may adjust the requested name. The rename happens
                // only when that validated name differs from the current one, and both the
                // validated and the requested text are handed to the module.
                string tempConfigName = xSAConfiguration.MaintenanceInstance.ValidateConfigName(value);
                if (tempConfigName != _module.ProcessConfig.ConfigurationName)
                {
                    _module.ChangeProcessConfigName(tempConfigName, value);
                }
            }
        }

        public string DisplayName
        {
            get
            {
                return _module.ProcessConfig.DisplayName;
            }
            set
            {
                _module.ProcessConfig.DisplayName = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return _module.ProcessConfig.Enabled;
            }
            set
            {
                _module.ProcessConfig.Enabled = value;
 
             }
        }

        public xSALaunchEnum LaunchType
        {
            get
            {
                return _module.ProcessConfig.LaunchType;
            }
            set
            {
                _module.ProcessConfig.LaunchType = value;

            }
        }

        public HWStatusEnum HWStatus
        {
            get
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    // Reading normalizes the stored status against the hardware. An uninstalled
                    // module is forced to Disconnect, an installed one left at Disconnect is
                    // restored to Auto, and any other status on an installed module is kept. For
                    // example, a saved Disconnect on a module that is now installed reads back as
                    // Auto and stays Auto in the configuration.
                    if (!Installed)
                    {
                        tempconfig.HWStatus = HWStatusEnum.Disconnect;
                    }
                    if (Installed && tempconfig.HWStatus == HWStatusEnum.Disconnect)
                    {
                        tempconfig.HWStatus = HWStatusEnum.Auto;
                    }
                    return tempconfig.HWStatus;
                }
                // Without a configuration the module is reported as disconnected.
                return HWStatusEnum.Disconnect;
            }
            set
            {
                IProcessConfigMaintenance tempConfig = _module.ProcessConfig;
                if (tempConfig != null)
                {
                    tempConfig.HWStatus = value;
                }
            }
        }

        public bool Installed
        {
            get
            {
                return _module.InstalledModule != null;
            }
        }

        // Port properties
        public int TelnetPort
        {
            get
            {
                return _module.ProcessConfig.TelnetPort;
            }
            set
            {
                // Validate the port change first
                IProcessConfigMaintenance tempConfig = _module.ProcessConfig;

                //Check if the new value is valid.
                CollisionInfo collisionInfo;
                // Each port setter follows this pattern: the collision check fills collisionInfo,
                // and only its Collided flag decides. On a collision a warning naming the other
                // configuration and item is logged, and the property keeps its old value.
                xSAConfiguration.MaintenanceInstance.ValidTelnetPort(value, tempConfig, out collisionInfo, false);
                if (collisionInfo.Collided)
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, String.Format("Cannot set Telnet Port to {0} because it is already in use by {1}'s {2}", value, collisionInfo.ConfigName, collisionInfo.ItemName), null);
                    return;
                }
                tempConfig.TelnetPort = value;
            }
        }

        public int SocketPort
        {
            get
            {
                return _module.ProcessConfig.SocketPort;
            }
            set
            {
                // Validate the port change first
                IProcessConfigMaintenance tempConfig = _module.ProcessConfig;

                //Check if the new value is valid.
                CollisionInfo collisionInfo;
                // Same collision rule as the Telnet port, checked against socket ports.
                xSAConfiguration.MaintenanceInstance.ValidSocketPort(value, tempConfig, out collisionInfo, false);
                if (collisionInfo.Collided)
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, String.Format("Cannot set Socket Port to {0} because it is already in use by {1}'s {2}", value, collisionInfo.ConfigName, collisionInfo.ItemName), null);
                    return;
                }
                tempConfig.SocketPort = value;
 
            }
        }

        public int PhysicsPort
        {
            get
            {
                return _module.ProcessConfig.PhysicsServerPort;
            }
            set
            {
                // Validate the port change first
                IProcessConfigMaintenance tempConfig = _module.ProcessConfig;

                //Check if the new value is valid.
                CollisionInfo collisionInfo;
                // Same collision rule, checked against physics server ports.
                xSAConfiguration.MaintenanceInstance.ValidPhysicsServerPort(value, tempConfig, out collisionInfo, false);
                if (collisionInfo.Collided)
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, String.Format("Cannot set Physics Port to {0} because it is already in use by {1}'s {2}", value, collisionInfo.ConfigName, collisionInfo.ItemName), null);
                    return;
                }
                tempConfig.PhysicsServerPort = value;
            }
        }

        public int HiSLIPDev
        {
            get
            {
                return _module.ProcessConfig.HiSLIPDeviceNumber;
            }
            set
            {
                // Validate the port change first
                IProcessConfigMaintenance tempConfig = _module.ProcessConfig;

                //Check if the new value is valid.
                CollisionInfo collisionInfo;
                // HiSLIP device numbers are checked for collisions the same way as ports.
                xSAConfiguration.MaintenanceInstance.ValidHiSlipDev(value, tempConfig, out collisionInfo, false);
                if (collisionInfo.Collided)
                {
                    DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, String.Format("Cannot set HiSLIP Device number to {0} because it is already in use by {1}'s {2}", value, collisionInfo.ConfigName, collisionInfo.ItemName), null);
                    return;
                }
                tempConfig.HiSLIPDeviceNumber = value;
 
            }
        }

        /// <summary>
        /// This property and the bus, device, slot and PCI properties below return -1 and ignore
        /// writes when there is no configuration, whereas the name and port properties dereference
        /// the configuration directly.
        /// </summary>
        public short ChassisNumber
        {
            get
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    return tempconfig.ChassisNumber;
                }
                return -1;
            }
            set
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    tempconfig.ChassisNumber = value;
                }
            }
        }

        public short BusNumber
        {
            get
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    return tempconfig.BusNumber;
                }
                return -1;
            }
            set
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    tempconfig.BusNumber = value;
                }
            }
        }

        public short DeviceNumber
        {
            get
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    return tempconfig.DeviceNumber;
                }
                return -1;
            }
            set
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    tempconfig.DeviceNumber = value;
                }
            }
        }

        public int SlotNumber
        {
            get
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    return tempconfig.SlotNumber;
                }
                return -1;
            }
            set
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    tempconfig.SlotNumber = value;
                }
            }
        }

        public short PCIAddress
        {
            get
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    return tempconfig.PCIAddress;
                }
                return -1;
            }
            set
            {
                IProcessConfigMaintenance tempconfig = _module.ProcessConfig;
                if (tempconfig != null)
                {
                    tempconfig.PCIAddress = value;
                }
            }
        }

        public string VisaAddress
        {
            get
            {
                // Refreshes the cached address whenever the module reports a resource name, so a
                // later empty name still returns the last known address.
                if (!string.IsNullOrEmpty(_module.ResourceName))
                {
                    _visaAddress = _module.ResourceName;
                }
                return _visaAddress;
            }
        }

        public string ControllerHostID
        {
            get
            {
                // Comes from the global configuration, so every module reports the same controller
                // host ID.
                return xSAConfiguration.Instance.HostId;
            }
        }

        public ModuleLicenseModel[] ModuleLicenses
        {
            get
            {
                lock (_stateLock)
                {
                    // The cache is rebuilt only when flagged. It is cleared, then filled with one
                    // license model per option code the manager reports, or left empty when there
                    // is no manager; the flag is cleared either way.
                    if (_licenseRefreshRequired)
                    {
                        _moduleLicenses.Clear();
                        if (_moduleLicenseManager != null)
                        {
                            foreach (string s in _moduleLicenseManager.LicensedOptionCodes)
                            {
                                _moduleLicenses.Add(new ModuleLicenseModel(_module.ModelNumber, s));
                            }
                        }
                        _licenseRefreshRequired = false;
                    }
                    // ToArray returns a fresh array, so callers can't change the cache and their
                    // copy stays valid after the lock is released.
                    return _moduleLicenses.ToArray<ModuleLicenseModel>();
                }
            }
        }

        public void InvalidateLicenses()
        {
            lock (_stateLock)
            {
                // The event fires while the lock is held. Because the lock is re-entrant, a
                // handler on this thread that reads ModuleLicenses rebuilds the list at once,
                // while other threads wait until the handlers return.
                _licenseRefreshRequired = true;
                FireLicensesMayHaveChanged();
            }
        }

        public string ModuleHostId
        {
            get
            {
                return _module.ModuleHostId;
            }
        }

        public bool UpgradeLicenseAvailable
        {
            get
            {
                if (_moduleLicenseManager == null)
                {
                    return false;
                }
                // Decided by the manager against the globally licensed features; without a manager
                // there is never an upgrade.
                return _moduleLicenseManager.IsUpgradeLicenseAvailable(LicenseValidator.Instance.LicensedFeatures);
            }
        }

        public string AvailableUpgradeOptions
        {
            get
            {
                if (_moduleLicenseManager == null)
                {
                    return string.Empty;
                }

                StringBuilder optionList = new StringBuilder();
                // Options are joined with commas and the trailing comma is removed. Options A and
                // B give "A,B", and no options give an empty string, the same result as having no
                // manager.
                IEnumerable<string> upgradeOptions = _moduleLicenseManager.GetAvailableUpgradeOptions(LicenseValidator.Instance.LicensedFeatures);
                foreach (string option in upgradeOptions)
                {
                    optionList.Append(option);
                    optionList.Append(",");
                }
                if (optionList.Length > 0)
                {
                    optionList.Remove(optionList.Length - 1, 1);
                }
                return optionList.ToString();
            }
        }

        #region ProcessConfig interface
        /// <summary>
        /// Builds the configuration name from model and serial, and the display name from
        /// placement. For model M1, serial S9, chassis 2 and slot 5 the names are "M1_S9" and
        /// either "Chassis 2 - Slot 5" or "Slot 5".
        /// </summary>
        private void RefreshConfigDisplayName(out string configName, out string displayName)
        {
            configName = string.Format("{0}_{1}", _module.ModelNumber, _module.SerialNumber);
            if (_displayChassisNumber)
            {
                displayName = string.Format("Chassis {0} - Slot {1}", _module.ChassisNumber, _module.SlotNumber);
            }
            else
            {
                displayName = string.Format("Slot {0}", _module.SlotNumber);
            }
        }

        // Maintenance of the xSA configurations.
        private IProcessConfigMaintenance CreatexSAProcessConfiguration(IProcessConfigMaintenance preProcConfig = null)
        {
            // Check if the process config exists
            string tempCreatedConfigName;
            string tempCreatedDisplayName;
            IProcessConfigMaintenance tempConfig;
            RefreshConfigDisplayName(out tempCreatedConfigName, out tempCreatedDisplayName);
            // A new configuration starts at Auto hardware status and copies the module's chassis,
            // bus, device, slot and PCI address; host ID model and serial are stored only when the
            // configuration has host ID enabled.
            if (preProcConfig == null)
            {
                tempConfig = xSAConfiguration.MaintenanceInstance.CreateProcessConfiguration(tempCreatedConfigName, tempCreatedDisplayName, false, xSAModelSerNumSource.NoSource);
                if (tempConfig.HostIdEnabled)
                {
                    tempConfig.HostIdModel = _module.ModelNumber;
                    tempConfig.HostIdSerialNumber = _module.SerialNumber;
                }
                tempConfig.HWStatus = HWStatusEnum.Auto;
                tempConfig.ChassisNumber = _module.ChassisNumber;
                tempConfig.BusNumber = _module.BusNumber;
                tempConfig.DeviceNumber = _module.DeviceNumber;
                tempConfig.SlotNumber = _module.SlotNumber;
                tempConfig.PCIAddress = _module.PCIAddress;
                return tempConfig;
            }
            // An existing configuration keeps its name and settings; only its display name is
            // replaced, so it reflects the module's current placement.
            tempConfig = preProcConfig;
            tempConfig.DisplayName = tempCreatedDisplayName;    
            return tempConfig;
        }

        public void RefreshProcessConfig()
        {
            // Expects a configuration to be present on entry, since its name is read to look the
            // configuration up again.
            IxSAProcessConfiguration moduleConfiguration = _module.ProcessConfig;
            // Re-reads the configuration of the same name from the global configuration and takes
            // its maintenance interface, replacing the module's copy.
            _module.ProcessConfig = xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(xSAConfiguration.Instance.GetConfiguration(moduleConfiguration.ConfigurationName));
            if (_module.ProcessConfig != null)
			{
                // Check if model number or serial number has changed
	            if (_module.ProcessConfig.HostIdModel != _module.ModelNumber || _module.ProcessConfig.HostIdSerialNumber != _module.SerialNumber)
                {
                    // The configuration found by name belongs to another model or serial, so it is
                    // dropped. Every configuration is then scanned for one whose host ID model and
                    // serial match this module, and the first match is taken. If none matches, the
                    // configuration stays null and a new one is created below. When the name
                    // lookup finds nothing, this scan is skipped and a new configuration is
                    // created.
                    _module.ProcessConfig = null;
                    List<string> existingProcessConfigs = xSAConfiguration.Instance.GetConfigurationNames().ToList();
                    foreach (var existingProcessConfig in existingProcessConfigs)
                    {
                        var existingModuleConfiguration = xSAConfiguration.Instance.GetConfiguration(existingProcessConfig);
                        if (existingModuleConfiguration.HostIdModel == _module.ModelNumber && existingModuleConfiguration.HostIdSerialNumber == _module.SerialNumber)
                        {
                            _module.ProcessConfig = xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(existingModuleConfiguration);
                            break;
                        }
                    }
                }
            }


            //Create a new configuration if one does not exist for this module - This would be the case for a new module.
            if (_module.ProcessConfig == null)
			{
                // Reached when neither the name nor the host ID matched; the new configuration is
                // named from model and serial.
                _module.ProcessConfig = CreatexSAProcessConfiguration();
			}
        }
        #endregion

        #region Upgrade Licenses interface
        public int DoOptionUpgrade(IEnumerable<string> upgradeLicenseList = null)
        {
            if (_moduleLicenseManager == null)
            {
                // With no manager the call returns 0 and leaves licenses untouched.
                return 0;
            }
            if (upgradeLicenseList == null)
            {
                // With no list given, all globally licensed features are offered to the manager.
                upgradeLicenseList = LicenseValidator.Instance.LicensedFeatures;
            }
            int licensesAdded = _moduleLicenseManager.ApplyUpgradeLicenses(upgradeLicenseList);
            // The cache is invalidated and listeners are told only when at least one license was
            // added; the count is returned either way.
            if (licensesAdded > 0)
            {
                InvalidateLicenses();
            }
            return licensesAdded;
        }
        #endregion

        #region license snooping
        private void FireLicensesMayHaveChanged()
        {
            // Listeners are optional; with none attached nothing is raised.
            if (LicensesMayHaveChanged != null)
            {
                LicensesMayHaveChanged(this);
            }
        }

        #endregion

        #region IDebugNamed
        public string DebugName
        {
            get
            {
                // The debug name and ToString both come from the module identity's text.
                return _module.ToString();
            }
        }
        #endregion

        #region IComparable
        public int CompareTo(ModuleConfigModel other)
        {
            // First compare on name
            int comparisonResult = 0; 
            // Orders by Name, then ModelNumber, then SerialNumber, using culture-sensitive string
            // comparison. Modules without a configuration have an empty Name, so they sort before
            // named ones. Two modules with equal name and model are ordered by serial, for example
            // S1 before S2.
            comparisonResult = Name.CompareTo(other.Name);
            if (comparisonResult != 0)
            {
                return comparisonResult;
            }
            // Then on model number
            comparisonResult = ModelNumber.CompareTo(other.ModelNumber); 
            if (comparisonResult != 0)
            {
                return comparisonResult;
            }
            // Finally on serial number
            comparisonResult = SerialNumber.CompareTo(other.SerialNumber);
            if (comparisonResult != 0)
            {
                return comparisonResult;
            }
            // Everything matches, so the two are equal
            return 0;
        }
        #endregion
        #region Object override
        public override string ToString()
        {
            return _module.ToString();
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // Under the lock the manager is disposed and dropped, the cache emptied and the
            // refresh flag cleared. Later ModuleLicenses reads then return an empty array without
            // rebuilding, and the other license members fall back to their no-manager results. A
            // second call finds no manager and does nothing.
            lock (_stateLock)
            {
                if (_moduleLicenseManager != null)
                {
                    _moduleLicenseManager.Dispose();
                    _moduleLicenseManager = null;
                    _moduleLicenses.Clear();
                    _licenseRefreshRequired = false;
                }
            }
        }
        #endregion
    }
}
