using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Agilent.SA.Utils;
using LaunchModularSA.Controls;
using LaunchModularSA.Model;
using LaunchUtilities;
using SortListView.Extention;
using xSAConfig = Agilent.Sa.SystemBase.xSAConfiguration;


namespace LaunchModularSA.ViewModel
{    
    /// <summary>
    /// View model of the module launcher window.
    /// </summary>
    internal class ModuleLauncherVM : PropertyChangedBase, IDisposable
    {
        #region types and constants

        // indicates status message can periodically expire upon timeout, (in units of minutes)
        private const double StatusLineExpirationPeriod = 1.5;
        #endregion



        #region members
        public ModuleLauncherVM( MainWindow mainWindow )
        {
            // Field initializers have already created _moduleList and _launcherUtils before this
            // body runs. The call waits at most 1 ms and its result is discarded.
            UpgradeLicensesAreAvailable(1);
            _mainWindow = mainWindow;

            // Without a valid configuration the window is asked to close, and no event below is
            // subscribed.
            if (!xSAConfig.Instance.ValidConfigurationExists)
            {
                MessageBox.Show("No module installed. Click OK to exit.", "Warning", MessageBoxButton.OK);
                FireExitNow();
                return;
            }

            _launcherUtils.ShowMessageBoxEvent += OnLaunchUtilShowMessageBox;
            _launcherUtils.DebugStatusEvent += OnLaunchUtilDebugStatusEvent;
            _launcherUtils.StatusTextEvent += OnLaunchUtilStatusTextEvent;

            // The copy runs in the background. LaunchModules waits for it if it is still running
            // when a launch begins.
            CopyMyDocumentsMaster();
            // The chassis column starts visible only when the model has no modules.
            // InitialVMviaModel also turns it on once a module reports a chassis number above 1.
            _showChassisNumber = (_moduleList.ModuleList.Length == 0);
            InitialVMviaModel();
            DiagStatsUtils.StatusEvent += PostStatusMessage;
            LicenseValidator.Instance.LicensesChanged += OnLicensesChanged;
            _moduleList.UpgradeAvailableChanged += OnUpgradeAvailableChange;
            _moduleList.UpgradeCompleted += OnUpgradeCompleted;
        }


        internal void InitiateStartupActions(Action<int> OnStartupComplete)
        {
            if (!_showChassisNumber)
            {
                GridViewColumnCollection gridViewColumns = ((GridView)_mainWindow._moduleList.View).Columns;
                foreach (GridViewColumn column in gridViewColumns)
                {
                    // Columns are matched by their header text, so renaming a header in the view
                    // breaks this lookup and the ones in DoPortsSettings.
                    if (column.Header.ToString() == "Chassis Number")
                    {
                        // The column stays in the collection and is only collapsed, so the indexes
                        // that DoPortsSettings records and reinserts at are not shifted.
                        column.Width = 0;
                        break;
                    }
                }
            }

            // The startup steps run on a pool thread. OnStartupComplete is called on that thread,
            // not on the view's thread, with the state machine's code.
            Task.Factory.StartNew(() =>
            {
                // create workflow
                OnStartupComplete.Invoke(SimpleStartupStateMachine());
            });
        }

        public ReadOnlyObservableCollection<ModuleConfigVM> ModuleList
        {
            // Each read wraps the current collection in a new read-only view. After
            // DoDeleteSelectedRow swaps _moduleVMList, consumers must read this property again.
            get { return new ReadOnlyObservableCollection<ModuleConfigVM>(_moduleVMList); }
        }

        public ReadOnlyObservableCollection<ModuleConfigVM> InstalledModuleList
        {
            get { return new ReadOnlyObservableCollection<ModuleConfigVM>(_installedModuleVMList); }
        }

        public string StatusMessage
        {
            get { return _statusLine; }
        }

        public bool UpgradeLicensesAvailable
        {
            // Upgrades are offered only while licenses exist and no option upgrade is already
            // running.
            get { return _moduleList.UpgradeLicensesAvailable && !_moduleList.OptionUpgradeInProcess; }
        }

        /// <summary>
        /// Check for presence of upgrade licenses
        /// </summary>
        /// <param name="timeout">An amount in milliseconds to wait for the thread operation to happen</param>
        /// <returns>True of licenses are available for upgrading otherwise false.</returns>
        public bool UpgradeLicensesAreAvailable ( int timeout = 15000 )
        {
            // This can block the caller for up to the timeout. The startup path uses the 15000 ms
            // default.
            return _moduleList.UpgradeLicensesAreAvailable(timeout) && !_moduleList.OptionUpgradeInProcess;
        }


        /// <summary>
        /// Launcher's internal debug messages are posted into the status window, any message's posted replace the
        /// the previous (unless the same message is being posted) messages. Status window autoclears after a 
        /// timeout period.
        /// </summary>
        /// <param name="message">text information to post to the status window.</param>
        private void PostStatusMessage(string message)
        {
            // Once disposed, messages are dropped. This also lets the blanker loop below end.
            if (_disposed)
                return;

            if (InvokeRequired)
            {
                // Messages can come from pool threads, so they are re-posted on the view's thread.
                // The fields below and the blanker task field therefore change only there.
                ViewDispatcher.Dispatcher.BeginInvoke(new StatusMessageDelegate(PostStatusMessage), message);
                return;
            }

            _statusLine = message;

            // autoclear status window per timeout - but only on 
            _statusLineExpires = (string.IsNullOrEmpty(message) ? DateTime.MaxValue : DateTime.Now.AddMinutes(StatusLineExpirationPeriod));
            NotifyPropertyChanged(() => StatusMessage, _statusLine);

            // start blanker task on a background thread.
            if (_statusBlankerTask == null)
            {
                _statusBlankerTask = Task.Factory.StartNew(() =>
                {
                    // Polls once a second. The loop ends on dispose, when the line is cleared, or
                    // when the current message expires.
                    while ((!_disposed) && (!string.IsNullOrEmpty(_statusLine)) && (DateTime.Now < _statusLineExpires))
                    {
                        Thread.Sleep(1000);
                    }

                    // decide on the view's thread, where messages are posted: a message posted meanwhile is kept
                    ViewDispatcher.Dispatcher.BeginInvoke((EmptyDelegate)(() =>
                    {
                        // The field is cleared before the re-post, so a message still within its
                        // time starts a new blanker.
                        _statusBlankerTask = null;
                        if (!string.IsNullOrEmpty(_statusLine))
                            PostStatusMessage(DateTime.Now < _statusLineExpires ? _statusLine : string.Empty);
                    }));
                });
            }
        }

