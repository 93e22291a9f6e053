/*
 * Drives the optode over COM6: the class fixture starts it once and keeps the bytes it sent, each
 * test clears COM6, and replies written on the device end are followed through the program's loop
 * into the engineering log, the science log and the response flags.
 */
using System.IO;
using System.Text;
using HWModules;
using SWModules;
using Xunit;

namespace Tests
{
    public sealed class OptodeStarted
    {
        public readonly string InitBytes;

        /// <summary>
        /// Runs once for the class; it waits until the last init command has arrived before keeping
        /// everything received.
        /// </summary>
        public OptodeStarted()
        {
            Rig.Devices.Clear("COM6");
            Optode1.Instance.init();
            Assert.True(Rig.Devices.WaitFor("COM6", "AirSaturation(no)\r\n"));
            InitBytes = Rig.Devices.Received("COM6");
        }
    }

    public class OptodeTests : IClassFixture<OptodeStarted>
    {
        private readonly OptodeStarted optode;

        public OptodeTests(OptodeStarted optode)
        {
            this.optode = optode;
            // Cleared per test, so the commands each test sees are only its own.
            Rig.Devices.Clear("COM6");
        }

        private static void OptodeSends(string line)
        {
            Rig.Devices.Write("COM6", line + "\r\n");
            // The log line has the reply's tabs as commas and a trailing comma; the loop is pumped
            // until it appears.
            string logged = "Optode Message,0," + line.Replace('\t', ',') + ",";
            Assert.True(Rig.Pump(() => Rig.Log.Contains(logged)), line);
        }

        [Fact]
        public void InitDoSampleAndGetAllSendTheirCommands()
        {
            Assert.Equal("\rSet Passkey(1)\r\nSet Enable Text(no)\r\nSet Enable AirSaturation(no)\r\n", optode.InitBytes);
            Optode1.Instance.doSample();
            Assert.True(Rig.Devices.WaitFor("COM6", "\rDo Sample\r\n"));
            Optode1.Instance.getAll();
            // The joined text checks order too: Do Sample, then get all, with nothing between.
            Assert.True(Rig.Devices.WaitFor("COM6", "\rDo Sample\r\n\rget all\r\n"));
        }

        [Fact]
        public void RepliesReachTheEngineeringLogAndTheScienceLogWhileSampling()
        {
            OptodeSends("4330\t101\t7.5");
            // While samplingInstruments is false, a reply must not reach SCI.TXT.
            Assert.False(File.Exists("SD/SCI.TXT") && File.ReadAllText("SD/SCI.TXT").Contains("4330,101"));
            SciLogger.samplingInstruments = true;
            try
            {
                OptodeSends("4330\t102\t7.5");
            }
            finally
            {
                // Reset in finally, so later tests see replies outside sampling even if this one
                // fails.
                SciLogger.samplingInstruments = false;
            }
            Assert.Contains(",Optode,4330,102,7.5", File.ReadAllText("SD/SCI.TXT"));
        }

        [Fact]
        public void GotResponseOnlyWhenTheExpectedBytesCome()
        {
            Encoding.UTF8.GetBytes("Oxygen").CopyTo(Aandera4330Optode.expectedResponse, 0);
            Aandera4330Optode.expectedResponseLength = 6;
            Aandera4330Optode.gotResponse = false;
            Aandera4330Optode.waitingForResponse = true;
            try
            {
                OptodeSends("MEASUREMENT\t4330\t102");
                // The first reply lacks "Oxygen", the six expected bytes, so gotResponse stays
                // false until the second.
                Assert.False(Aandera4330Optode.gotResponse);
                OptodeSends("MEASUREMENT\tOxygen\t231.5");
                Assert.True(Aandera4330Optode.gotResponse);
            }
            finally
            {
                Aandera4330Optode.waitingForResponse = false;
            }
        }
    }
}
