/*
 * Keeps the licensed option codes of one hardware module, found by model and serial number, and
 * answers license queries about them by reading the module's encrypted storage and writing it
 * back. Option codes are read once from the module into two sorted caches under one lock: features
 * ("MODEL-OPT") and option codes. After that, lookups, additions and removals work on the caches,
 * and every change rewrites the full option list to the module. Upgrade licenses named
 * "MODEL_OPT_MU_SERIAL" are checked by an external validator, turned into stored option codes, and
 * then deleted from the validator. A nested, versioned encoder sets the byte layout of the stored
 * data: a two-byte version, a time stamp, a length, the encrypted option list and random padding.
 */
using Xsa.SystemConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Agilent.SA.LicenseCommonInterfaces;
using Xsa.InstConfiguration;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.Sa.Module.Security;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Code access security demand: callers must carry a strong name whose public key matches this
    /// one, the same key the constructor expects from a supplied validator.
    /// </summary>
    [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
    internal sealed class ModularSAModuleLicenseManager : ModularSAReportingUser, IPhysicalLicenseSource, IPhysicalLicenseProvider, IDisposable
    {
        /// <summary>
        /// The only version a module license reports. IsFeatureLicensed accepts it, an empty
        /// version or "*", and rejects any other version.
        /// </summary>
        private const string DefaultLicenseVersion = "1.000";
        private const string ModuleUpgradeTag = "MU";
        private const string ModuleUpgradeSeparatorChar = "_";
        /// <summary>
        /// Evaluates to "_MU_", the marker found inside upgrade feature names built from
        /// ModuleUpgradeFeatureFormatString.
        /// </summary>
        internal const string ModuleUpgradeFeatureSearchString = "_" + ModuleUpgradeTag + ModuleUpgradeSeparatorChar;
        /// <summary>
        /// Builds model, option code and serial into one name. For model "MOD1", option "B85" and
        /// serial "S123" it gives "MOD1_B85_MU_S123", which IsModuleUpgradeFeature splits back into
        /// four parts.
        /// </summary>
        private const string ModuleUpgradeFeatureFormatString = "{0}_{1}_MU_{2}";
        private static readonly char[] ModuleUpgradeFeatureSeparators = ModuleUpgradeSeparatorChar.ToCharArray();
        /// <summary>
        /// Checks upgrade features and deletes them once they are applied. The constructor never
        /// leaves it null.
        /// </summary>
        private IExternalLicenseValidator _licenseValidator;
        private ModularSASecurity _moduleSecurity = null;
        /// <summary>
        /// Derived once from the model number. It decides IsSupportedProductFamily, which most
        /// members check first.
        /// </summary>
        private ProductFamilyEnum _productFamily;
        private string _moduleModelNumber = null;
        private string _moduleSerialNumber = null;
        private bool _disposed = false;

        /// <summary>
        /// Upgrade dependencies: the key option code is applied only when the value option code is
        /// already stored or is part of the same upgrade batch. For example, BU5 needs B85.
        /// </summary>
        private Dictionary<string, string> _upgradeLicenseDependency = new Dictionary<string, string>() { { "BU5", "B85" }, { "MTS", "MMO"} };

        /// <summary>
        /// An empty or null model number gives ProductFamilyEnum.Invalid, so every query after that
        /// reports unlicensed or empty and no hardware lookup is made.
        /// </summary>
        public ModularSAModuleLicenseManager(string moduleModelNum, string moduleSerNum, IExternalLicenseValidator licenseValidator)
        {
            _moduleModelNumber = moduleModelNum;
            _moduleSerialNumber = moduleSerNum;

            if (string.IsNullOrEmpty(moduleModelNum))
            {
                _productFamily = ProductFamilyEnum.Invalid;
            }
            else
            {
                _productFamily = ProductNames.GetProductFamilyFromModelNumber(_moduleModelNumber, this.DebugReportMessage);
            }

            // Built for every module, supported or not. It supplies the key material for
            // EncryptStringToBytes and DecryptStringFromBytes when the option list is stored.
            _moduleSecurity = new ModularSASecurity(moduleModelNum, moduleSerNum);
            if (licenseValidator == null)
            {
                _licenseValidator = new ModularSAReporting.DefaultLicenseValidator();
            }
            else
            {
                try
                {
                    // Turns the validator's assembly public key into upper-case hex, two
                    // characters per byte, to compare it with the expected key. A null key makes
                    // the foreach throw, so the catch below falls back to the default validator.
                    byte[] publicKeyBytes = licenseValidator.GetType().Assembly.GetName().GetPublicKey();
                    StringBuilder keyString = new StringBuilder();
                    foreach (byte b in publicKeyBytes)
                    {
                        keyString.Append(b.ToString("X2"));
                    }

                    // The comparison is exact and case-sensitive, which works because "X2"
                    // produces upper-case digits. Any mismatch is reported and replaced with the
                    // default validator instead of throwing.
                    if (keyString.ToString() == "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")
                    {
                        _licenseValidator = licenseValidator;
                    }
                    else
                    {
                        this.ReportException("License validator failed PublicKey check, using default validator", new ArgumentException("Incorrect PublicKey " + keyString.ToString()));
                        _licenseValidator = new ModularSAReporting.DefaultLicenseValidator();
                    }
                }
                catch (Exception ex)
                {
                    this.ReportException("Failed to get PublicKey for license validator, using default validator", ex);
                    _licenseValidator = new ModularSAReporting.DefaultLicenseValidator();
                }
            }
        }

        /// <summary>
        /// Presets _hwModule, so GetHwModule returns this module without searching the storage
        /// lists. Passing a null module throws while evaluating the chained constructor arguments.
        /// </summary>
        public ModularSAModuleLicenseManager(ModuleSSBase module, IExternalLicenseValidator licenseValidator)
            : this(module.ModelNumber, module.SerialNumber, licenseValidator)
        {
            _hwModule = module;
        }

        #region -----  IPhysicalLicenseSource  -----


        /// <summary>
        /// Module licenses live in module storage and can't be checked out. The checkout members
        /// below always refuse or report StateUnavailable.
        /// </summary>
        public bool AllowsCheckout
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the key's feature and version text straight to the two-argument overload, which
        /// upper-cases the feature and applies the version rule.
        /// </summary>
        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            return this.IsFeatureLicensed(licenseKey.Feature, licenseKey.VersionText);
        }

        public string Name
        {
            get
            {
                return this.ProviderSource.ToString();
            }
        }

        public LicenseSourceEnum ProviderSource
        {
            get { return LicenseSourceEnum.Module; }
        }

        public bool TryCheckout(PhysicalLicenseKey licenseKey)
        {
            return false;
        }

        public bool TryCheckin(PhysicalLicenseKey licenseKey)
        {
            return false;
        }

        public PhysLicCheckoutState GetCheckoutState(PhysicalLicenseKey licenseKey)
        {
            return PhysLicCheckoutState.StateUnavailable;
        }

        #endregion -----  IPhysicalLicenseSource  -----

        #region ------- Internal  -----


        /// <summary>
        /// True only for a supported family whose module is found and has both the Licensing and
        /// the ModuleInfo init flags set, plus a non-empty model and serial number. Finding the
        /// module may cache it in _hwModule as a side effect.
        /// </summary>
        internal bool ModuleInitialized
        {
            get
            {
                if (!this.IsSupportedProductFamily)
                {
                    return false;
                }

                ModuleSSBase module = this.GetHwModule(true);

                if (module == null)
                {
                    return false;
                }

                if ((module.Initialized & InitializedFlags.Licensing) != InitializedFlags.Licensing)
                {
                    return false;
                }

                if ((module.Initialized & InitializedFlags.ModuleInfo) != InitializedFlags.ModuleInfo)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(module.ModelNumber))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(module.SerialNumber))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Accepts "FEATURE" or "FEATURE:version"; the version is parsed but ignored. For a feature
        /// that isn't found it still returns a message, with the word "option" in place of a code.
        /// </summary>
        internal string GetEnabledByText(string feature)
        {
            if (!this.IsSupportedProductFamily)
            {
                return "Invalid module license";
            }

            string featureOnly;
            string version;
            this.ParseFeatureVersion(feature, out featureOnly, out version);

            ModuleLicenseEntry entry = null;

            lock (_stateLock)
            {
                // The first query after construction loads the caches from the module. Later calls
                // read only the cache.
                if (_needsRefresh)
                {
                    RefreshCache();
                }
                if (_licenseCache.ContainsKey(featureOnly))
                {
                    entry = _licenseCache[featureOnly];
                }
            }

            return this.CreateEnableBy(entry);
        }




        /// <summary>
        /// Reloads both caches from module storage. It runs only when a refresh is pending or
        /// forced, and never after Dispose. _needsRefresh is cleared before any early return, so a
        /// failed or empty read leaves empty caches until RefreshCache(true) is called.
        /// </summary>
        internal void RefreshCache(bool forceRefresh = false)
        {
            lock (_stateLock)
            {
                if (_disposed)
                {
                    return;
                }
                if (!_needsRefresh & !forceRefresh)
                {
                    return;
                }
                _needsRefresh = false;
                this._licenseCache.Clear();
                this._optionCodeToLicenseTable.Clear();

                if (!this.IsSupportedProductFamily)
                {
                    return;
                }

                string[] optionCodes = new string[0];

                ModuleSSBase module = GetHwModule(true);
                if (module == null)
                {
                    return;
                }

                byte[] storedData = module.Licensing;
                if (storedData == null || storedData.Length == 0)
                {
                    return;
                }

                // Decrypts the stored bytes with this module's security object. The result can be
                // empty when decoding fails, and then both caches stay empty.
                optionCodes = module.GetOptionArrary(storedData, this._moduleSecurity);

                foreach (string optCode in optionCodes)
                {
                    ModuleLicenseEntry entry = new ModuleLicenseEntry(this._moduleModelNumber, optCode);
                    // Duplicate codes in storage are skipped instead of throwing, so the first
                    // entry wins in each table.
                    if (!this._licenseCache.ContainsKey(entry.Feature))
                    {
                        this._licenseCache.Add(entry.Feature, entry);
                    }
                    if (!this._optionCodeToLicenseTable.ContainsKey(entry.OptionCode))
                    {
                        this._optionCodeToLicenseTable.Add(entry.OptionCode, entry);
                    }
                }
            }
        }

        /// <summary>
        /// Single-code form of AddOptionCodes. It returns false when the code is already stored.
        /// </summary>
        internal bool AddLicense(string optCode)
        {
            return this.AddOptionCodes(new string[] { optCode });
        }

        /// <summary>
        /// For each code: validate and normalize it, require the validator to license its upgrade
        /// feature ("MODEL_OPT_MU_SERIAL"), then add it to both caches. The module is written once
        /// at the end, and only if something was added. A rejected code makes the result false but
        /// doesn't stop the others.
        /// </summary>
        internal bool AddOptionCodes(string[] optCodes)
        {
            if (!this.IsSupportedProductFamily)
            {
                return false;
            }

            bool returnValue = true;
            bool needsStore = false;
            lock (_stateLock)
            {
                foreach (string optCode in optCodes)
                {
                    string validatedCode;
                    if (!TryValidateOptionCode(optCode, out validatedCode))
                    {
                        returnValue = false;
                        continue;
                    }
                    ModuleLicenseEntry entry = new ModuleLicenseEntry(this._moduleModelNumber, validatedCode);

                    string upgradeFeature = this.GetModuleUpgradeFeature(entry.OptionCode);
                    if (!_licenseValidator.IsFeatureLicensed(upgradeFeature))
                    {
                        this.ReportException("No license to update module option list", new ArgumentException("No valid license for " + upgradeFeature));
                        returnValue = false;
                        continue;
                    }

                    if (!this._licenseCache.ContainsKey(entry.Feature))
                    {                        
                        this._licenseCache.Add(entry.Feature, entry);
                        needsStore = true;
                    }
                    if (!this._optionCodeToLicenseTable.ContainsKey(entry.OptionCode))
                    {
                        this._optionCodeToLicenseTable.Add(entry.OptionCode, entry);
                        needsStore = true;
                    }
                }
                if (needsStore)
                {
                    returnValue = this.StoreOptionsToModule();
                }
            }

            // An empty array returns true. A non-empty batch in which every code was already
            // stored returns false, because nothing was written. With two new valid codes,
            // needsStore is true and the result is the write outcome.
            return returnValue && (needsStore || (optCodes.Length == 0));
        }

        /// <summary>
        /// Empties both caches and erases the module's stored option data. If the module already
        /// holds no data, no write is made and the result is true. A missing module returns false
        /// after the caches are already cleared.
        /// </summary>
        internal bool ClearAllLicenses()
        {
            lock (this._stateLock)
            {
                this._optionCodeToLicenseTable.Clear();
                this._licenseCache.Clear();
                ModuleSSBase module = this.GetHwModule(true);
                if (module == null)
                {
                    this.ReportException("Failed to clear module options, HW missing!", new NullReferenceException(string.Format("No HW for {0},{1}", this._moduleModelNumber, this._moduleSerialNumber)));
                    return false;
                }
                if ((module.Licensing == null) || (module.Licensing.Length == 0))
                {
                    return true;
                }
                bool returnValue = true;
                // Passing null writes no option codes. The caches were emptied above, so they
                // match the module whether or not the write succeeds.
                if (!module.SetLicensing(null, _moduleSecurity))
                {
                    this.ReportException("Write to module failed", new IOException(string.Format("Failed to write to module {0},{1}", this._moduleModelNumber, this._moduleSerialNumber)));
                    returnValue = false;
                }
                return returnValue;
            }
        }

        /// <summary>
        /// Unlike AddOptionCodes, this doesn't check the product family or the upgrade validator. A
        /// valid code that isn't stored returns true without writing; an invalid code returns
        /// false.
        /// </summary>
        internal bool RemoveLicense(string optCode)
        {           
            bool returnValue = true;
            bool needsStore = false;
            lock (this._stateLock)
            {
                string validatedCode;
                if (!TryValidateOptionCode(optCode, out validatedCode))
                {
                    return false;
                }
                ModuleLicenseEntry entry = new ModuleLicenseEntry(this._moduleModelNumber, validatedCode);
                if (this._licenseCache.ContainsKey(entry.Feature))
                {                    
                    this._licenseCache.Remove(entry.Feature);
                    needsStore = true;
                }
                if (this._optionCodeToLicenseTable.ContainsKey(entry.OptionCode))
                {
                    this._optionCodeToLicenseTable.Remove(entry.OptionCode);
                    needsStore = true;
                }
                if (needsStore)
                {
                    returnValue = this.StoreOptionsToModule();
                }
            }
            return returnValue;            
        }

        /// <summary>
        /// Splits "FEATURE:version" and upper-cases the feature. "mod1-b85:1.000" is checked as
        /// feature "MOD1-B85" with version "1.000".
        /// </summary>
        internal bool IsFeatureLicensed(string feature)
        {
            if (!this.IsSupportedProductFamily)
            {
                return false;
            }

            string featureOnly;
            string version;
            this.ParseFeatureVersion(feature, out featureOnly, out version);
            return this.IsFeatureLicensed(featureOnly, version);
        }

        /// <summary>
        /// A feature counts as licensed only when the version is empty, "1.000" or "*" and the
        /// upper-cased name is a key in _licenseCache, which holds "MODEL-OPT" strings. Any other
        /// version returns false even when the option is stored.
        /// </summary>
        internal bool IsFeatureLicensed(string feature, string version)
        {
            if (!this.IsSupportedProductFamily)
            {
                return false;
            }

            if (string.IsNullOrEmpty(feature))
            {
                return false;
            }
            if (string.IsNullOrEmpty(version) || version == DefaultLicenseVersion || version == "*")
            {
                lock (this._stateLock)
                {
                    if (_needsRefresh)
                    {
                        RefreshCache();
                    }
                    if (this._licenseCache.ContainsKey(feature.ToUpperInvariant()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a list holding just "1.000" when the feature is licensed at any version, and an
        /// empty list otherwise.
        /// </summary>
        internal IEnumerable<string> GetLicenseVersions(string feature)
        {
            List<string> versions = new List<string>();
            if (this.IsFeatureLicensed(feature, null))
            {
                versions.Add(DefaultLicenseVersion);
            }
            return versions;
        }

        /// <summary>
        /// Returns the cached module, or searches for one matching the model and serial number
        /// exactly. The search tries the secure-storage module list first, then the transceiver
        /// list, and wraps the first match in the matching adapter. A null result isn't cached, so
        /// each call retries the search; reportNoModule controls only the error report.
        /// </summary>
        private ModuleSSBase GetHwModule(bool reportNoModule = true)
        {
            if (!IsSupportedProductFamily)
            {
                return null;
            }
            if (_hwModule == null)
            {
                if (string.IsNullOrEmpty(_moduleModelNumber) ||
                    string.IsNullOrEmpty(_moduleSerialNumber))
                {
                    return null;
                }

                try
                {
                    // Simulation flags must be set before the storage lists are enumerated, so
                    // enumeration sees simulated or real hardware as configured.
                    CheckSimulationSetting();

                    foreach (ISecureStorageModule module in SecureStorage.Instance.Modules)
                    {
                        if (string.IsNullOrEmpty(module.ModelNumber) ||
                            string.IsNullOrEmpty(module.SerialNumber))
                        {
                            continue;
                        }

                        if ((module.ModelNumber == _moduleModelNumber) &&
                            (module.SerialNumber == _moduleSerialNumber))
                        {
                            _hwModule = new ModuleRxSS(module);
                            break;
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    ReportException("Error retrieving module secure storage information", ex);
                    _hwModule = null;
                }

                try
                {
                    // The transceiver list is searched only when the first search didn't find the
                    // module, including when it threw.
                    if (_hwModule == null)
                    {
                        foreach (Transceiver module in ModuleUtility.GetSupportedModelList())
                        {
                            if (string.IsNullOrEmpty(module.ModelNumber) ||
                                string.IsNullOrEmpty(module.SerialNumber))
                            {
                                continue;
                            }

                            if ((module.ModelNumber == _moduleModelNumber) &&
                                (module.SerialNumber == _moduleSerialNumber))
                            {
                                _hwModule = new ModuleTrxSS(module);
                                break;

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.ReportException("Error retrieving module TRX secure storage information", ex);
                    _hwModule = null;
                }

                if ((_hwModule == null) && (reportNoModule))
                {
                    string errMsg = string.Format("No module with Model Number = '{0}', Serial Number = '{1}'", _moduleModelNumber, _moduleSerialNumber);
                    this.ReportException("Could not find module", new NullReferenceException(errMsg));
                    ReportModuleSSErrors(errMsg);
                }
            }
            return _hwModule;
        }

        /// <summary>
        /// Normalizes a code by trimming and upper-casing it and removing a model prefix, then
        /// accepts only A–Z and 0–9. For a module whose model number is "MOD1", " mod1-b85 " gives
        /// "B85" and "-B85" gives "B85". "OTHER-B85" and "B8.5" are rejected and reported.
        /// </summary>
        private bool TryValidateOptionCode(string optCode, out string validatedCode)
        {
            validatedCode = string.Empty;
            if (string.IsNullOrEmpty(optCode))
            {
                return false;
            }

            validatedCode = optCode.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(validatedCode))
            {
                return false;
            }

            // Strip out the model number if it exists
            if (validatedCode.Contains("-"))
            {
                // Empty entries are dropped, so leading or doubled dashes are ignored. Input made
                // only of dashes leaves no parts and is rejected.
                string[] parts = validatedCode.Split("-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if ((parts == null) || (parts.Length == 0))
                {
                    this.ReportException(string.Format("{0} is not a valid option code format", optCode), 
                        new FormatException("Invalid option code format"));
                    return false;
                }
                if (parts.Length > 1)
                {
                    // The upper-cased prefix is compared ordinally with the stored model number as
                    // given. Any parts after the second are ignored: "MOD1-B85-X" gives "B85".
                    if (!parts[0].ToUpperInvariant().Equals(_moduleModelNumber))
                    {
                        this.ReportException(string.Format("Feature contains '-' and {0} does not start with module model number {1}", optCode, _moduleModelNumber),
                            new FormatException("Invalid option code format"));
                        return false;
                    }
                    validatedCode = parts[1];
                }
                else
                {
                    validatedCode = parts[0];
                }
            }
            foreach (char c in validatedCode)
            {
                if ((c >= 'A') && (c <= 'Z'))
                {
                    continue;
                }
                if ((c >= '0') && (c <= '9'))
                {
                    continue;
                }
                this.ReportException(string.Format("Option code '{0}' contains invalid character '{1}'", optCode, c), 
                    new FormatException("Invalid option code format"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Snapshot of the stored option codes, in the cache's sorted order. It loads the cache
        /// first if a refresh is pending.
        /// </summary>
        internal string[] LicensedOptionCodes
        {
            get
            {
                if (!this.IsSupportedProductFamily)
                {
                    return new string[0];
                }
                lock (this._stateLock)
                {
                    if (_needsRefresh)
                    {
                        RefreshCache();
                    }
                    return _optionCodeToLicenseTable.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Snapshot of the stored features in "MODEL-OPT" form, sorted.
        /// </summary>
        internal string[] LicensedFeatures
        {
            get
            {
                if (!this.IsSupportedProductFamily)
                {
                    return new string[0];
                }
                lock (this._stateLock)
                {
                    if (_needsRefresh)
                    {
                        RefreshCache();
                    }
                    return _licenseCache.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Display record for one stored option: the code, its "MODEL-OPT" feature and the "Enabled
        /// by" text.
        /// </summary>
        internal struct ModularCustomerInfo
        {
            internal string OptionCode;
            internal string Feature;
            internal string EnabledBy;
            public ModularCustomerInfo(string optCode, string feature, string enabledBy)
            {
                this.OptionCode = optCode;
                this.Feature = feature;
                this.EnabledBy = enabledBy;
            }
        }
        /// <summary>
        /// Builds one record per option code, taken under the lock so the list matches a single
        /// cache state.
        /// </summary>
        internal ModularCustomerInfo[] LicensedInfo
        {
            get
            {
                if (!this.IsSupportedProductFamily)
                {
                    return new ModularCustomerInfo[0];
                }
                List<ModularCustomerInfo> licList = new List<ModularCustomerInfo>();
                lock (this._stateLock)
                {
                    if (this._needsRefresh)
                    {
                        this.RefreshCache();
                    }
                    foreach (ModuleLicenseEntry entry in this._optionCodeToLicenseTable.Values)
                    {
                        licList.Add(new ModularCustomerInfo(entry.OptionCode, entry.Feature, this.CreateEnableBy(entry)));
                    }
                }
                return licList.ToArray();
            }
        }

        internal ModularSASecurity ModuleSecurity
        {
            get
            {
                return _moduleSecurity;
            }
        }

        /// <summary>
        /// Splits on ':' and drops empty entries. The feature is trimmed and upper-cased; the
        /// version is trimmed and keeps its case. Extra ':' parts are ignored. Blank input leaves
        /// both outputs empty, and "b85" gives feature "B85" with an empty version.
        /// </summary>
        internal void ParseFeatureVersion(string featureWithVersion, out string feature, out string version)
        {
            feature = string.Empty;
            version = string.Empty;
            if (string.IsNullOrWhiteSpace(featureWithVersion))
            {
                return;
            }

            string[] parts = featureWithVersion.Trim().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1)
            {
                feature = parts[0].Trim().ToUpperInvariant();
            }
            if (parts.Length > 1)
            {
                version = parts[1].Trim();
            }
        }

        internal bool IsOptionCodeLicensed(string optionCode)
        {
            if (!this.IsSupportedProductFamily)
            {
                return false;
            }

            lock (this._stateLock)
            {
                if (_needsRefresh)
                {
                    RefreshCache();
                }
                // Only upper-cases the code, with no trimming or model-prefix removal, so a code
                // written as "MODEL-OPT" isn't found here. A null code throws.
                if (this._optionCodeToLicenseTable.ContainsKey(optionCode.ToUpperInvariant()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the four listed product families are supported. Every other family, including
        /// Invalid, turns the manager's queries and changes into no-ops that return false or empty.
        /// </summary>
        internal bool IsSupportedProductFamily
        {
            get
            {
                {
                    ProductFamilyEnum product = _productFamily;
                    switch (product)
                    {
                        case ProductFamilyEnum.M9390:
                        case ProductFamilyEnum.M9391:
                        case ProductFamilyEnum.M9420:
                        case ProductFamilyEnum.M9421:
                            {
                                return true;
                            }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the model and serial number exactly as given to the constructor, with no change of
        /// case.
        /// </summary>
        internal string GetModuleUpgradeFeature(string optCode)
        {
            string upgradeFeature = string.Format(ModuleUpgradeFeatureFormatString, this._moduleModelNumber, optCode, this._moduleSerialNumber);
            return upgradeFeature;
        }

        internal bool IsModuleUpgradeFeature(string feature)
        {
            string optCode = null;
            return this.IsModuleUpgradeFeature(feature, out optCode);
        }

        /// <summary>
        /// Requires the module to be present, then splits the name on '_' and expects exactly four
        /// non-empty parts: model, option code, the "MU" tag and serial. Model and serial are
        /// compared without regard to case, while the tag must be upper case. On success the option
        /// code comes back as written.
        /// </summary>
        internal bool IsModuleUpgradeFeature(string feature, out string optCode)
        {
            optCode = null;
            if (string.IsNullOrEmpty(feature))
            {
                return false;
            }
            if (this.GetHwModule(false) == null)
            {
                return false;
            }

            string[] parts = feature.Split(ModuleUpgradeFeatureSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
            {
                return false;
            }
            if (parts[2] != ModuleUpgradeTag)
            {
                return false;
            }
            if (!parts[0].Equals(this._moduleModelNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (!parts[3].Equals(this._moduleSerialNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            optCode = parts[1];
            return true;
        }

        /// <summary>
        /// True as soon as any feature is an upgrade feature for this module. An empty sequence
        /// gives false, and a null one throws.
        /// </summary>
        internal bool IsUpgradeLicenseAvailable(IEnumerable<string> licensedFeatures)
        {
            foreach (string feature in licensedFeatures)
            {
                if (this.IsModuleUpgradeFeature(feature))
                {
                    return true;
                }
            }
            return false;
        }

        internal List<string> GetAvailableUpgradeOptions(IEnumerable<string> licensedFeatures)
        {
            List<string> options = new List<string>();
            foreach (string feature in licensedFeatures)
            {
                if (this.IsModuleUpgradeFeature(feature))
                {
                    // Index 1 is the option code, because IsModuleUpgradeFeature just confirmed
                    // the four-part layout.
                    options.Add(feature.Split(ModuleUpgradeFeatureSeparators, StringSplitOptions.RemoveEmptyEntries)[1]);
                }
            }
            return options;
        }

        /// <summary>
        /// Applies upgrade licenses. Each valid upgrade feature for this module becomes a stored
        /// option code, and the validator's copy is deleted once the option is stored. Returns how
        /// many option codes the module gained, never less than zero. Features whose dependency
        /// isn't met are neither added nor deleted.
        /// </summary>
        internal int ApplyUpgradeLicenses(IEnumerable<string> licensedFeatures)
        {
            if (licensedFeatures == null)
            {
                return 0;
            }
            if (this.GetHwModule(false) == null)
            {
                return 0;
            }

            SortedSet<string> optionsToAdd = new SortedSet<string>();
            SortedSet<string> featuresToDelete = new SortedSet<string>();
            SortedSet<string> installedFeatures = new SortedSet<string>();
            Dictionary<string, string> upgradeFeatures = new Dictionary<string, string>();
            // Taken before any change, and it loads the cache if needed, so the count below is the
            // real growth of the stored option list.
            int initialOptionCount = this.LicensedOptionCodes.Length;
            string optCode = null;

            foreach (string feature in licensedFeatures)
            {
                if (this.IsModuleUpgradeFeature(feature, out optCode) && !string.IsNullOrEmpty(optCode))
                {
                    if (!_licenseValidator.IsFeatureLicensed(feature))
                    {
                        this.DebugReportMessage(TraceLevel.Warning, string.Format("'{0}' is not a valid license", feature));
                    }
                    else
                    {
                        // Dictionary.Add throws on a repeated key, so the same upgrade feature
                        // must not appear twice in the input.
                        upgradeFeatures.Add(feature, optCode);
                    }
                }
            }

            foreach (string feature in upgradeFeatures.Keys)
            {
                optCode = upgradeFeatures[feature];
                // An upgrade whose option code is already stored is only marked for deletion from
                // the validator.
                if (this.IsOptionCodeLicensed(optCode))
                {
                    if (!installedFeatures.Contains(feature))
                    {
                        installedFeatures.Add(feature);
                    }
                    this.DebugReportMessage(TraceLevel.Info, string.Format("'{0}' has already been installed", feature));
                }
                else if (!_upgradeLicenseDependency.Keys.Contains(optCode) ||
                    this.IsOptionCodeLicensed(_upgradeLicenseDependency[optCode]) ||
                    upgradeFeatures.Values.Contains(_upgradeLicenseDependency[optCode]))
                {
                    if (!optionsToAdd.Contains(optCode))
                    {
                        optionsToAdd.Add(optCode);
                    }
                    if (!featuresToDelete.Contains(feature))
                    {
                        featuresToDelete.Add(feature);
                    }
                }
            }

            int addedCount = 0;
            if (optionsToAdd.Count > 0)
            {
                // AddOptionCodes checks the validator again for each code's upgrade feature and
                // writes all codes to the module in one store.
                bool added = this.AddOptionCodes(optionsToAdd.ToArray());
                if (added)
                {
                    // With 3 codes stored before and 5 after, the count is 2.
                    addedCount = this.LicensedOptionCodes.Length - initialOptionCount;
                    foreach (string feature in featuresToDelete)
                    {
                        // Validator features are deleted only after a successful store, so a
                        // failed write leaves the upgrade licenses in place for a later attempt.
                        _licenseValidator.DeleteFeature(feature);
                    }
                }
                if (addedCount < 0)
                {
                    addedCount = 0;
                }
            }
            if (installedFeatures.Count > 0)
            {
                // Features for options that were already stored are deleted even when nothing new
                // was added.
                foreach (string feature in installedFeatures)
                {
                    _licenseValidator.DeleteFeature(feature);
                }
            }
            return addedCount;
        }
        #endregion ------ Internal  -----

        #region ------ Private ------

        /// <summary>
        /// A null entry, meaning the feature wasn't found, prints the word "option" in place of a
        /// code.
        /// </summary>
        private string CreateEnableBy(ModuleLicenseEntry enablingEntry)
        {
            return string.Format("Enabled by {0} stored in {1} module {2}", (enablingEntry == null) ? "option" : enablingEntry.OptionCode, this._moduleModelNumber, this._moduleSerialNumber);
        }

        /// <summary>
        /// Empties both caches and sets _disposed, after which RefreshCache returns without
        /// loading. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (this._stateLock)
            {
                if (_disposed)
                {
                    return;
                }
                this._licenseCache.Clear();
                this._optionCodeToLicenseTable.Clear();
                _disposed = true;
            }
        }

        public override string ToString()
        {
            return string.Format("Module[{0},{1}]", this._moduleModelNumber, this._moduleSerialNumber);
        }
        #endregion ------   Private -----

        #region -----  Data  -----

        /// <summary>
        /// One stored option. Code and model are upper-cased on construction, so a null argument
        /// throws. The feature key is model, "-", option code.
        /// </summary>
        private class ModuleLicenseEntry
            : IComparable<ModuleLicenseEntry>
        {
            internal const string ModelOptionSeperator = "-";
            string _moduleModelNumber;
            string _optionCode;
            public ModuleLicenseEntry(string moduleModNum, string optionCode)
            {
                this._optionCode = optionCode.ToUpperInvariant();
                this._moduleModelNumber = moduleModNum.ToUpperInvariant();
            }

            public string ModelNumber { get { return this._moduleModelNumber; } }
            public string OptionCode { get { return _optionCode; } }
            public string Feature { get { return string.Format("{0}{1}{2}", this._moduleModelNumber, ModelOptionSeperator, this._optionCode); } }
            public override string ToString()
            {
                return this.Feature;
            }

            /// <summary>
            /// Orders by model number, then option code, using the string's default comparison.
            /// </summary>
            public int CompareTo(ModuleLicenseEntry other)
            {
                int compare = 0;
                compare = _moduleModelNumber.CompareTo(other._moduleModelNumber);
                if (compare != 0) { return compare; }
                compare = _optionCode.CompareTo(other._optionCode);
                return compare;
            }

            public object EnabledBy { get; set; }

        }

        /// <summary>
        /// Requires an initialized supported module, then compares its model number with the
        /// argument, ignoring case.
        /// </summary>
        internal bool ValidateModelNumber(string modelNumber)
        {
            if (!this.IsSupportedProductFamily)
            {
                return false;
            }
            if (!this.ModuleInitialized)
            {
                return false;
            }
            if (_hwModule == null)
            {
                return false;
            }
            return _hwModule.ModelNumber.Equals(modelNumber, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Starts true so the first query loads from the module. Nothing else in the class sets it
        /// back to true, so later reloads happen only through RefreshCache(true).
        /// </summary>
        private bool _needsRefresh =  true;
        /// <summary>
        /// Guards both caches, _needsRefresh and _disposed. Module writes happen while it is held.
        /// </summary>
        private object _stateLock = new object();
        /// <summary>
        /// Keyed by feature ("MODEL-OPT"), used for feature queries.
        /// </summary>
        private SortedDictionary< string, ModuleLicenseEntry> _licenseCache = new SortedDictionary<string,ModuleLicenseEntry>();
        /// <summary>
        /// Keyed by option code. Its key set is what StoreOptionsToModule writes to the module.
        /// </summary>
        private SortedDictionary< string, ModuleLicenseEntry> _optionCodeToLicenseTable = new SortedDictionary<string,ModuleLicenseEntry>();
        /// <summary>
        /// The module adapter, either from the constructor or found by GetHwModule. It stays null
        /// while lookups fail.
        /// </summary>
        private ModuleSSBase _hwModule;
        private const string AgilentRelativePath = "Agilent";
        private const string XSeriesInstRelativePath = "X-Series Instrument";
        private const string AgilentXSeriesInstRelativePath = AgilentRelativePath+"\\"+XSeriesInstRelativePath;
        private const string SimulationMasterFilename = "ModularSASimulatedSS.xml";
        /// <summary>
        /// Process-wide flag set at the start of the first CheckSimulationSetting call. Only that
        /// first call has any effect, even with forceSettings.
        /// </summary>
        private static bool _simulationSettingChecked = false;
        /// <summary>
        /// On the first call, decides whether module storage is simulated, either from the registry
        /// value "SimulatedHardware" (non-zero means simulated) or from the forced arguments. It
        /// then sets both storage libraries' Simulated flags. When simulated, it also sets a list
        /// of simulated model numbers and points the simulation file at simPath joined with
        /// masterFilename.
        /// </summary>
        internal static void CheckSimulationSetting(bool forceSettings=false,
            bool simulated = false,
            string simPath = null,
            string masterFilename = SimulationMasterFilename)
        {
            if (!_simulationSettingChecked)
            {
                _simulationSettingChecked = true;
                if(!forceSettings)
                {
                    try
                    {
                        int isSimulated;
                        // Registry errors are swallowed, so a missing or unreadable value leaves
                        // the simulated argument as passed, false by default.
                        if(RegHelper.TryGetKeyValue(RegistryKeys.SA, "SimulatedHardware", out isSimulated))
                        {
                            simulated = (isSimulated != 0);
                            simPath = System.IO.Path.Combine(
                                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                AgilentXSeriesInstRelativePath);
                        }
                    }
                    catch { }
                }
                if (Agilent.Sa.Module.Security.SecureStorage.Simulated != simulated)
                {
                    Agilent.Sa.Module.Security.SecureStorage.Simulated = simulated;
                }
                if(Agilent.ModularInstruments.TRxModule.Security.SecureStorage.ModuleUtility.Simulated != simulated)
                {
                    Agilent.ModularInstruments.TRxModule.Security.SecureStorage.ModuleUtility.Simulated = simulated;
                }
                if (simulated)
                {
                    Agilent.ModularInstruments.TRxModule.Security.SecureStorage.ModuleUtility.SimulateModelNumbers = new List<string>() { "M9420A", "M9420A", "M9421A", "M9421A" };
                    // With no path given, the simulation file is looked up under the common
                    // application data folder.
                    if (string.IsNullOrEmpty(simPath))
                    {
                        simPath = System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                            AgilentXSeriesInstRelativePath);
                    }
                    SecureStorage.SimulationFilename = Path.Combine(simPath, masterFilename);
                    ModularSAReporting.DebugReportMessage("Using simulated SecureStorage: " + SecureStorage.SimulationFilename);
                }
            }
        }


        /// <summary>
        /// Reports any errors held by the secure-storage instance in one exception with the given
        /// context. If reading those errors throws, that failure is reported instead.
        /// </summary>
        internal static void ReportModuleSSErrors(string errorContext)
        {
            try
            {
                if (SecureStorage.Instance.ErrorList != null && SecureStorage.Instance.ErrorList.Count > 0)
                {
                    StringBuilder msg = new StringBuilder();
                    msg.AppendFormat("{0} errors:", typeof(SecureStorage).Name);
                    foreach (string str in SecureStorage.Instance.ErrorList)
                    {
                        msg.AppendLine("  " + str);
                    }
                    ModularSAReporting.ReportException(errorContext, new ApplicationException(msg.ToString()));
                }
            }
            catch(Exception ex)
            {
                ModularSAReporting.ReportException(errorContext + "; additional error getting module SS errors", ex);
            }
        }

        /// <summary>
        /// Rewrites the module with the whole option-code key set, not only the codes that changed.
        /// Callers hold _stateLock, so the cache and the written list match.
        /// </summary>
        private bool StoreOptionsToModule()
        {
            ModuleSSBase module = this.GetHwModule(true);
            if (module == null)
            {
                this.ReportException("Failed to update module options, HW missing!", new NullReferenceException(string.Format("No HW for {0},{1}", this._moduleModelNumber, this._moduleSerialNumber)));
                return false;
            }
            if (!module.SetLicensing(this._optionCodeToLicenseTable.Keys.ToArray(), this._moduleSecurity))
            {
                this.ReportException("Write to module failed", new IOException(string.Format("Failed to write to module {0},{1}", this._moduleModelNumber, this._moduleSerialNumber)));
                return false;
            }
            return true;
        }


        /// <summary>
        /// Versioned format for module option data. Encode writes a two-byte version and then the
        /// encoder's data; Decode reads the version back to choose the encoder. An unknown or
        /// Invalid version falls back to CurrentVersion.
        /// </summary>
        internal abstract class StorageEncoderBase
        {
            internal const StorageVersionEnum CurrentVersion = StorageVersionEnum.Version1;
            StorageVersionEnum _version;

            internal static byte[] Encode(ModularSASecurity moduleSecurity, string[] optionCodes,
                StorageVersionEnum version = StorageVersionEnum.Version1)
            {
                StorageEncoderBase encoder = CreateStorageEncoder(version);

                List<byte> dataBytes = new List<byte>();

                // The version is written as a 16-bit value in machine byte order, and Decode reads
                // it with BitConverter.ToInt16 in the same order.
                dataBytes.AddRange(BitConverter.GetBytes((short)encoder.Version));
                dataBytes.AddRange(encoder.EncodeData(moduleSecurity, optionCodes));

                return dataBytes.ToArray();
            }

            internal static string[] Decode(ModularSASecurity moduleSecurity, byte[] optionData)
            {
                // Data of two bytes or fewer has no payload after the version, so no option codes
                // are returned.
                if (optionData == null || optionData.Length <= 2)
                {
                    return new string[] { };
                }
                StorageVersionEnum version = StorageVersionEnum.Version1;
                int versionNum = BitConverter.ToInt16(optionData, 0);
                // An undefined version number is reported but decoding still goes on with
                // Version1. A stored 0 is defined as Invalid and is also decoded with the current
                // encoder.
                if (Enum.IsDefined(typeof(StorageVersionEnum), versionNum))
                {
                    version = (StorageVersionEnum)versionNum;
                }
                else
                {
                    ModularSAReporting.ReportException("Failed to get encoding version for " + versionNum.ToString(), new ArgumentOutOfRangeException());
                }

                byte[] fixedData = new byte[optionData.Length-2];
                Array.Copy(optionData, 2, fixedData, 0, optionData.Length - 2);
                return CreateStorageEncoder(version).DecodeData(moduleSecurity, fixedData);
            }

            internal abstract byte[] EncodeData(ModularSASecurity moduleSecurity, string[] optionCodes);
            internal abstract string[] DecodeData(ModularSASecurity moduleSecurity, byte[] optionsData);

            internal StorageEncoderBase(StorageVersionEnum version)
            {
                this._version = version;
            }

            internal StorageVersionEnum Version { get { return this._version; } }


            /// <summary>
            /// Invalid and unknown versions both resolve to CurrentVersion. Unknown ones also log a
            /// debug message.
            /// </summary>
            private static StorageEncoderBase CreateStorageEncoder(StorageVersionEnum version)
            {
                switch (version)
                {
                    case StorageVersionEnum.Invalid:
                        return CreateStorageEncoder(CurrentVersion);
                    case StorageVersionEnum.Version1:
                        return new StorageEncoderVersion1();
                }

                string unknownVersion = "Unknown version. Please update code with version " + version.ToString();
                ModularSAReporting.DebugReportMessage(unknownVersion);
                return CreateStorageEncoder(CurrentVersion);
            }
            public override string ToString()
            {
                return this._version.ToString();
            }
        }

        
        /// <summary>
        /// Version1 payload: an 8-byte double of seconds since BaseStorageDate, then a 4-byte
        /// length, then that many encrypted bytes, then random padding. For 12 bytes of ciphertext
        /// the header and ciphertext take 24 bytes and padding fills to at least 300.
        /// </summary>
        private class StorageEncoderVersion1 : StorageEncoderBase
        {
            /// <summary>
            /// Encoder and decoder both count seconds from this base. It only affects the time
            /// stamp shown in trace output.
            /// </summary>
            static readonly DateTime BaseStorageDate = new DateTime(2014, 1, 1);
            internal StorageEncoderVersion1()
                : base(StorageVersionEnum.Version1)
            {
            }

            const int MinStorageLength = 300;
            const string OptionSeparator = "|";
            /// <summary>
            /// Joins codes with '|' ("B85|BU5") and encrypts the result. An empty list writes a
            /// length of 0 and no ciphertext.
            /// </summary>
            internal override byte[] EncodeData(ModularSASecurity moduleSecurity, string[] optionCodes)
            {
                StringBuilder summaryString = new StringBuilder();
                foreach (string code in optionCodes)
                {
                    if (summaryString.Length > 0)
                    {
                        summaryString.Append(OptionSeparator);
                    }
                    summaryString.Append(code);
                }
                string dataString = summaryString.ToString();
                
                byte[] encryptedOptions = string.IsNullOrEmpty(dataString) ? new byte[] { } : moduleSecurity.EncryptStringToBytes(dataString);

                List<byte> dataBytes = new List<byte>();

                dataBytes.AddRange(BitConverter.GetBytes((DateTime.Now - BaseStorageDate).TotalSeconds));
                dataBytes.AddRange(BitConverter.GetBytes(encryptedOptions.Length));
                if (encryptedOptions.Length > 0)
                {
                    dataBytes.AddRange(encryptedOptions);
                }
                while (dataBytes.Count < MinStorageLength)
                {
                    // Appends random values until at least MinStorageLength bytes exist, possibly
                    // going past it by part of one value. The decoder ignores the padding because
                    // it reads only length bytes of ciphertext.
                    dataBytes.AddRange(BitConverter.GetBytes(Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next()));
                }
                if (ModularSAReporting.DebugSwitch.TraceVerbose)
                {
                    ModularSAReporting.DebugReportMessage(string.Format("Encoded option data, '{0}' into {1} bytes", dataString, encryptedOptions.Length));
                }

                return dataBytes.ToArray();
            }

            /// <summary>
            /// Reverses EncodeData. A length of zero or less yields no codes. Any failure, such as
            /// short data, a length past the end of the array or a decryption error, is reported
            /// and returns an empty array.
            /// </summary>
            internal override string[] DecodeData(ModularSASecurity moduleSecurity, byte[] optionsData)
            {
                string[] optionCodes = new string[] { };
                string dataString = string.Empty;
                byte[] encryptedOptions = new byte[] { };
                DateTime storageTime = DateTime.MinValue;
                try
                {
                    int offset = 0;
                    double seconds = BitConverter.ToDouble(optionsData, offset);
                    offset += sizeof(double);
                    storageTime = BaseStorageDate.AddSeconds(seconds);

                    int length = BitConverter.ToInt32(optionsData, offset);
                    offset += sizeof(int);
                    if (length > 0)
                    {
                        encryptedOptions = new byte[length];
                        Array.Copy(optionsData, offset, encryptedOptions, 0, length);
                        dataString = moduleSecurity.DecryptStringFromBytes(encryptedOptions);

                        if (!string.IsNullOrEmpty(dataString))
                        {
                            // Empty entries are dropped, so doubled separators don't produce empty
                            // codes.
                            optionCodes = dataString.Split(OptionSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ModularSAReporting.ReportException("Failed to decode data", ex);
                    return new string[] { };
                }

                if (ModularSAReporting.DebugSwitch.TraceVerbose)
                {
                    ModularSAReporting.DebugReportMessage(string.Format("Decoded option data, {0} bytes from {1} {2} results in '{3}'",
                        encryptedOptions.Length, storageTime.ToShortDateString(), storageTime.ToShortTimeString(), dataString));
                }
                return optionCodes;
            }


        }        

        /// <summary>
        /// Values are stored as the leading Int16 of module data. Invalid (0) makes the encoder
        /// factory use CurrentVersion.
        /// </summary>
        internal enum StorageVersionEnum
        {
            Invalid=0,
            Version1=1,
        }

        #endregion -----  Data  -----
    }
}
