/*
 * Turns the launcher's argument list into flags, at most one parsed PXI VISA address, and a set of
 * process configuration names. The constructor walks the arguments once, in order. Each argument
 * is taken as a whole-word switch, as a PXI address handed to ParsePxiVisaAddress, or else as a
 * configuration name. Only construction sets the properties, which are read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LaunchUtilities;

namespace LaunchModularSA
{
    /// <summary>
    /// The launcher's command line: switches, a PXI VISA address of one module, or names of process
    /// configurations to launch.
    /// </summary>
    internal class CommandLineArguments : LauncherUtils.CmdLineArgs
    {
        /// <summary>How the PXI VISA address names the module.</summary>
        internal enum NumberType
        {
            /// <summary>
            /// Kept when a PXI argument fits neither address form, or when a captured number does
            /// not fit a short.
            /// </summary>
            Unknown,
            BusDeviceNumber,
            ChassisSlotNumber,
        }

        #region address forms
        // PXI<n>::<bus>-<device>[.<function>]::INSTR
        private static readonly Regex BusDeviceAddress =
            new Regex(@"^PXI\d+::(\d+)-(\d+)(\.\d+)?::INSTR$", RegexOptions.IgnoreCase);

        // PXI<n>::CHASSIS<c>::SLOT<s>[::FUNC<f>]::INSTR
        private static readonly Regex ChassisSlotAddress =
            new Regex(@"^PXI\d+::CHASSIS(\d+)::SLOT(\d+)(::FUNC\d+)?::INSTR$", RegexOptions.IgnoreCase);
        #endregion

        /// <summary>
        /// Keys are the configuration names as typed, and every value added here is true. Keys
        /// compare case-sensitively, so "Main" and "main" are both kept.
        /// </summary>
        private Dictionary<string, bool> _processConfigurations = new Dictionary<string, bool>();

        public CommandLineArguments(string[] args)
        {
            // A switch must equal the whole argument, ignoring case. "/auto" sets AutoLaunch,
            // while "/Auto:1" matches no switch and, because it does not start with PXI, becomes a
            // configuration name.
            foreach (string arg in args)
            {
                if (IsSwitch(arg, "/UpdateConfig"))
                {
                    UpdateConfig = true;
                }
                else if (IsSwitch(arg, "/Auto"))
                {
                    AutoLaunch = true;
                }
                else if (IsSwitch(arg, "/refresh"))
                {
                    Refresh = true;
                }
                else if (IsSwitch(arg, "/TwiceLaunch"))
                {
                    // a normal start, after the launcher has refreshed the PXI resource manager
                }
                else if (arg.StartsWith("PXI", StringComparison.OrdinalIgnoreCase))
                {
                    // Any argument starting with PXI, in any case, lands here even if it is not a
                    // valid address, so it is never taken as a configuration name.
                    ParsePxiVisaAddress(arg);
                }
                else if (!_processConfigurations.ContainsKey(arg))
                {
                    _processConfigurations.Add(arg, true);
                }
            }
        }

        #region switches
        /// <summary>/UpdateConfig: write the configuration file and exit.</summary>
        public bool UpdateConfig { get; private set; }

        /// <summary>/Auto: launch the modules whose launch type is Auto.</summary>
        public bool AutoLaunch { get; private set; }

        /// <summary>/refresh: restart the PXI resource manager service and exit.</summary>
        public bool Refresh { get; private set; }
        #endregion

        #region PXI VISA address
        public bool HasPxiVisaAddress { get; private set; }

        public NumberType AddressType { get; private set; }

        public short BusNumber { get; private set; }

        public short DeviceNumber { get; private set; }

        public short ChassisNumber { get; private set; }

        public short SlotNumber { get; private set; }

        private void ParsePxiVisaAddress(string address)
        {
            // This is set even when parsing fails below, so callers must also check AddressType. A
            // second PXI argument parses again and resets the type, while numbers of the other
            // form from the earlier argument stay as they were.
            HasPxiVisaAddress = true;
            AddressType = NumberType.Unknown;

            Match match = BusDeviceAddress.Match(address);
            short first;
            short second;
            // Example: "PXI0::12-0.0::INSTR" gives bus 12 and device 0; the optional function
            // suffix is matched but not kept. "PXI0::70000-1::INSTR" matches but fails TryParse,
            // so the chassis form is tried next and the type stays Unknown.
            if (match.Success && short.TryParse(match.Groups[1].Value, out first) && short.TryParse(match.Groups[2].Value, out second))
            {
                AddressType = NumberType.BusDeviceNumber;
                BusNumber = first;
                DeviceNumber = second;
                return;
            }

            match = ChassisSlotAddress.Match(address);
            if (match.Success && short.TryParse(match.Groups[1].Value, out first) && short.TryParse(match.Groups[2].Value, out second))
            {
                AddressType = NumberType.ChassisSlotNumber;
                ChassisNumber = first;
                SlotNumber = second;
            }
        }
        #endregion

        #region process configurations
        public bool HasProcessArgument
        {
            get { return _processConfigurations.Count > 0; }
        }

        /// <summary>The configurations named on the command line, each marked for launch.</summary>
        public Dictionary<string, bool> ProcessConfigurations
        {
            get { return _processConfigurations; }
        }
        #endregion

        private static bool IsSwitch(string arg, string name)
        {
            return string.Equals(arg, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
