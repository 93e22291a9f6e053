/*
 * Runs the built program in its own temporary folder with its own devices, waits for its console
 * output, sends $EXIT and expects exit within 30 seconds with exactly "MO=1;ST;" sent to the pump.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartsTheDevicesAndEndsOnExit()
        {
            string folder = Directory.CreateTempSubdirectory("cpf").FullName;
            using Devices devices = new Devices(folder);
            using Process program = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Firmware.dll")) { WorkingDirectory = folder });
            try
            {
                Assert.True(devices.WaitFor("COM4", "Sending Optode Wakeup"));
                devices.Write("COM4", "$EXIT\r\n");
                Assert.True(program.WaitForExit(30000));
                Assert.Equal("MO=1;ST;", devices.Received("COM2"));
            }
            finally
            {
                // Kills the program if an assert failed before it exited.
                if (!program.HasExited) program.Kill();
            }
        }
    }
}
