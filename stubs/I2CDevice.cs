// Stand-in for the .NET Micro Framework's I2C bus master (Microsoft.SPOT.Hardware.I2CDevice).
// The device at address A answers from the file I2C<A> in the working folder (I2C38 for the
// bellows ADC): a read fills its buffer from the file's bytes. No such file: no device answers.
using System;
using System.IO;

namespace Microsoft.SPOT.Hardware
{
    public class I2CDevice : IDisposable
    {
        public class Configuration
        {
            public readonly ushort Address;
            public readonly int ClockRateKhz;

            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
                ClockRateKhz = clockRateKhz;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;

            protected I2CTransaction(byte[] buffer)
            {
                Buffer = buffer;
            }
        }

        public sealed class I2CReadTransaction : I2CTransaction
        {
            internal I2CReadTransaction(byte[] buffer) : base(buffer) { }
        }

        public sealed class I2CWriteTransaction : I2CTransaction
        {
            internal I2CWriteTransaction(byte[] buffer) : base(buffer) { }
        }

        public Configuration Config;

        public I2CDevice(Configuration config)
        {
            Config = config;
        }

        public static I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            return new I2CReadTransaction(buffer);
        }

        public static I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            return new I2CWriteTransaction(buffer);
        }

        // The number of bytes moved; 0 when no device answers at the configured address.
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            string device = "I2C" + Config.Address;
            if (!File.Exists(device))
                return 0;
            byte[] answer = File.ReadAllBytes(device);
            int moved = 0;
            foreach (I2CTransaction xAction in xActions)
            {
                int count = xAction.Buffer.Length;
                if (xAction is I2CReadTransaction)
                {
                    count = Math.Min(count, answer.Length);
                    Array.Copy(answer, xAction.Buffer, count);
                }
                moved += count;
            }
            return moved;
        }

        public void Dispose()
        {
        }
    }
}
