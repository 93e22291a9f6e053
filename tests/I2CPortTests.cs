/*
 * Tests the I2C ports as they run in this process: an ADC2485 reads the bytes the test writes to
 * the file I2C38, and two Probe ports on slots 2 and 3 share one bus. The final null check needs
 * every other port closed, which is why the orderer runs these tests first.
 */
using System;
using System.IO;
using HWModules;
using Microsoft.SPOT.Hardware;
using Xunit;

namespace Tests
{
    public class I2CPortTests
    {
        private sealed class Probe : I2CPortBase
        {
            public Probe(int slot) : base(new I2CDevice.Configuration(40, 100), slot) { }

            public static I2CDevice Bus
            {
                get { return G400I2C; }
            }
        }

        private static bool SlotEnabled(int slot)
        {
            return new InputPort(MotherBoard.I2CEnablePins[slot], false, Port.ResistorMode.PullDown).Read();
        }

        public I2CPortTests()
        {
            // Touching Rig runs its static constructor, which moves into the temporary folder and
            // starts the devices.
            Assert.NotNull(Rig.Devices);
        }

        [Fact]
        public void ReadValueChecksAndReordersTheFourBytes()
        {
            ADC2485 adc = new ADC2485(new I2CDevice.Configuration(38, 100), 6);
            try
            {
                // Bytes 40 12 34 56 give 0x40123456, first byte most significant; a two-byte
                // reply, a first byte of 0xC0 or no file each give Int32.MaxValue.
                File.WriteAllBytes("I2C38", new byte[] { 0x40, 0x12, 0x34, 0x56 });
                Assert.Equal(0x40123456, adc.readValue());
                File.WriteAllBytes("I2C38", new byte[] { 0x41, 0x00 });
                Assert.Equal(Int32.MaxValue, adc.readValue());
                File.WriteAllBytes("I2C38", new byte[] { 0xC0, 0x12, 0x34, 0x56 });
                Assert.Equal(Int32.MaxValue, adc.readValue());
                File.Delete("I2C38");
                Assert.Equal(Int32.MaxValue, adc.readValue());
                Assert.Contains("Error executing 2485 Transaction", Rig.Log);
            }
            finally
            {
                // Disposed even on failure, so this port is not still open when the other test
                // expects the bus gone.
                adc.Dispose();
            }
        }

        [Fact]
        public void PortsEnableIsolateAndReleaseTheBusAfterTheLast()
        {
            Probe first = new Probe(2);
            Probe second = new Probe(3);
            Assert.True(SlotEnabled(2) && SlotEnabled(3));

            first.IsolatePort();
            Assert.True(SlotEnabled(2));
            Assert.False(SlotEnabled(3));
            first.UnisolatePort();
            Assert.True(SlotEnabled(3));

            I2CDevice bus = Probe.Bus;
            first.Dispose();
            // The bus outlives the first Dispose while the second port holds it, and is null only
            // after the last.
            Assert.Same(bus, Probe.Bus);
            second.Dispose();
            Assert.Null(Probe.Bus);
        }
    }
}
