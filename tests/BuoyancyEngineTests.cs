using System.IO;
using HWModules;
using Microsoft.SPOT.Hardware;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs init once for the whole class. Init must leave "MO=1;ST;" on COM2.
    /// </summary>
    public sealed class EngineStarted
    {
        public readonly BuoyancyEngine Engine = BuoyancyEngine.Instance;

        public EngineStarted()
        {
            Engine.init();
            Assert.True(Rig.Devices.WaitFor("COM2", "MO=1;ST;"));
        }
    }

    public class BuoyancyEngineTests : IClassFixture<EngineStarted>
    {
        private readonly BuoyancyEngine engine;

        public BuoyancyEngineTests(EngineStarted started)
        {
            engine = started.Engine;
            // Each test starts with the motor stopped and both limit flags cleared. The "ST;" is
            // awaited and then cleared, so each expected COM2 string starts empty.
            Rig.Devices.Clear("COM2");
            engine.stopMotor();
            SV.BellowsAtLowerLimit = false;
            SV.BellowsAtUpperLimit = false;
            Assert.True(Rig.Devices.WaitFor("COM2", "ST;"));
            Rig.Devices.Clear("COM2");
        }

        private static void Adc(byte first)
        {
            // The ADC at address 38 reads these four bytes, and only the first one varies here.
            File.WriteAllBytes("I2C38", new byte[] { first, 0, 0, 0 });
        }

        private static bool ValveDriven
        {
            // Reads the drive pin back to see whether the valve was driven.
            get { return new InputPort(MotherBoard.MVDrivePin, false, Port.ResistorMode.Disabled).Read(); }
        }

        private static string Pump
        {
            get { return Rig.Devices.Received("COM2"); }
        }

        [Fact]
        public void BellowsPositionsFromTheAdcAndAFailedReadKeepsTheLast()
        {
            // 0x80 gives 125.05 from the MTS and 250 from the string pot; 0x84 gives 265.625.
            Adc(0x80);
            Assert.Equal(125.05, engine.getBellowsPositionMTS(), 6);
            Assert.Equal(250, engine.getBellowsPositionStringPot(), 6);
            Adc(0x84);
            Assert.Equal(265.625, engine.getBellowsPositionStringPot(), 6);
            // With the file gone the read fails. Both getters then return the last position, so
            // even the MTS read gives 265.625.
            File.Delete("I2C38");
            Assert.Equal(265.625, engine.getBellowsPositionStringPot(), 6);
            Assert.Equal(265.625, engine.getBellowsPositionMTS(), 6);
        }

        [Fact]
        public void BuoyancyChangesOpenTheValveAndStopAtTheLimits()
        {
            // Closes the valve first, so the open seen below comes from increaseBuoyancy.
            engine.closeMV();
            Assert.True(engine.increaseBuoyancy(1000));
            Assert.True(ValveDriven);
            Assert.True(Rig.Devices.WaitFor("COM2", "JV=1000;BG;"));
            Assert.True(engine.decreaseBuoyancy(1000));
            Assert.True(Rig.Devices.WaitFor("COM2", "JV=1000;BG;JV=-1000;BG;"));

            // At the limits both calls return false and send nothing. The direction flag keeps its
            // last value.
            SV.BellowsAtLowerLimit = true;
            SV.BellowsAtUpperLimit = true;
            Assert.False(engine.increaseBuoyancy(1000));
            Assert.False(engine.decreaseBuoyancy(1000));
            Assert.True(engine.decreasingBuoyancy);
            // Gives a stray command time to arrive before the exact comparison.
            System.Threading.Thread.Sleep(200);
            Assert.Equal("JV=1000;BG;JV=-1000;BG;", Pump);
        }

        [Fact]
        public void MoveBellowsInsideLimitsCorrectsOnlyWhenNotAlreadyCorrecting()
        {
            // 265.625 is above the band, so the first call starts pumping at 30000 and the second
            // sends nothing.
            Adc(0x84);
            Assert.Equal(0, engine.moveBellowsInsideLimits());
            Assert.Equal(0, engine.moveBellowsInsideLimits());
            Assert.True(engine.increasingBuoyancy);
            // 0x50 reverses to -30000. Going back to 0x84 reverses again.
            Adc(0x50);
            Assert.Equal(0, engine.moveBellowsInsideLimits());
            Assert.Equal(0, engine.moveBellowsInsideLimits());
            Assert.True(engine.decreasingBuoyancy);
            Adc(0x84);
            Assert.Equal(0, engine.moveBellowsInsideLimits());
            // 250 is inside the band, so the call returns 1 and stops the motor.
            Adc(0x80);
            Assert.Equal(1, engine.moveBellowsInsideLimits());
            Assert.True(engine.motorStopped);
            Assert.True(Rig.Devices.WaitFor("COM2", "JV=30000;BG;JV=-30000;BG;JV=30000;BG;ST;"));
            Assert.Equal("JV=30000;BG;JV=-30000;BG;JV=30000;BG;ST;", Pump);
        }

        [Fact]
        public void ExerciseBellowsRunsBothWays()
        {
            Adc(0x80);
            // From 250 it runs -30000 then 30000, stopping after each, and logs the position ten
            // times.
            Assert.Equal(1, engine.exerciseBellows());
            Assert.True(Rig.Devices.WaitFor("COM2", "JV=-30000;BG;ST;JV=30000;BG;ST;"));
            Assert.Equal(10, Rig.Count(Rig.Log, "Decreasing bellows position,,,250"));
        }

        [Fact]
        public void StopMotorAndCloseValveAndMotorStatus()
        {
            engine.openMV();
            // Returns 0, and getMotorStatus returns 1 after sending "SR;".
            Assert.Equal(0, engine.stopMotorAndCloseValve());
            Assert.False(ValveDriven);
            Assert.True(engine.motorStopped);
            Assert.Equal(1, engine.getMotorStatus());
            Assert.True(Rig.Devices.WaitFor("COM2", "ST;SR;"));
        }

        [Fact]
        public void PidSaturatesAndPicksThePumpDirection()
        {
            // The constants are recomputed before each call. An error of 1 or -1 saturates at
            // ±341333, and its sign picks the pump direction.
            engine.calcPIDConstants();
            Assert.Equal(341333, engine.PIDPlatformVelocity(1, 0).uCPS);
            Assert.True(engine.increasingBuoyancy);
            engine.calcPIDConstants();
            Assert.Equal(-341333, engine.PIDPlatformVelocity(-1, 0).uCPS);
            Assert.True(engine.decreasingBuoyancy);
            Assert.True(Rig.Devices.WaitFor("COM2", "JV=341333;BG;JV=-341333;BG;"));
        }
    }
}
