// Stand-in for the TRx (VXT transceiver) secure storage library
// (Agilent.ModularInstruments.TRxModule.Security.SecureStorage). A stand-in: there is no transceiver
// hardware here. Not simulated, none is found; simulated, there is one transceiver per model number
// in ModuleUtility.SimulateModelNumbers, kept in memory for the process. WriteOptions does not
// check its authorization code: the maker's key is not available, so the stand-in just stores.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    #region Discovery

    /// <summary>
    /// Finds the installed transceivers.
    /// </summary>
    public static class ModuleUtility
    {
        private static readonly object _lock = new object();
        private static List<string> _models = new List<string>();
        private static List<Transceiver> _transceivers = new List<Transceiver>();

        /// <summary>Whether the transceivers are simulated.</summary>
        public static bool Simulated { get; set; }

        /// <summary>Model numbers of the simulated transceivers, one transceiver each.</summary>
        public static List<string> SimulateModelNumbers { get; set; }

        /// <summary>
        /// Gives the installed transceivers; returns an error code (0: no error).
        /// </summary>
        /// <param name="modules">The transceivers found.</param>
        /// <param name="refresh">Unused: the stand-in has nothing to scan again.</param>
        public static int GetSupportedModelList(out List<Transceiver> modules, bool refresh)
        {
            modules = GetSupportedModelList();
            return 0;
        }

        /// <summary>
        /// Gives the installed transceivers (the same objects while the simulated models stay).
        /// </summary>
        public static List<Transceiver> GetSupportedModelList()
        {
            if (!Simulated)
            {
                return new List<Transceiver>();
            }
            lock (_lock)
            {
                List<string> models = SimulateModelNumbers ?? new List<string>();
                if (!models.SequenceEqual(_models))
                {
                    _models = new List<string>(models);
                    _transceivers = models.Select((model, index) => new Transceiver(model, index)).ToList();
                }
                return new List<Transceiver>(_transceivers);
            }
        }
    }

    #endregion

    #region Transceiver

    /// <summary>
    /// One simulated transceiver in chassis 1.
    /// </summary>
    public sealed class Transceiver
    {
        private byte[] _options = new byte[0];

        internal Transceiver(string modelNumber, int index)
        {
            ModelNumber = modelNumber;
            SerialNumber = string.Format("SIM{0:D7}", index + 1);
            Slot = index + 2;
            BusNum = (short)(index + 10);
            PXIAddress = string.Format("PXI0::CHASSIS1::SLOT{0}::FUNC0::INSTR", Slot);
            ChallengeCode = (uint)(index + 1);
        }

        /// <summary>Model number.</summary>
        public string ModelNumber { get; }
        /// <summary>Serial number.</summary>
        public string SerialNumber { get; }
        /// <summary>Slot in the chassis.</summary>
        public int Slot { get; }
        /// <summary>Chassis number.</summary>
        public short ChassisNum { get { return 1; } }
        /// <summary>PCI bus number.</summary>
        public short BusNum { get; }
        /// <summary>PCI device number.</summary>
        public short DeviceNum { get { return 0; } }
        /// <summary>VISA address.</summary>
        public string PXIAddress { get; }
        /// <summary>Configuration name (none is stored).</summary>
        public string ConfigName { get { return string.Empty; } }
        /// <summary>Challenge code for authorization codes.</summary>
        public uint ChallengeCode { get; }
        /// <summary>Stored options: their codes in ASCII, comma separated.</summary>
        public byte[] OptionsInBytes { get { return _options; } }

        /// <summary>Stores the options.</summary>
        public bool WriteOptions(List<string> options, uint authCode)
        {
            _options = Encoding.ASCII.GetBytes(string.Join(",", options));
            return true;
        }

        /// <summary>Removes every stored option.</summary>
        public bool ClearAllOptions()
        {
            _options = new byte[0];
            return true;
        }

        /// <summary>Sets the front panel LED status (there is no LED here).</summary>
        public bool SetLEDStatus(int status)
        {
            return true;
        }
    }

    #endregion
}
