/*
 * Presents one module's model to the list view, translating between the model's fields and the
 * shown strings for launch type and status. Launch type is derived from two model fields, Enabled
 * and LaunchType. Status is derived from Installed, IsRunning and HWStatus, each in a fixed
 * priority order. Setters write through to the model and then raise a change notification so
 * bindings re-read the model. The row disposes its model when disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.SA.Utils;
using LaunchModularSA.Model;
using LaunchUtilities;
using Xsa.InstConfiguration;

namespace LaunchModularSA.ViewModel
{
    /// <summary>
    /// How a module's instrument program is started, as the launcher shows it.
    /// </summary>
    internal enum LaunchTypeEnum
    {
        [Description("Auto")]
        Auto,
        [Description("Manual")]
        Manual,
        [Description("Disabled")]
        Disabled,
    }

    /// <summary>
    /// The state of a module, as the launcher shows it.
    /// </summary>
    internal enum StatusEnum
    {
        [Description("Installed")]
        Installed,
        [Description("Not Installed")]
        Uninstalled,
        [Description("Running")]
        Running,
        [Description("Update FPGA")]
        UpdateFPGA,
    }

    /// <summary>
    /// View model of one row of the module list: a module and its process configuration.
    /// </summary>
    internal class ModuleConfigVM : PropertyChangedBase, IDisposable
    {
        private ModuleConfigModel _model;
        private bool _isSelected;

        public ModuleConfigVM(ModuleConfigModel model)
        {
            _model = model;
        }

        #region list of choices
        /// <summary>The launch types a user can choose, by their shown names.</summary>
        public static IEnumerable<string> LaunchTypes
        {
            // Lists each LaunchTypeEnum value in declaration order (Auto, Manual, Disabled),
            // mapped to its shown name. LaunchType's setter expects one of these strings back.
            get { return Enum.GetValues(typeof(LaunchTypeEnum)).Cast<Enum>().Select(GuiName); }
        }

        /// <summary>The shown name of an enum value.</summary>
        private static string GuiName(Enum value)
        {
            return EnumUtils.GetGuiName(value, value.ToString());
        }
        #endregion

        #region row state
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                NotifyPropertyChanged(() => IsSelected, _isSelected);
            }
        }

        public bool IsDefault
        {
            get { return _model.IsDefault; }
            set
            {
                // Only true is written to the model. Unchecking a default row leaves the model
                // unchanged, and the notification makes the view read back true.
                if (value)
                {
                    _model.IsDefault = true;
                }
                FireChanged("IsDefault");
            }
        }

        public bool IsRunning
        {
            get { return _model.IsRunning; }
        }

        public string Status
        {
            get { return GuiName(GetStatusType()); }
        }

        public StatusEnum GetStatusType()
        {
            // The checks run in priority order. A module that is not installed shows Not Installed
            // even if the model says it is running, and a running module with unknown hardware
            // status shows Running, not Update FPGA.
            if (!_model.Installed)
            {
                return StatusEnum.Uninstalled;
            }
            if (_model.IsRunning)
            {
                return StatusEnum.Running;
            }
            if (_model.HWStatus == HWStatusEnum.Unknown)
            {
                return StatusEnum.UpdateFPGA;
            }
            return StatusEnum.Installed;
        }

        public string LaunchType
        {
            get { return GuiName(GetLaunchType()); }
            set
            {
                // The shown string is matched against each value's shown name. A string that
                // matches none changes nothing but still raises the notification, so the view
                // reads back the model's value.
                foreach (LaunchTypeEnum launchType in Enum.GetValues(typeof(LaunchTypeEnum)))
                {
                    if (GuiName(launchType) == value)
                    {
                        // Choosing Disabled only clears Enabled and keeps the stored Auto or
                        // Manual. Choosing Auto or Manual sets both fields.
                        _model.Enabled = (launchType != LaunchTypeEnum.Disabled);
                        if (_model.Enabled)
                        {
                            _model.LaunchType = (launchType == LaunchTypeEnum.Auto) ? xSALaunchEnum.Auto : xSALaunchEnum.Manual;
                        }
                    }
                }
                FireChanged("LaunchType");
            }
        }

        public LaunchTypeEnum GetLaunchType()
        {
            // Disabled wins over the stored launch type, and any stored value other than Auto is
            // shown as Manual.
            if (!_model.Enabled)
            {
                return LaunchTypeEnum.Disabled;
            }
            return (_model.LaunchType == xSALaunchEnum.Auto) ? LaunchTypeEnum.Auto : LaunchTypeEnum.Manual;
        }
        #endregion

        #region module and configuration
        public string Name
        {
            get { return _model.Name; }
            set
            {
                _model.Name = value;
                FireChanged("Name");
            }
        }

        public string DisplayName
        {
            get { return _model.DisplayName; }
            set
            {
                _model.DisplayName = value;
                FireChanged("DisplayName");
            }
        }

        public string ModelNumber
        {
            get { return _model.ModelNumber; }
        }

        public string SerialNumber
        {
            get { return _model.SerialNumber; }
        }

        public string ModuleHostId
        {
            get { return _model.ModuleHostId; }
        }

        public string ChassisNumber
        {
            // Chassis and slot are turned into text for display, while the bus and device numbers
            // below stay shorts.
            get { return _model.ChassisNumber.ToString(); }
        }

        public string SlotNumber
        {
            get { return _model.SlotNumber.ToString(); }
        }

        public short BusNumber
        {
            get { return _model.BusNumber; }
        }

        public short DeviceNumber
        {
            get { return _model.DeviceNumber; }
        }

        public int TelnetPort
        {
            get { return _model.TelnetPort; }
            set
            {
                _model.TelnetPort = value;
                FireChanged("TelnetPort");
            }
        }

        public int SocketPort
        {
            get { return _model.SocketPort; }
            set
            {
                _model.SocketPort = value;
                FireChanged("SocketPort");
            }
        }

        public int PhysicsPort
        {
            get { return _model.PhysicsPort; }
            set
            {
                _model.PhysicsPort = value;
                FireChanged("PhysicsPort");
            }
        }

        public int HiSLIPDev
        {
            get { return _model.HiSLIPDev; }
            set
            {
                _model.HiSLIPDev = value;
                FireChanged("HiSLIPDev");
            }
        }

        /// <summary>Re-reads the module's process configuration, e.g. after an FPGA update.</summary>
        public void RefreshProcessConfig()
        {
            _model.RefreshProcessConfig();
            // An empty property name is passed, which WPF bindings treat as every property of the
            // row having changed.
            FireChanged(string.Empty);
        }
        #endregion

        #region licences
        public ModuleLicenseVM[] ModuleLicenses
        {
            // Builds new ModuleLicenseVM objects on every read, so each binding refresh gets fresh
            // wrappers around the model's licences.
            get { return _model.ModuleLicenses.Select(license => new ModuleLicenseVM(license)).ToArray(); }
        }

        public string AvailableUpgradeOptions
        {
            get { return _model.AvailableUpgradeOptions; }
        }
        #endregion

        /// <summary>Tells the view that a property has changed.</summary>
        public void FirePropertyChanged(string name)
        {
            FireChanged(name);
        }

        public void Dispose()
        {
            // The row owns its model and disposes it along with itself.
            _model.Dispose();
        }
    }
}
