// Stand-in for the PXI VISA discovery library. A stand-in: there is no VISA and no PXI
// instrument here, so discovery finds nothing and PxiVisaSessions stays null.
namespace Agilent.Sa.Module.Security
{
    /// <summary>
    /// Finds the PXI instruments that VISA knows.
    /// </summary>
    public sealed class PXIVisaDiscovery
    {
        /// <summary>The instruments found; null when none was found.</summary>
        public PxiSession[] PxiVisaSessions { get; }

        /// <summary>Asks VISA for the PXI resources (none here).</summary>
        public void GetPxiResourceStrings()
        {
            // No VISA library here: nothing is found.
        }
    }

    /// <summary>
    /// One PXI instrument found by VISA.
    /// </summary>
    public sealed class PxiSession
    {
        /// <summary>Model name.</summary>
        public string ModelName { get; }
        /// <summary>Chassis number.</summary>
        public short ChassisNumber { get; }
        /// <summary>Slot number.</summary>
        public int SlotNumber { get; }
        /// <summary>PCI bus number.</summary>
        public int BusNumber { get; }
        /// <summary>PCI device number.</summary>
        public int DeviceNumber { get; }
        /// <summary>VISA resource string.</summary>
        public string ResourceString { get; }
    }
}
