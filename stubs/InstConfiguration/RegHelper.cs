// Stand-in for the registry and product-name helpers of Xsa.InstConfiguration (an xSA library).
// Not the maker's code.
using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Registry keys of the X-Series instrument, under HKEY_LOCAL_MACHINE.
    /// </summary>
    public enum RegistryKeys
    {
        /// <summary>SOFTWARE\Agilent\X-Series Instrument</summary>
        SA,
        /// <summary>SOFTWARE\Agilent\X-Series Instrument\ProductFamily</summary>
        ProductFamilyKey,
        /// <summary>SOFTWARE\Agilent\X-Series Instrument\Simulation</summary>
        Simulation
    }

    /// <summary>
    /// Reads values of the instrument's registry keys.
    /// </summary>
    public static class RegHelper
    {
        private const string SaKey = @"SOFTWARE\Agilent\X-Series Instrument";

        /// <summary>Reads a value of the key; false when it is missing or not of type T.</summary>
        public static bool TryGetKeyValue<T>(RegistryKeys key, string valueName, out T value)
        {
            return TryGetKeyValue(key, valueName, null, out value, default(T), false);
        }

        /// <summary>
        /// Reads a value of the key's sub key (null or "" = the key itself); when it is missing or not
        /// of type T: false, value = defaultValue, and a trace warning if reportMissing.
        /// </summary>
        public static bool TryGetKeyValue<T>(RegistryKeys key, string valueName, string subKeyName, out T value, T defaultValue, bool reportMissing)
        {
            string path = KeyPath(key);
            if (!string.IsNullOrEmpty(subKeyName))
            {
                path += @"\" + subKeyName;
            }
            value = defaultValue;
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    object raw = regKey == null ? null : regKey.GetValue(valueName);
                    if (raw != null)
                    {
                        value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                value = defaultValue;
            }
            if (reportMissing)
            {
                Trace.TraceWarning("RegHelper: cannot read {0}\\{1}", path, valueName);
            }
            return false;
        }

        private static string KeyPath(RegistryKeys key)
        {
            switch (key)
            {
                case RegistryKeys.ProductFamilyKey:
                    return SaKey + @"\ProductFamily";
                case RegistryKeys.Simulation:
                    return SaKey + @"\Simulation";
                default:
                    return SaKey;
            }
        }
    }

    /// <summary>
    /// Maps model numbers to product families.
    /// </summary>
    public static class ProductNames
    {
        /// <summary>Called with a message when a model number is not known.</summary>
        public delegate void OnUnknownValueDelegate(string msg);

        /// <summary>
        /// M9390x, M9391x, M9420x, M9421x to their family; anything else is Invalid and reported to onUnknown.
        /// </summary>
        public static ProductFamilyEnum GetProductFamilyFromModelNumber(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            string model = (modelNumber ?? "").Trim().ToUpperInvariant();
            foreach (ProductFamilyEnum family in new[] { ProductFamilyEnum.M9390, ProductFamilyEnum.M9391, ProductFamilyEnum.M9420, ProductFamilyEnum.M9421 })
            {
                if (model.StartsWith(family.ToString(), StringComparison.Ordinal))
                {
                    return family;
                }
            }
            if (onUnknown != null)
            {
                onUnknown(string.Format("Unknown model number '{0}'", modelNumber));
            }
            return ProductFamilyEnum.Invalid;
        }
    }
}
