/*
 * Feeds arrays of command-line words to CommandLineArguments and checks how each word is classed.
 * A PXI VISA address is parsed into bus and device numbers or chassis and slot numbers. A PXI word
 * that fits neither shape still counts as an address, but of Unknown type. Slash switches set
 * flags, and every other word becomes a configuration to start. No shared state is touched, so the
 * class stays outside the Launcher collection.
 */
using Xunit;

namespace LaunchModularSA.Tests
{
    /// <summary>The command line: a PXI VISA address and the start's switches.</summary>
    public class CommandLineArgumentsTests
    {
        [Fact]
        public void BusDeviceAddressNamesTheModuleByBusAndDevice()
        {
            // The lower-case "pxi0" prefix is accepted. The 5 before the hyphen becomes the bus
            // number and the 0 after it the device number.
            var arguments = new CommandLineArguments(new[] { "pxi0::5-0.1::INSTR" });

            Assert.True(arguments.HasPxiVisaAddress);
            Assert.Equal(CommandLineArguments.NumberType.BusDeviceNumber, arguments.AddressType);
            Assert.Equal(5, arguments.BusNumber);
            Assert.Equal(0, arguments.DeviceNumber);
            // An address on its own does not count as a process argument.
            Assert.False(arguments.HasProcessArgument);
        }

        [Fact]
        public void ChassisSlotAddressNamesTheModuleByChassisAndSlot()
        {
            // CHASSIS2 yields chassis 2 and SLOT7 yields slot 7, with the FUNC0 segment in between
            // tolerated.
            var arguments = new CommandLineArguments(new[] { "PXI0::CHASSIS2::SLOT7::FUNC0::INSTR" });

            Assert.Equal(CommandLineArguments.NumberType.ChassisSlotNumber, arguments.AddressType);
            Assert.Equal(2, arguments.ChassisNumber);
            Assert.Equal(7, arguments.SlotNumber);
        }

        /// <summary>
        /// A bare number with no hyphen is not parsed, and neither is a slot as large as 99999.
        /// Both words are still recognised as PXI addresses.
        /// </summary>
        [Theory]
        [InlineData("PXI0::5::INSTR")]
        [InlineData("PXI0::CHASSIS1::SLOT99999::INSTR")]
        public void OtherPxiWordIsAnUnknownAddress(string word)
        {
            var arguments = new CommandLineArguments(new[] { word });

            Assert.True(arguments.HasPxiVisaAddress);
            Assert.Equal(CommandLineArguments.NumberType.Unknown, arguments.AddressType);
        }

        [Fact]
        public void SwitchesAreRecognisedAndOtherWordsNameConfigurations()
        {
            // /TwiceLaunch is consumed as a switch and not taken as a configuration name, so only
            // the two plain words remain as keys, in the order given.
            var arguments = new CommandLineArguments(new[] { "/auto", "/UpdateConfig", "/TwiceLaunch", "/refresh", "Bench_1", "M9391A_MY1" });

            Assert.True(arguments.AutoLaunch);
            Assert.True(arguments.UpdateConfig);
            Assert.True(arguments.Refresh);
            Assert.False(arguments.HasPxiVisaAddress);
            Assert.Equal(new[] { "Bench_1", "M9391A_MY1" }, arguments.ProcessConfigurations.Keys);
            // Each named configuration is mapped to true.
            Assert.All(arguments.ProcessConfigurations.Values, Assert.True);
        }
    }
}