        private void OnModuleVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            switch (propertyName)
            {
                case "IsDefault":
                    // Only a row that became default triggers this. The other rows re-raise
                    // IsDefault so their bound values are read again.
                    if (null != (sender as ModuleConfigVM) && (sender as ModuleConfigVM).IsDefault)
                    {
                        foreach (ModuleConfigVM configVM in _moduleVMList)
                        {
                            if (configVM != (sender as ModuleConfigVM))
                            {
                                configVM.FirePropertyChanged(e.PropertyName);
                            }
                        }
                    }
                    break;
            }
        }

        internal void SelectedModules(IList selectedItems)
        {
            SelectedModules(selectedItems, true);
        }

        /// <summary>
        /// The previous selection is always cleared first. Items that are not ModuleConfigVM are
        /// ignored.
        /// </summary>
        internal void SelectedModules(IList selectedItems, bool multiple)
        {
            // deselect all previously selected
            foreach (ModuleConfigVM configVM in _selectedModules)
            {
                configVM.IsSelected = false;
            }
            _selectedModules.Clear();

            // add newly selected
            foreach (object selectedItem in selectedItems)
            {
                ModuleConfigVM selectedModuleConfigVM = selectedItem as ModuleConfigVM;
                if (selectedModuleConfigVM != null)
                {
                    selectedModuleConfigVM.IsSelected = true;
                    _selectedModules.Add(selectedModuleConfigVM);
                }

                // only allowed to select or deal with one row, (determines if we honor multiple selections)
                if (!multiple)
                {
                    selectedModuleConfigVM.IsSelected = true;
                    break;
                }
            }
        }

