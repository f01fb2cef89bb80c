using System;
using System.Collections.Generic;
using System.Text;

using Agilent.SA.LicenseHandler;
using Agilent.Sa.Module.Security;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;

using LaunchUtilities;

namespace Agilent.SA.LicenseHandler
{
    /*
     * Implements the xsa specific bits of translation to Module Instrument's Secure Storage.
     * 
     * Maybe someday MI support will be a part of this package...
     */

    public abstract class ModuleSSBase // base class leaves room for independent expansion (outside of atgrid)
    {
        // put all the get accessors here, which makes them not virtual through out MI and TRx,
        // but the set accessors would have to be virtual.
        internal short _busNumber;
        internal short _deviceNumber;
        internal int _slotNumber = -1;
        internal short _chassisNumber = -1;
        internal uint _challengeCode = 0;
        internal byte[] _licensing;
        internal string _manufacturingId = string.Empty;     // note: TRx and MI use different accessor
        internal string _pxiAddress = string.Empty;          // note: TRx and MI use different accessor
        internal string _modelNumber;
        internal string _serialNumber;
        internal string _configName = string.Empty;     // this guy is both get and set accessors private in MI
        /// <summary>
        /// Members not set by a subclass constructor keep these defaults, so Rx modules report slot
        /// and chassis -1, and TRx modules report challenge 0 with empty manufacturing ID and
        /// config name.
        /// </summary>
        internal SecureStorageField _initialized = SecureStorageField.Initialized; // custom internal type accessors private in MI

        internal abstract bool SetLicensing(string[] optionArray, ModularSASecurity moduleSecurity);
        internal abstract string[] GetOptionArrary(byte[] licenseData, ModularSASecurity moduleSecurity);

        public short BusNumber { get { return _busNumber;} }
        public short DeviceNumber { get { return _deviceNumber; } }
        public int SlotNumber { get { return _slotNumber; } }
        public short ChassisNumber { get { return _chassisNumber; } }
        public uint ChallengeCode { get { return _challengeCode; } }
        public byte[] Licensing { get { return _licensing; } }
        public string ManufacturingId { get { return _manufacturingId; } }
        public string PxiAddress { get { return _pxiAddress; } }
        public string ModelNumber { get { return _modelNumber; } }
        public string SerialNumber { get { return _serialNumber; } }
        public string ConfigName { get { return _configName; } }
        public Agilent.Sa.Module.Security.SecureStorageField Initialized { get { return _initialized; } } // this guy is private in MI
    }

    /// <summary>
    /// Rx wrapper that snapshots identity and licensing data at construction and forwards writes to
    /// the secure storage module.
    /// </summary>
    public class ModuleRxSS : ModuleSSBase
    {

        private ISecureStorageModule _physicsModule;
        internal ModuleRxSS(ISecureStorageModule physicsModule)
        {
            _physicsModule = physicsModule;
            _busNumber = (short)physicsModule.BusNumber;
            _deviceNumber = (short)physicsModule.DeviceNumber;
            _licensing = physicsModule.Licensing;
            _manufacturingId = physicsModule.ManufacturingId;
            _modelNumber = physicsModule.ModelNumber;
            _serialNumber = physicsModule.SerialNumber;
            _challengeCode = physicsModule.ChallengeCode;
            _configName = physicsModule.ConfigName;
            _initialized = physicsModule.Initialized; // bound to Initialized
        }

        #region MI wrappers
        public void Erase(uint authCode)
        {
            _physicsModule.Erase(authCode);
        }
        public bool SetHardwareStatistics(byte[] value, uint authCode)
        {
            return _physicsModule.SetHardwareStatistics(value, authCode);
        }

        public bool SetInformation(string serialNumber, string modelNumber, string manufacturingId, uint authCode)
        {
            return _physicsModule.SetInformation(serialNumber, modelNumber, manufacturingId, authCode);
        }
        #endregion

        #region license management
        /// <summary>
        /// A null array writes empty license data, and this still goes through the authorization
        /// code. An empty but non-null array is passed to Encode instead.
        /// </summary>
        internal override bool SetLicensing(string[] optionArray, ModularSASecurity moduleSecurity)
        {
            byte[] licenseData;
            if (optionArray == null)
            {
                licenseData = new byte[0];
            }
            else
            {
                licenseData = ModularSAModuleLicenseManager.StorageEncoderBase.Encode(moduleSecurity,
                    optionArray, ModularSAModuleLicenseManager.StorageVersionEnum.Version1);
            }
            // Config name and challenge are read live from the module rather than from the cached
            // fields, so the code matches the module's current challenge.
            uint authCode = moduleSecurity.CreateAuthorizationCode(_physicsModule.ConfigName, _physicsModule.ChallengeCode, ModularKeyStorage.AuthCodeWrite);
            return _physicsModule.SetLicensing(licenseData, authCode);
        }

        internal override string[] GetOptionArrary(byte[] licenseData, ModularSASecurity moduleSecurity)
        {
            return ModularSAModuleLicenseManager.StorageEncoderBase.Decode(moduleSecurity, licenseData);
        }
        #endregion
    }

    /// <summary>
    /// TRx wrapper whose license data is stored as plain comma-separated ASCII rather than through
    /// StorageEncoderBase.
    /// </summary>
    public class ModuleTrxSS : ModuleSSBase
    {
        private Transceiver _physicsModule;
        internal ModuleTrxSS(Transceiver physicsModule)
        {
            _physicsModule = physicsModule;
            _busNumber = physicsModule.BusNum;
            _deviceNumber = physicsModule.DeviceNum;
            _slotNumber = physicsModule.Slot;
            _chassisNumber = physicsModule.ChassisNum;
            _licensing = physicsModule.OptionsInBytes;
            _pxiAddress = physicsModule.PXIAddress;
            _modelNumber = physicsModule.ModelNumber;
            _serialNumber = physicsModule.SerialNumber;
        }

        #region license management
        /// <summary>
        /// Any exception, including one from a missing moduleSecurity, becomes a false return.
        /// </summary>
        internal override bool SetLicensing(string[] optionArray, ModularSASecurity moduleSecurity = null)
        {
            try
            {
                // Null or empty input clears all options without computing an authorization code.
                if (optionArray == null || optionArray.Length == 0)
                {
                    return _physicsModule.ClearAllOptions();
                }

                //Modified for SecureStorage change in TRx
                uint authCode = moduleSecurity.CreateAuthorizationCode(_physicsModule.ConfigName, _physicsModule.ChallengeCode,
                    ModularKeyStorage.AuthCodeWrite);

                // The code uses the transceiver's current config name and challenge rather than
                // the cached fields.
                return _physicsModule.WriteOptions(new List<string>(optionArray), authCode);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// moduleSecurity is not used here, and licenseData must be non-null for ASCII.GetString.
        /// </summary>
        internal override string[] GetOptionArrary(byte[] licenseData, ModularSASecurity moduleSecurity)
        {
            /* unique to TRx, their data storage doesn't have its own encoding, at this point */
            string plainText = System.Text.ASCIIEncoding.ASCII.GetString(licenseData);
            // Empty entries are dropped, so "A,,B," gives {"A", "B"}.
            string[] optionArray = plainText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return optionArray;
        }
        #endregion

        #region TRx specific

        // All the TRx specific to-framework APIs wrapped here
        public bool SetLEDStatus(int status)
        {
            return _physicsModule.SetLEDStatus(status);
        }
        #endregion
    }
}
