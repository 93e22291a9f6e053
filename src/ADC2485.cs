/*
 * Reads one 32-bit sample from an I2C converter on a motherboard slot, using the shared bus and
 * lock of I2CPortBase. Each readValue call builds a two-step transaction, a one-byte mode write
 * then a four-byte read, and runs it through Execute. The raw bytes are checked and then reversed
 * into a separate buffer before being turned into the result. Any failure returns Int32.MaxValue.
 * All buffers are static, so every instance shares them.
 */
using System;
using HWModules;
using Microsoft.SPOT.Hardware;
using GHI.Utilities;
using Microsoft.SPOT;
using System.Threading;
namespace HWModules
{
    public class ADC2485 : I2CPortBase
    {
        // Data Members

        static I2CDevice.I2CTransaction[] xActions2485 = new I2CDevice.I2CTransaction[2];
        static byte[] sampleBytes = new byte[4];

        static byte[] convertBytes = new byte[4];
        static byte[] mode0 = new byte[] { 0 };     // sigle ended, 2 lines , LSB first
        static byte[] mode4 = new byte[] { 4 };     // sigle ended, 2 lines , MSB first
        static int xActionReturn = 0;
        static int value = Int32.MaxValue;


        public ADC2485(I2CDevice.Configuration config, int slotNumber) : base(config, slotNumber)
        {

        }
        public Int32 readValue()
        {
            // The transactions are rebuilt on every call and wrap the static buffers, so the read
            // fills sampleBytes in place.
            xActions2485[0] = CreateWriteTransaction(mode4);
            xActions2485[1] = CreateReadTransaction(sampleBytes);
            // Every call waits 200 ms before touching the bus, so a reading always takes at least
            // that long.
            Thread.Sleep(200);

            xActionReturn = Execute(xActions2485, 1000);

            // Fewer bytes than the write and the four-byte read leave stale bytes in sampleBytes.
            // Int32.MaxValue marks every failed read.
            if (xActionReturn < mode4.Length + sampleBytes.Length) // not every byte transferred
            {

                EngrLogger.writeToColumns("Error executing 2485 Transaction = " + xActionReturn);
                return Int32.MaxValue;
            }

            // The first byte must lie in 64..191: 63 or 192 fails, while 64 and 191 pass.
            if ((sampleBytes[0] >= 192) || (sampleBytes[0] < 64))
            {
                EngrLogger.writeToColumns("2485 Sample out of range");
                return Int32.MaxValue;
            }


            // The four bytes go into convertBytes in reverse order. sampleBytes[0], just
            // range-checked, lands in convertBytes[3].
            convertBytes[0] = sampleBytes[3];
            convertBytes[1] = sampleBytes[2];
            convertBytes[2] = sampleBytes[1];
            convertBytes[3] = sampleBytes[0];
            value = Arrays.ExtractInt32(convertBytes, 0);


            return value;

        }
    }
}