        public bool AutoAvailable
        {
            get
            {
                // dont allow starting or stopping of instruments while launch is already in process
                if (LaunchInProcess)
                    return false;

                // Only launch type and running state count here; installation status is not
                // checked.
                foreach (ModuleConfigVM configVM in _moduleVMList)
                {
                    // at least one item can be launched?
                    if ((configVM.GetLaunchType() == LaunchTypeEnum.Auto) && (!configVM.IsRunning))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool ValidRunSelection
        {
            get
            {
                int selectedItems = 0;

                // dont allow starting or stopping of instruments while launch is already in process
                if (LaunchInProcess)
                    return false;

                foreach (ModuleConfigVM configVM in _moduleVMList)
                {
                    // at least one item is selected for run, and all selected items are not started
                    if (configVM.IsSelected == true)
                    {
                        // for every item that is selected, but running - we deny running all the selected items
                        if (configVM.IsRunning == true)
                            return false;

                        LaunchTypeEnum launchType = configVM.GetLaunchType();
                        StatusEnum status = configVM.GetStatusType();

                        // dont allow run is item is disabled or not installed.
                        if ((launchType == LaunchTypeEnum.Disabled) || (status == StatusEnum.Uninstalled))
                            return false;

                        selectedItems++;
                    }
                }

                // An empty selection gives false, as does any selected row that is running,
                // disabled or uninstalled.
                return (selectedItems > 0);
            }
        }

        public bool ValidDeleteSelection
        {
            get
            {
                int selectedItems = 0;
                foreach (ModuleConfigVM configVM in _moduleVMList)
                {
                    if (configVM.IsSelected == true)
                    {
                        // cant delete a running instrument, nor do we need to
                        if (configVM.IsRunning == true)
                            return false;

                        // only allow deleting unistalled items
                        if (configVM.GetStatusType() != StatusEnum.Uninstalled)
                            return false;

                        selectedItems++;
                    }
                }
                // Deletion needs at least one selected row, and every selected row must be
                // uninstalled and not running.
                return (selectedItems > 0);
            }
        }

        #region UI binding properties and methods
        public ICommand StartAutoModules
        {
            get
            {
                // Commands are created on first read and cached. Their can-execute checks are
                // evaluated again each time the command is queried.
                return _startAutoModules ?? (_startAutoModules = new RelayCommand(() =>
                {
                    DoStartAutoModules();
                },
                        () => AutoAvailable));
            }
        }

        public void DoStartAutoModules()
        {
            LaunchModules(CreateAutoList(), true);
        }

        public ICommand StartSelectedModules
        {
            get
            {
                return _startSelectedModules ?? (_startSelectedModules = new RelayCommand(() =>
                {
                    DoStartSelectedModules();
                },
                         () => ValidRunSelection));
            }
        }

        public void DoStartSelectedModules()
        {
            int selectedItems = 0;

            // collect the selected items for launch
            Dictionary<string, bool> processConfigList = new Dictionary<string, bool>();
            foreach (ModuleConfigVM configVM in _moduleVMList)
            {
                if (configVM.IsSelected && IsLaunchable(configVM))
                {
                    // Module names must be unique in the list; Dictionary.Add throws on a repeated
                    // name.
                    processConfigList.Add(configVM.Name, true);
                    selectedItems++;
                }
            }

            // nothing selected that can be launched
            if (selectedItems == 0)
                return;

            // If all are selected, set to true meaning we exit after the launch is complete.
            bool exitAfterCompletion = true;
            // Exit after launch only when nothing launchable is left unselected. With three
            // launchable rows and two selected, the launcher stays open.
            foreach (ModuleConfigVM configVM in _moduleVMList)
            {
                if (IsLaunchable(configVM) && (!processConfigList.ContainsKey(configVM.Name)))
                {
                    exitAfterCompletion = false;
                    break;
                }
            }


            DoSaveLauncherConfig();
            LaunchModules(processConfigList, exitAfterCompletion);
        }

        public ICommand DeleteSelectedRow
        {
            get
            {
                return _deleteSelectedRow ?? (_deleteSelectedRow = new RelayCommand(() =>
                {
                    DoDeleteSelectedRow();
                },
                    () => ValidDeleteSelection));
            }
        }

        public void DoDeleteSelectedRow()
        {
            // populate new list with non-selected items
            ObservableCollection<ModuleConfigVM> moduleVMList = new ObservableCollection<ModuleConfigVM>();
            foreach (ModuleConfigVM configVM in _moduleVMList)
            {
                if (configVM.IsSelected == true)
                {
                    // remove the uninstalled item from list
                    xSAConfig.MaintenanceInstance.RemoveConfig(configVM.Name);
                }
                else
                {
                    moduleVMList.Add(configVM);
                }
            }

            // assign and publish new module list.
            _moduleVMList = moduleVMList;
            // ModuleList wraps whatever _moduleVMList is at the time of the read, so ItemsSource
            // is reassigned to show the new collection.
            _mainWindow._moduleList.ItemsSource = ModuleList;

            DoSaveLauncherConfig();
        }

        public ICommand SaveLauncherConfig
        {
            get
            {
                return _saveLauncherConfig ?? (_saveLauncherConfig = new RelayCommand(() =>
                {
                    DoSaveLauncherConfig();
                },
                    () => IsDirty));
            }
        }

        public void DoSaveLauncherConfig()
        {
            if (IsDirty)
            {
                xSAConfig.MaintenanceInstance.WriteConfigFile();
            }
            // Raised even when nothing was written, so the Save command queries its state again.
            FireChanged("IsDirty");
        }

        public Visibility UpdateFpgaVisibility
        {
            get { return _advancedSettingsVisible ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ICommand UpdateFPGA
        {
            get
            {
                return _updateFPGA ?? (_updateFPGA = new RelayCommand(() =>
                {
                    DoUpdateFPGA(true);
                },
                          () => UpdateFpgaAllowed ));
            }
        }

        /// <summary>
        /// Updates the instrument FPGAs if required.
        /// </summary>
        /// <returns>Returns true if FPGA update has started, and false if update is not needed or check if not allowed at this time.</returns>
        public bool DoUpdateFPGA(bool forceUpdate = false)
        {
            if (!UpdateFpgaAllowed) // FPGA cant be updated when instruments are running.
                return false;

            if (!forceUpdate && !UpdateFpgaRequired) // by pass check if FPGA update is required.
                return false;

            // must run on dispatcherview's main UI thread
            ViewDispatcher.Dispatcher.BeginInvoke((EmptyDelegate)UpdateFPGAMaintenance);
            return true;
        }

        /// <summary>
        /// The real method that does the UpdateFPGA work, must run on GUI thread.
        /// </summary>
        private void UpdateFPGAMaintenance()
        {
            // clear and set data input and display required for user interaction with maintenance service
            ObservableCollection<ModuleConfigVM> moduleVMList = _moduleVMList;

            // reset and begin FPGA update, calls UpdateFpgaViewModel ViewModel.
            MaintenanceTaskView<ObservableCollection<ModuleConfigVM>> updateFPGAView = MaintenanceTaskView<ObservableCollection<ModuleConfigVM>>.Create<UpdateFpgaViewModel>();
            // When the update ends without a required shutdown, startup resumes at the launch
            // steps. The config, license and FPGA steps are skipped, and the returned code is
            // discarded.
            Action<bool> OnFPGAUpdateComplete = (doOnComplete) =>
            {
                // launch modules after completion
                if (doOnComplete)
                    SimpleStartupStateMachine(true);
            };

            updateFPGAView.PerformMaintenance(moduleVMList, OnFPGAUpdateComplete);
        }

        public ICommand AdvancedSettings
        {
            get
            {
                return _advancedSettings ?? (_advancedSettings = new RelayCommand(() =>
                                       {
                                           ToggleAdvancedSettingsVisibility();
                                       }));
            }
        }

        private void ToggleAdvancedSettingsVisibility()
        {
            _advancedSettingsVisible = !_advancedSettingsVisible;

            _mainWindow.ShowAdvancedSettings.Content = _advancedSettingsVisible ? "Hide Advanced Settings" : "Show Advanced Settings";
            DoPortsSettings();
            FireChanged("UpdateFpgaVisibility");
        }

        /// <summary>
        /// Hiding removes the six advanced columns and caches them by their index. Showing inserts
        /// them back at those indexes in ascending order.
        /// </summary>
        private void DoPortsSettings()
        {
            int columnIndex = -1;
            SortedList<int, int> advancedFieldViewList = new SortedList<int, int>();

            // Get all columns in the view
            GridViewColumnCollection gridViewColumns = ((GridView)_mainWindow._moduleList.View).Columns;

            if (!_advancedSettingsVisible)
            {
                _advancedSettingsColumns.Clear();

                // Go through all the target columns and add them to a sorted list for removal operation for that view.
                foreach (GridViewColumn column in gridViewColumns)
                {
                    if (column.Header.ToString() == "Telnet Port" || column.Header.ToString() == "Socket Port" ||
                        column.Header.ToString() == "Physics Port" || column.Header.ToString() == "HiSLIP Dev" ||
                        column.Header.ToString() == "Serial Number" || column.Header.ToString() == "Launch Type")
                    {
                        columnIndex = gridViewColumns.IndexOf(column);

                        // Index can be zero and it is still valid so it has to check for -1
                        if (-1 != columnIndex)
                        {
                            // Each column has its own index, so the keys are unique and Add does
                            // not throw.
                            advancedFieldViewList.Add(columnIndex, columnIndex);
                            _advancedSettingsColumns.Add(columnIndex, column);
                        }
                        else
                        {
                            PostStatusMessage(string.Format("The column {0} doesn't exist", column.Header.ToString()));
                        }
                    }
                }

                // Looping reverse to remove from end to beginning.
                foreach (KeyValuePair<int, int> kvpElement in advancedFieldViewList.Reverse())
                {
                    // Removing from the highest index down keeps the lower indexes valid. With
                    // columns at 3 and 5, removing 3 first would move the old 5 to 4.
                    gridViewColumns.RemoveAt(kvpElement.Value);
                }
            }
            else
            {
                // The cache is empty only when the columns were never in the view. They are then
                // appended after the existing ones: with 5 columns they take indexes 5 to 10.
                if (_advancedSettingsColumns.Count == 0) // If cache list is empty - create it
                {
                    int nextItem = ((GridView)_mainWindow._moduleList.View).Columns.Count;

                    GridViewColumn serialNumberLabel = new GridViewColumn()
                    {
                        CellTemplate = (DataTemplate)_mainWindow.FindResource("SerialNumber"),
                        Header = "Serial Number"
                    };
                    ListViewBehavior.SetSortField(serialNumberLabel, "SerialNumber");
                    _advancedSettingsColumns.Add(nextItem++, serialNumberLabel);

                    GridViewColumn launchTypeLabel = new GridViewColumn()
                    {
                        CellTemplate = (DataTemplate)_mainWindow.FindResource("LaunchTypeCell"),
                        Header = "Launch Type"
                    };
                    ListViewBehavior.SetSortField(launchTypeLabel, "LaunchType");
                    _advancedSettingsColumns.Add(nextItem++, launchTypeLabel);

                    GridViewColumn telnetPortLabel = new GridViewColumn()
                    {
                        CellTemplate = (DataTemplate)_mainWindow.FindResource("TelnetPort"),
                        Header = "Telnet Port"
                    };
                    ListViewBehavior.SetSortField(telnetPortLabel, "TelnetPort");
                    _advancedSettingsColumns.Add(nextItem++, telnetPortLabel);

                    GridViewColumn socketPortLabel = new GridViewColumn()
                     {
                         CellTemplate = (DataTemplate)_mainWindow.FindResource("SocketPort"),
                         Header = "Socket Port"
                     };
                    ListViewBehavior.SetSortField(socketPortLabel, "SocketPort");
                    _advancedSettingsColumns.Add(nextItem++, socketPortLabel);

                    GridViewColumn physicsPortLabel = new GridViewColumn()
                    {
                        CellTemplate = (DataTemplate)_mainWindow.FindResource("PhysicsPort"),
                        Header = "Physics Port"
                    };
                    ListViewBehavior.SetSortField(physicsPortLabel, "PhysicsPort");
                    _advancedSettingsColumns.Add(nextItem++, physicsPortLabel);

                    GridViewColumn hislipDesignatorLabel = new GridViewColumn()
                    {
                        CellTemplate = (DataTemplate)_mainWindow.FindResource("HiSLIPDev"),
                        Header = "HiSLIP Dev"
                    };
                     ListViewBehavior.SetSortField(hislipDesignatorLabel, "HiSLIPDev");
                     _advancedSettingsColumns.Add(nextItem, hislipDesignatorLabel);
                }

                // Looping forward and add the columns that were previously removed and we now need to bring them back to the GUI
                foreach (KeyValuePair<int, GridViewColumn> element in _advancedSettingsColumns)
                {
                    // Ascending inserts put every earlier column back first, so each later index
                    // lands where it was. This holds only while the other columns are unchanged
                    // since removal.
                    gridViewColumns.Insert(element.Key, element.Value);
                }

                // Reseting width as it might spill outside the screen view 
                _mainWindow._moduleList.Width = Double.NaN;
                // NaN is WPF's Auto size, so both widths follow the content again.
                _mainWindow.Width = Double.NaN;
            }
        }


        public ICommand CopyCommand
        {
            get
            {
                return _copy ?? (_copy = new RelayCommandWithParameter(
                a =>
                {
                    Copy(a);
                }));
            }
        }

        public void Copy(Object contentText)
        {
            var textContent = contentText as string;
            // A null, empty or non-string parameter leaves the clipboard untouched.
            if (!string.IsNullOrEmpty(textContent))
            {
                Clipboard.SetText(textContent);
            }
        }

        public ICommand ModuleLicensesCommand
        {
            get
            {
                return _moduleLicenses ?? (_moduleLicenses = new RelayCommand(() =>
                {
                    ShowModuleLicenses();
                }));
            }
        }

        public void ShowModuleLicenses()
        {
            _moduleLicensesWindow = new ModuleLicensesWindow();
            _moduleLicensesWindow.DataContext = this;
            _moduleLicensesWindow.AppHostID.Text = xSAConfig.Instance.HostId;

            // Attach the cancel event that will look at the management class and see if it can close or not
            _moduleLicensesWindow.Closing += CancelClosing;

            // Blocks until the window closes. CancelClosing refuses to close it while an option
            // upgrade is running.
            _moduleLicensesWindow.ShowDialog();
        }
        public ICommand UpradeModuleLicense
        {
            get
            {
                return _upradeModuleLicense ?? (_upradeModuleLicense = new RelayCommand(() =>
                {
                    DoUpradeModuleLicense();
                },
                 () => UpgradeLicensesAvailable));
            }
        }

        public void DoUpradeModuleLicense()
        {
            // Use different thread for the installation as to enable the spinner wheel to operate.
            _moduleList.ApplyOptionUpgrades(null);
        }

        public ICommand RefreshPXIResourceManagerService
        {
            get
            {
                return _refreshPXIResourceManagerService ?? (_refreshPXIResourceManagerService = new RelayCommand(() =>
                {
                    DoRefreshPXIResourceManagerService();
                },
                 () => true));
            }
        }

        public void DoRefreshPXIResourceManagerService()
        {
            // Run with administrative right to restart pxiresmgr service
            ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo();
            // The runas verb asks the shell to start the process elevated.
            proc.Verb = "runas";
            string exePath = Assembly.GetExecutingAssembly().Location;
            proc.FileName = exePath;
            proc.Arguments = "/refresh";

            try
            {
                // If elevation is declined, Process.Start throws; the message is shown and the
                // restart below still runs.
                Process p = Process.Start(proc);
                p.WaitForExit();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // A second copy of the launcher is started without elevation, and this one closes.
            proc = new System.Diagnostics.ProcessStartInfo();
            proc.FileName = Assembly.GetExecutingAssembly().Location;
            proc.Arguments = "/TwiceLaunch";
            Process.Start(proc);


            FireExitNow();
        }


        /// <summary>
        /// Returns true if at least one instrument needs FPGA to be updated, otherwise false.
        /// </summary>
        private bool UpdateFpgaRequired
        {
            get
            {
                foreach (ModuleConfigVM configVM in _moduleVMList)
                {
                    if (configVM.GetStatusType() == StatusEnum.UpdateFPGA)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true if FPGA can be updated, otherwise false.
        /// </summary>
        public bool UpdateFpgaAllowed
        {
            get
            {
                // Update of FPGA is not allowed when at least one of the instruments is running.
                foreach (ModuleConfigVM configVM in _moduleVMList)
                {
                    if (configVM.GetStatusType() == StatusEnum.Running)
                        return false;
                }
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Creates a list of instruments to launch based on the passed parameter arguments.
        /// </summary>
        /// <remarks>The list will include one instrument only.</remarks>
        /// <param name="arguments">command line arguments holding the instrument address.</param>
        /// <param name="errorCode">negative on error, otherwise the HiSLIP device of the instrument.</param>
        /// <returns>The list of instruments to launch.</returns>
        private Dictionary<string, bool> CreateSpecificList(CommandLineArguments arguments, out int errorCode)
        {
            // -3 is returned when no installed row matches. -2 means the match is disabled. 0 or
            // more is the HiSLIP device of the match.
            errorCode = -3; // blanket error indicating that item is not in installed list.
            CommandLineArguments.NumberType addressType = arguments.AddressType;

            // go through the installed modules and return config of the specific item passed in.
            Dictionary<string, bool> processConfigList = new Dictionary<string, bool>();
            if (addressType == CommandLineArguments.NumberType.BusDeviceNumber)
            {
                // Only installed rows are searched.
                foreach (ModuleConfigVM configVM in _installedModuleVMList)
                {
                    if (configVM.BusNumber == arguments.BusNumber && configVM.DeviceNumber == arguments.DeviceNumber)
                    {
                        // format of errors - if less than zero an error condition code - if greater that zero, its the hisliped required, IF 0, not possible with hislip.
                        if (configVM.IsRunning)
                            errorCode = configVM.HiSLIPDev;
                        else if (EnumUtils.GetGuiName(LaunchTypeEnum.Disabled, LaunchTypeEnum.Disabled.ToString()) == configVM.LaunchType)
                            errorCode = -2;
                        else
                        {
                            // The first launchable match ends the search, so the list never holds
                            // more than one entry.
                            processConfigList.Add(configVM.Name, true);
                            errorCode = configVM.HiSLIPDev;
                            break;
                        }
                    }
                } // foreach
            }
            else if (CommandLineArguments.NumberType.ChassisSlotNumber == addressType)
            {
                foreach (ModuleConfigVM configVM in _installedModuleVMList)
                {
                    try
                    {
                        // short.Parse throws on non-numeric chassis or slot text; the empty catch
                        // skips such rows.
                        if (arguments.ChassisNumber == short.Parse(configVM.ChassisNumber) && arguments.SlotNumber == short.Parse(configVM.SlotNumber))
                        {
                            // format of errors - if less than zero an error condition code - if greater that zero, its the hisliped required, IF 0, not possible with hislip.
                            if (configVM.IsRunning)
                                errorCode = configVM.HiSLIPDev;
                            else if (EnumUtils.GetGuiName(LaunchTypeEnum.Disabled, LaunchTypeEnum.Disabled.ToString()) == configVM.LaunchType)
                                errorCode = -2;
                            else
                            {
                                processConfigList.Add(configVM.Name, true);
                                errorCode = configVM.HiSLIPDev;
                                break;
                            }
                        }
                    }
                    catch
                    {; }
                } // foreach
            }

            return processConfigList;
        }

        /// <summary>
        /// Creates a list thats all the auto type and that are not uininstalled
        /// </summary>
        private Dictionary<string, bool> CreateAutoList()
        {
            Dictionary<string, bool> processConfigList = new Dictionary<string, bool>();
            foreach (ModuleConfigVM configVM in _moduleVMList)
            {
                // collect the list of 
                if ((configVM.IsRunning == false) && (configVM.GetLaunchType() == LaunchTypeEnum.Auto))
                {
                    // The status is compared by its display text here, while IsLaunchable compares
                    // the enum value.
                    if (configVM.Status != EnumUtils.GetGuiName(StatusEnum.Uninstalled, StatusEnum.Uninstalled.ToString()))
                    {
                        processConfigList.Add(configVM.Name, true);
                    }
                }
            }

            return processConfigList;
        }
        #endregion




        /// <summary>
        /// Launch a list.
        /// </summary>
        private void LaunchModules(Dictionary<string, bool> processConfigList, bool exitAfterLaunch)
        {
            // nothing launchable, nor needed to be launched, then do nothing.
            if (processConfigList.Count == 0)
            {
                // An empty list still honours the exit request. An auto launch with no auto rows
                // just closes the launcher.
                if (exitAfterLaunch)
                    FireExitNow();

                return;
            }

            // one launch at a time
            if (_launchInProcess)
            {
                PostStatusMessage("Already launching modules, please wait ...");
                return;
            }
            _launchInProcess = true;
            // Raised before the background work starts, so the launch commands disable at once.
            NotifyPropertyChanged(() => LaunchInProcess, LaunchInProcess);    // updates depedent command validation using LaunchInProcess property

            Task.Factory.StartNew(() =>
            {
                // must wait until copy has been completed before beginning launch
                if (_launcherUtils.CopyMasterToMyDocumentsInProcess)
                    _launcherUtils.CopyMasterToMyDocumentsWaitForCompletion();

                // Blocks this pool thread until the launch ends.
                bool launched = _launcherUtils.RunMultipleSA((LauncherUtils.CmdLineArgs)_mainWindow.CmdLineArguments, processConfigList);
                // Cleared before the notifications below, so they read the finished state.
                _launchInProcess = false;

                // update all running VMs, due to newly launched arguments
                foreach (ModuleConfigVM configVM in _moduleVMList)
                    configVM.FirePropertyChanged("IsRunning");

                NotifyPropertyChanged(() => LaunchInProcess, LaunchInProcess);    // updates depedent command validation using LaunchInProcess property
                NotifyPropertyChanged(() => ValidRunSelection, ValidRunSelection);    // updates depedent command validation using LaunchInProcess property
                NotifyPropertyChanged(() => AutoAvailable, AutoAvailable);

                // create message of what happened
                StringBuilder launchedModuleNames = new StringBuilder();
                // Only entries whose value is still true after RunMultipleSA are named in the
                // message.
                foreach (KeyValuePair<string, bool> pair in processConfigList)
                {
                    if (pair.Value == true)
                    {
                        if (launchedModuleNames.Length > 0)
                            launchedModuleNames.Append(", ");
                        launchedModuleNames.Append(pair.Key);
                    }
                }
                PostStatusMessage(string.Format("Launch {0} for {1}", launched ? "succeeded" : "failed", launchedModuleNames.ToString()));

                // The exit happens only after the launch and its status message.
                if (exitAfterLaunch)
                {
                    FireExitNow();
                }
            });
        }

        /// <summary>
        /// Make a launch request to close the launcher program.
        /// </summary>
        private void FireExitNow()
        {
            if (_mainWindow == null)
                return;

            // The close goes through the dispatcher, so this can be called from pool threads.
            ViewDispatcher.Dispatcher.BeginInvoke((EmptyDelegate)_mainWindow.Close);
        }

        #region ModuleLauncherVM Properties
        /// <summary>
        /// Returns true if a module launch is in progress. This can happen quite quickly or slowly depending on
        /// the instrument type(s), threading, network, etc.
        /// </summary>
        public bool LaunchInProcess
        {
            get
            {
                // Also true while LauncherUtils reports its own launch, not only one started here.
                return _launchInProcess || _launcherUtils.LaunchInProcess;
            }
        }
        #endregion

        #region Utility methods

        /// <summary>
        /// Checks if the configVM is valid to be launched.
        /// </summary>
        /// <returns>True - if item is launchable, otherwise false.</returns>
        private bool IsLaunchable(ModuleConfigVM configVM)
        {
            // check if instrument is already running, is disabled, or is not installed.
            if (configVM.IsRunning == true)
                return false;

            LaunchTypeEnum launchType = configVM.GetLaunchType();
            if (launchType == LaunchTypeEnum.Disabled)
                return false;

            StatusEnum status = configVM.GetStatusType();
            if (status == StatusEnum.Uninstalled)
                return false;

            return true;            // instrument is launchable.
        }

        /// <summary>
        /// Makes a copy of the My Documents Master directory contents to My Documents.
        /// </summary>
        private void CopyMyDocumentsMaster()
        {
            // create a copy of the My Document Master directory data to 
            Task.Factory.StartNew(() =>
            {
                // copy initialization files once, if file/folders exists in current user, leave these original files there.
                string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                _copyMasterWaitRequired = _launcherUtils.CopyMasterToMyDocuments(Path.Combine(currentDir, "My Documents Master"));
            });
        }


        #endregion

        #region third party events

        /// <summary>
        /// Output strings from _launcherUtils are routed to the GUI.
        /// </summary>
        private void OnLaunchUtilStatusTextEvent(string message)
        {
            PostStatusMessage(message);
        }

        /// <summary>
        /// Events when LauncherUtils is modifying the files coming from the Launcher.
        /// </summary>
        private void OnLaunchUtilDebugStatusEvent(string message, string context, System.Diagnostics.TraceLevel messageType, LauncherUtils.VerbosityLevel verbosityLevel)
        {
            // map launcher utils message types into lanucher messages types (coincidently, both map into enumeration bitwise).
            EventLogEntryType evtype = EventLogEntryType.Information;
            if (messageType == TraceLevel.Warning)
                evtype = EventLogEntryType.Warning;
            else if (messageType == TraceLevel.Error)         // being very conservative here, since launcher utils is unstable!
                evtype = EventLogEntryType.Error;

            // TraceLevel runs Off, Error, Warning, Info, Verbose (0 to 4), and messages above the
            // switch level are dropped. With the switch at Warning, Info and Verbose are dropped.
            if (messageType > App.DebugSwitch.Level)
                return;

            // Use the event viewer instead
            DiagStatsUtils.DebugReportAndLogStatus(messageType, this, message + Environment.NewLine + Environment.NewLine + context, evtype);
        }

        /// <summary>
        /// MessageBoxes from launcher utils are routed to the GUI. Currently they are directly routed
        /// to message box output (until something better comes along from the GUI side later).
        /// </summary>
        private bool OnLaunchUtilShowMessageBox(string errMsg, string prompt, LauncherUtils.ShowMessageBoxType boxType)
        {
            MessageBoxButton messageBtns = MessageBoxButton.OKCancel;

            // map button types.
            switch (boxType)
            {
                case LauncherUtils.ShowMessageBoxType.MsgBoxCancel:
                    messageBtns = MessageBoxButton.OKCancel;
                    break;
                case LauncherUtils.ShowMessageBoxType.MsgBoxOk:
                    messageBtns = MessageBoxButton.OK;
                    break;
                default:
                    // An unknown box type is reported and keeps the OKCancel default.
                    string procerrmsg = string.Format("OnLaunchUtilShowMessageBox() unknown ShowMessageBoxType value {0}, please update code!", boxType);
                    DiagStatsUtils.DebugReportStatus(TraceLevel.Error, this, procerrmsg);
                    break;
            }

            // display message box with requested buttons.
            MessageBoxResult result = MessageBox.Show(errMsg + System.Environment.NewLine + prompt, "Launch Modular TRX", messageBtns, MessageBoxImage.Warning);
            // Closing an OKCancel box without choosing also returns Cancel. Only Cancel gives
            // false.
            if (result == MessageBoxResult.Cancel)
            {
                DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Warning, this, "Launcher::KillRunningXSA, " + errMsg + "User has manually selected 'Cancel'.", EventLogEntryType.Warning);
                return false;
            }

            return true;
        }
        #endregion

        #region Events Handling
        private void OnLicensesChanged()
        {
            // tells the GUI that upgrades may be available.
            FireChanged("UpgradeLicensesAvailable");
        }

        private void OnUpgradeCompleted(int installedOptionCount, List<string> upgradedModuleNames)
        {
            // make string from list of names.
            StringBuilder sb = new StringBuilder();
            foreach (string name in upgradedModuleNames)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(name);
            }
            PostStatusMessage(string.Format("{0} options installed. Modules upgraded: {1}", installedOptionCount, sb.ToString()));

            // tells the GUI that upgrades may be available.
            FireChanged("UpgradeLicensesAvailable");
        }

        private void OnUpgradeAvailableChange(bool updatesAvailable)
        {
            // tells the GUI to update functionality / Available Upgrade Options
            FireChanged("UpgradeLicensesAvailable");
            foreach (ModuleConfigVM config in _moduleVMList)
            {
                config.FirePropertyChanged("AvailableUpgradeOptions");
            }
        }

        #endregion

        /// <summary>
        /// Performs a periodic update used to monitor running module's status.
        /// </summary>
        private void DoPeriodicUpdates()
        {
            // controls the resolution with which we loop for shutting down the update thread, 10 ticks/sec
            const int msecTick = 100;
            const int instrumentStateUpdateResetSec = 5;

            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "DoPeriodicUpdates() background thread starting ...");

            // initialize last running state of each item - so as to monitor changes
            Dictionary<string, bool> moduleRunningList = new Dictionary<string, bool>();
            Dictionary<string, StatusEnum> moduleStatusList = new Dictionary<string, StatusEnum>();
            // Host ids must be unique. Every row read in the loop below must already exist here,
            // or the indexer throws.
            foreach (ModuleConfigVM configVM in _moduleVMList)
            {
                moduleRunningList.Add(configVM.ModuleHostId, configVM.IsRunning);
                moduleStatusList.Add(configVM.ModuleHostId, configVM.GetStatusType());
            }

            // The first check comes 5 seconds after the thread starts.
            DateTime instrumentStateUpdate = DateTime.Now.AddSeconds(instrumentStateUpdateResetSec);

            // keep updates going indefinitely per "instrumentStateUpdateResetSec" until program is forced closed, or we are disposing.
            while (!_disposed)
            {
                // A short tick means Dispose's Join waits at most about 100 ms plus one pass of
                // checks.
                Thread.Sleep(msecTick);

                // perform the following updates every "instrumentStateUpdateResetSec" seconds but on every loop check exit condition
                if (DateTime.Now < instrumentStateUpdate)
                    continue;


                // check for changes in the running state of a module, and notify listeners
                foreach (ModuleConfigVM configVM in _moduleVMList)
                {
                    bool isModuleRunning = configVM.IsRunning;
                    bool hasModuleRunningChanged = isModuleRunning != moduleRunningList[configVM.ModuleHostId];

                    // send notifications
                    if (hasModuleRunningChanged == true)
                    {
                        moduleRunningList[configVM.ModuleHostId] = isModuleRunning;
                        configVM.FirePropertyChanged("IsRunning");
                    }

                    // check for changes of status - this is only required if the module had not been started and a FPGA update is going to be required.
                    StatusEnum currentModuleStatus = configVM.GetStatusType();

                    if (currentModuleStatus != moduleStatusList[configVM.ModuleHostId])
                    {
                        moduleStatusList[configVM.ModuleHostId] = currentModuleStatus;
                        configVM.FirePropertyChanged("Status");
                        // A status change can turn Running on or off, and UpdateFpgaAllowed
                        // depends on it.
                        FireChanged("UpdateFpgaAllowed");
                    }
                }

                // signals time to check for the next updates.
                instrumentStateUpdate = DateTime.Now.AddSeconds(instrumentStateUpdateResetSec);
            }

            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "DoPeriodicUpdates() background thread exit");
        }

        public static int RunApplication(string path, string arguments)
        {
            // setup admin proccess start data & execute
            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            procStartInfo.Verb = "runas";
            procStartInfo.FileName = path;
            procStartInfo.Arguments = arguments;

            // make process silent 
            procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The runas verb needs shell execute to request elevation.
            procStartInfo.UseShellExecute = true;
            Process proc = Process.Start(procStartInfo);

            // wait for completion and return error code.
            proc.WaitForExit();
            // Blocks until the elevated process exits.
            return proc.ExitCode;
        }

        /// <summary>
        /// Determine if the current process is running in administrator accounts
        /// </summary>
        /// <returns>Returns true if running in the context of an administrator account, otherwise false.</returns>
        static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Under UAC, an administrator's non-elevated process reports false here.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        #region Constructor Helper functions

        /// <summary>
        /// Creates the view model list
        /// </summary>
        private void InitialVMviaModel()
        {
            // Installed rows are listed first, then the others, each in model order.
            ObservableCollection<ModuleConfigVM> moduleVMList = new ObservableCollection<ModuleConfigVM>();
            foreach (ModuleConfigModel configModel in _moduleList.ModuleList)
            {
                ModuleConfigVM configVM = new ModuleConfigVM(configModel);
                if (configModel.Installed == true)
                {
                    _installedModuleVMList.Add(configVM);
                }
                else
                {
                    moduleVMList.Add(configVM);
                }
                // Every row gets the handler. Dispose detaches only rows still in _moduleVMList.
                configVM.PropertyChanged += OnModuleVM_PropertyChanged;

                // show the chassis number column when more than one chassis is present.
                if (!_showChassisNumber && configModel.ChassisNumber > 1)
                {
                    _showChassisNumber = true;
                }
            }

            foreach (ModuleConfigVM module in _installedModuleVMList)
            {
                if (!_moduleVMList.Contains(module))
                {
                    _moduleVMList.Add(module);
                }
            }

            foreach (ModuleConfigVM module in moduleVMList)
            {
                if (!_moduleVMList.Contains(module))
                {
                    _moduleVMList.Add(module);
                }
            }
        }
        #endregion

        /// <summary>
        /// Closes a message box, multi-threads to the GUI
        /// </summary>
        private void CloseMessageBox(MaintenanceTaskWindow messageBox)
        {
            // called from background thread, must use dispatcher to route to GUI.
            if (InvokeRequired)
            {
                ViewDispatcher.Dispatcher.BeginInvoke(new MaintenanceTaskViewDelegate(CloseMessageBox), messageBox);
                return;
            }

            messageBox.Close();
        }

        /// <summary>
        /// DirtyFlag indicates unsaved configuration changes.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return xSAConfig.MaintenanceInstance.IsDirty;
            }
        }

        /// <summary>
        /// Dispose of the master's resources
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            // Set first so the blanker loop and the periodic loop see it and stop.
            _disposed = true;

            _moduleList.UpgradeAvailableChanged -= OnUpgradeAvailableChange;
            _moduleList.UpgradeCompleted -= OnUpgradeCompleted;
            LicenseValidator.Instance.LicensesChanged -= OnLicensesChanged;
            DiagStatsUtils.StatusEvent -= PostStatusMessage;
            _statusLine = string.Empty;

            // tell periodicThread to shutdown - causes update loop in thread to exit - wait for it to exit.
            if (_periodicUpdateThread != null)
            {
                // This would never return if _disposed were still false, since the loop checks
                // only that flag.
                _periodicUpdateThread.Join();
                _periodicUpdateThread = null;
            }

            foreach (ModuleConfigVM configVM in _moduleVMList)
            {
                configVM.PropertyChanged -= OnModuleVM_PropertyChanged;
                configVM.Dispose();
            }

            // Runs after the module rows are disposed and their handlers detached.
            _moduleList.Dispose();

            if (_launcherUtils != null)
            {
                _launcherUtils.StatusTextEvent -= OnLaunchUtilStatusTextEvent;
                _launcherUtils.DebugStatusEvent -= OnLaunchUtilDebugStatusEvent;
                _launcherUtils.ShowMessageBoxEvent -= OnLaunchUtilShowMessageBox;
                _launcherUtils.Dispose();
                _launcherUtils = null;
            }

            _diagStats.Dispose();
            // Shared instances are released only after this object's handlers on them are gone.
            LicenseValidator.Instance.Dispose();
            xSAConfig.Reset();
        }

        private void CancelClosing(object sender, CancelEventArgs e)
        {
            if (_moduleList.OptionUpgradeInProcess)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Simple startup state machine.
        /// </summary>
        private int SimpleStartupStateMachine(bool startFromLaunchModules = false)
        {
            // The config, license and FPGA steps run only on the first pass. After an FPGA update
            // the sequence re-enters with true and goes straight to the launch steps.
            int processCode = 0;
            if (!startFromLaunchModules)
            {
                // The config update closes the launcher, so nothing else runs.
                if (NoActionTakenFlag != OnUpdateConfigFile())
                    return 0;

                // The license step never stops the sequence; its dialog is only queued.
                OnInstallUpgradeLicenses();
                if (!xSAConfig.Instance.IsSimulatedPhysics)
                {
                    // Once an FPGA update is queued, the launch steps are left to its completion
                    // callback, and only the periodic thread starts here.
                    if (NoActionTakenFlag != OnDoUpgradeFPGA())
                        return OnStartPeriodicUpdateThread();
                }
            }

            processCode = OnLaunchSAViaPXIAddress();
            // The address result goes to the startup callback as is: for example -3 when no
            // installed module matched.
            if (NoActionTakenFlag != processCode)
                return processCode;

            // The launch steps return 0 without starting the periodic thread; their launches are
            // made with exit after launch.
            if (NoActionTakenFlag != OnLaunchAutoModules())
                return 0;

            if (NoActionTakenFlag != OnLaunchModulesViaProcessArgument())
                return 0;

            return OnStartPeriodicUpdateThread();
        }

        /// <summary>
        /// START UP 1: Execute the UpdateConfig option
        /// </summary>
        protected int OnUpdateConfigFile()
        {
            // Writes the configuration and closes the launcher.
            if (_mainWindow.CmdLineArguments.UpdateConfig)
            {
                xSAConfig.MaintenanceInstance.WriteConfigFile();
                FireExitNow();
                return 0;
            }
            return NoActionTakenFlag;
        }

        /// <summary>
        /// START UP 2.1: Execute install upgrade license
        /// </summary>
        protected int OnInstallUpgradeLicenses()
        {
            // With the default timeout this can hold the startup thread for up to 15 s.
            if (_moduleVMList.Count != 0 && UpgradeLicensesAreAvailable())
            {
                // The maintenance dialog must run on the view's thread. The sequence does not wait
                // for it.
                ViewDispatcher.Dispatcher.BeginInvoke((EmptyDelegate)UpgradeLicenseMaintenance);
                return 0;
            }
            return NoActionTakenFlag;
        }

        /// <summary>
        /// License maintenance - called from main thread.
        /// </summary>
        private void UpgradeLicenseMaintenance()
        {
            // start the maintenance with 
            MaintenanceTaskView<ModuleListModel> upgradeLicenseView = MaintenanceTaskView<ModuleListModel>.Create<InstallUpgradeLicenseViewModel>();
            upgradeLicenseView.PerformMaintenance(_moduleList);
        }

        /// <summary>
        /// START UP 2.2: Execute the UpgradeFPGA option
        /// </summary>
        protected int OnDoUpgradeFPGA()
        {
            // Without force, an update starts only when a row needs one and none is running.
            if (_moduleVMList.Count != 0 && DoUpdateFPGA())
                return 0;

            return NoActionTakenFlag;
        }

        /// <summary>
        /// START UP 3: Launch Single SA instrument based on PXI virtual address
        /// </summary>
        protected int OnLaunchSAViaPXIAddress()
        {
            if (_mainWindow.CmdLineArguments.HasPxiVisaAddress)
            {
                // An address of unknown type gives -1 and launches nothing.
                if (CommandLineArguments.NumberType.Unknown == _mainWindow.CmdLineArguments.AddressType)
                    return -1;

                int errorCode = 0;
                Dictionary<string, bool> processConfigList = CreateSpecificList(_mainWindow.CmdLineArguments, out errorCode);
                // If the module is already running, the list is empty and LaunchModules only
                // closes the launcher; the code is still the running HiSLIP device.
                if (0 <= errorCode)
                {
                    LaunchModules(processConfigList, true);
                    // The window is hidden, not closed, because LaunchModules closes it after the
                    // launch.
                    HideMainWindow();
                }
                return errorCode;
            }
            return NoActionTakenFlag;
        }

        private void HideMainWindow()
        {
            if (_mainWindow != null)
            {
                // called from background thread, must use dispatcher to route to GUI.
                if (InvokeRequired)
                {
                    ViewDispatcher.Dispatcher.BeginInvoke(new HideWindowDelegate(HideMainWindow));
                    return;
                }

                _mainWindow.Visibility = Visibility.Hidden;
            }

        }
        private delegate void HideWindowDelegate();

        /// <summary>
        /// START UP 4: Launch Auto Modules
        /// </summary>
        protected int OnLaunchAutoModules()
        {
            if (_mainWindow.CmdLineArguments.AutoLaunch)
            {
                Task.Factory.StartNew(() =>
                {
                    // delay launch request so as to allow UI to load first, since command launched SA's take ~20 sec for the GUI to load.
                    Thread.Sleep(1000);

                    // Reads the rows on a pool thread, after the delay above.
                    LaunchModules(CreateAutoList(), true);
                });

                return 0;
            }

            return NoActionTakenFlag;
        }

        /// <summary>
        /// START UP 5: Launch any specific modules
        /// </summary>
        protected int OnLaunchModulesViaProcessArgument()
        {
            if (_mainWindow.CmdLineArguments.HasProcessArgument)
            {
                Task.Factory.StartNew(() =>
                {
                    // delay launch request so as to allow UI to load first, since command launched SA's take ~20 sec for the GUI to load.
                    Thread.Sleep(1000);

                    LaunchModules(_mainWindow.CmdLineArguments.ProcessConfigurations, true);

                });
                return 0;
            }
            return NoActionTakenFlag;
        }

        /// <summary>
        /// START UP 6: No startup option indicated, so just leave launcher open, and create periodic updates thread.
        /// </summary>
        protected int OnStartPeriodicUpdateThread()
        {
            // Only one update thread is started; later calls return 0 without starting another.
            if (_periodicUpdateThread == null)
            {
                _periodicUpdateThread = new Thread(new ThreadStart(DoPeriodicUpdates));
                // A background thread does not keep the process alive once the window closes.
                _periodicUpdateThread.IsBackground = true;
                _periodicUpdateThread.Name = "PeriodicUpdate";
                _periodicUpdateThread.Priority = ThreadPriority.BelowNormal;
                _periodicUpdateThread.Start();
            }
            return 0;
        }

        /// <summary>
        /// MessageBoxViewModel used to pass information to and from the MessageBox
        /// </summary>
        internal class MessageBoxViewModel : PropertyChangedBase
        {
            private string _titleText;
            private string _statusText;
            private bool _progressBarMoving;

            public MessageBoxViewModel(string titleText, string statusText, bool progressBarMoving)
            {
                this._titleText = titleText;
                this._statusText = statusText;
                this._progressBarMoving = progressBarMoving;
            }
            public string Title
            {
                get { return _titleText; }
                private set
                {
                    _titleText = value;
                    NotifyPropertyChanged(() => Title, _titleText);
                }
            }

            public string StatusText
            {
                get { return _statusText; }
                private set
                {
                    _statusText = value;
                    NotifyPropertyChanged(() => StatusText, _statusText);
                }
            }

            public bool ProgressBarMoving
            {
                get { return _progressBarMoving; }
                private set
                {
                    _progressBarMoving = value;
                    NotifyPropertyChanged(() => ProgressBarMoving, _progressBarMoving);
                }
            }
        }


        #region members

        // view and view model objects.
        private MainWindow _mainWindow = null;

        private Thread _periodicUpdateThread;

        /// <summary>
        /// Set and cleared only on the view's thread, inside PostStatusMessage and its dispatched
        /// callback.
        /// </summary>
        private Task _statusBlankerTask;
        private ModuleLicensesWindow _moduleLicensesWindow;

        // data model members.
        private ModuleListModel _moduleList = new ModuleListModel();
        private LmsaDiagRuntimeData _diagStats = new LmsaDiagRuntimeData();

        // data view model members.
        private ObservableCollection<ModuleConfigVM> _moduleVMList = new ObservableCollection<ModuleConfigVM>();
        private ObservableCollection<ModuleConfigVM> _installedModuleVMList = new ObservableCollection<ModuleConfigVM>();
        private string _statusLine = string.Empty;            // content of status bar control.

        private List<ModuleConfigVM> _selectedModules = new List<ModuleConfigVM>();
        private LauncherUtils _launcherUtils = new LauncherUtils();

        private DateTime _statusLineExpires = DateTime.MaxValue;        // determines the autoclean status resolution

        private bool _disposed;
        private bool _launchInProcess = false;
        private bool _copyMasterWaitRequired;                               // indicates for first time startup, that a startup copy of the My Document Master is needed in order to complete successful launch.

        // used for advanced settings toggle option for views
        private bool _advancedSettingsVisible = false;
        /// <summary>
        /// Once set, it stays true.
        /// </summary>
        bool _showChassisNumber = false;

        // dictionary to store last know listview informaton settings.
        SortedDictionary<int, GridViewColumn> _advancedSettingsColumns = new SortedDictionary<int, GridViewColumn>();

        /// <summary>
        /// Startup step return code indicating that no action was taken.
        /// </summary>
        private const int NoActionTakenFlag = -9;

        #region UI Event Methods

        private RelayCommand _startAutoModules;
        private RelayCommand _startSelectedModules;
        private RelayCommand _deleteSelectedRow;
        private RelayCommand _saveLauncherConfig;
        private RelayCommand _updateFPGA;
        private RelayCommand _advancedSettings;
        private RelayCommandWithParameter _copy;
        private RelayCommand _moduleLicenses;
        private RelayCommand _upradeModuleLicense;
        private RelayCommand _refreshPXIResourceManagerService;
        #endregion

        #endregion
    }
}
