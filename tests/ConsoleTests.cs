using System;
using System.IO;
using System.Text;
using GHI.Processor;
using HWModules;
using SWModules;
using Xunit;

namespace Tests
{
    public class ConsoleTests
    {
        public ConsoleTests()
        {
            // Clears earlier output so WaitFor sees only this test's replies.
            Rig.Devices.Clear("COM4");
        }

        [Fact]
        public void MaxProfilesReachesTheCommandThroughTheQueue()
        {
            Rig.Command("$MAXPROFILES,20");
            Assert.Equal(20, SV.MaxProfiles);
            // 500 and "x" are both rejected, and 20 stays.
            Rig.Command("$MAXPROFILES,500");
            Rig.Command("$MAXPROFILES,x");
            Assert.Equal(20, SV.MaxProfiles);
            Assert.Contains("MaxProfiles value out of range", Rig.Log);
            Assert.True(Rig.Devices.WaitFor("COM4", "Setting Max Number of Profiles to: 20"));
        }

        [Fact]
        public void CommandsWithAValueKeepToTheirRanges()
        {
            // Each second value is out of range and is ignored: 120 hours, park time 0 and
            // pressure 300.
            Rig.Command("$MISSIONTIMEOUT,5");
            Rig.Command("$MISSIONTIMEOUT,120");
            Assert.Equal(TimeSpan.FromHours(5), SV.MissionTimeoutTS);
            Rig.Command("$PARKTIME,30");
            Rig.Command("$PARKTIME,0");
            Assert.Equal(TimeSpan.FromMinutes(30), Mission.descendTable[0].parkTime);
            Rig.Command("$PARKPRESSURE,60");
            Rig.Command("$PARKPRESSURE,300");
            Assert.Equal(60f, Mission.descendTable[0].pressure);
        }

        [Fact]
        public void CommandsWithoutAValue()
        {
            Rig.Command("$GO");
            Assert.True(SV.SurfaceOpsGo);
            Rig.Command("$RECOVERYTRUE");
            Assert.True(SV.RecoveryMode);
            Rig.Command("$RECOVERYFALSE");
            Assert.False(SV.RecoveryMode);
            Rig.Command("$EXIT");
            Assert.Equal(CPFStates.TEST_EXIT, SV.CurrentState);
            // State is shared by every test, so it is put back.
            SV.CurrentState = CPFStates.TEST;

            Rig.Command("$FOO");
            Assert.True(Rig.Devices.WaitFor("COM4", "Invalid command, try again\n"));
            // Sent without "\r". The log shows the command with its last character dropped.
            Rig.Devices.Write("COM4", "$BAR\n");
            Assert.True(Rig.Pump(() => Rig.Log.Contains("Received non-CR terminated Console Command: $BA")));
        }

        [Fact]
        public void GetDirListsTheLogFolderOnTheConsole()
        {
            Rig.Command("$GETDIR");
            // The log folder must hold ENGR0.TXT.
            Assert.True(Rig.Devices.WaitFor("COM4", "ENGR0.TXT "));
        }

        [Fact]
        public void SbdCommandsRunEachCommandOfTheMessage()
        {
            // Sets 10 profiles and a park pressure of 50.
            Rig.Command("$FAKEMTSBD");
            Assert.Equal(10, SV.MaxProfiles);
            Assert.Equal(50f, Mission.descendTable[0].pressure);

            // Commands separated by ';' in one message each run.
            BTConsole.Instance.checkForConsoleCommands(Encoding.UTF8.GetBytes("$RECOVERYTRUE;$PARKTIME,45;"));
            Assert.True(SV.RecoveryMode);
            Assert.Equal(TimeSpan.FromMinutes(45), Mission.descendTable[0].parkTime);
        }

        [Fact]
        public void StartDogKeepsTheWatchdogFed()
        {
            Rig.Command("$STARTDOG");
            Assert.True(Watchdog.Enabled);
            // The six seconds must pass while the watchdog stays enabled.
            System.Threading.Thread.Sleep(6000);
            Assert.Contains("Starting Watchdog", Rig.Log);
        }

        [Fact]
        public void UpEngrUploadsAnExistingLogFile()
        {
            // There is no file 7, so nothing is uploaded. File 0 is uploaded after a 30-second
            // wait, hence the 40000 ms timeout.
            Rig.Command("$UPENGR,7");
            Assert.Contains("No engineering log file 7", Rig.Log);

            Rig.Command("$UPENGR,0");
            Assert.True(Rig.Devices.WaitFor("COM4", "Waiting 30 seconds"));
            Assert.True(Rig.Devices.WaitFor("COM4", "Starting XMODEM whole file upload", 40000));
        }

        [Fact]
        public void EveryLogLineIsACsvLineInTheFileAndOnTheConsole()
        {
            DateTime time = new DateTime(2026, 1, 2, 3, 4, 5);
            // The comment stops at the zero byte, giving "AB". Columns are written in their fixed
            // order, with empty fields between them.
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.bellowsPosition, 12.5, EngrLogger.ColumnNums.comment, new byte[] { 65, 66, 0, 67 }, EngrLogger.ColumnNums.dateTime, time);
            string line = "2026-01-02 03:04:05.000,,AB,,,12.5";
            Assert.Contains(line + Environment.NewLine, Rig.Log);
            Assert.True(Rig.Devices.WaitFor("COM4", line));
        }
    }
}
