/*
 * Moves a bellows by driving a pump motor and a motherboard valve, reads the bellows position
 * through an I2C ADC, and runs a PID loop that turns a platform velocity error into a pump jog
 * velocity. One shared instance owns the ADC and the serial motor driver, and init should run
 * before any motion so the driver is initialised, the motor stopped and the valve closed. Every
 * jog command goes through increaseBuoyancy or decreaseBuoyancy, which open the valve when needed
 * and set the direction flags that moveBellowsInsideLimits and stopMotor keep in step. PID gains
 * and controller state are static fields of PlatVel, so calcPIDConstants, resetPVPID and
 * PIDPlatformVelocity all act on one shared state that carries over between calls.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;
using System.Threading;
using System.Text;
using SWModules;

namespace HWModules
{
    public sealed class BuoyancyEngine
    {
        /// <summary>
        /// Used only by the MTS conversion, where it scales the sensor's 4.8 V span to this stroke
        /// length.
        /// </summary>
        private const double sensorLength = 250.1; // in mm; MTS expected return range (stroke length)

        // general CPR
        public const double COUNTSperREV = 8192;

        private MotherBoard mb; // needed for monitoring the inputs        
        private ADC2485 bellowsPositionADC;                
        private ElmoTwitter pumpMotor;
        /// <summary>
        /// One buffer shared by every method and instance; each user clears it before appending, so
        /// a message stays valid only until the next caller clears it.
        /// </summary>
        public static StringBuilder sbTemp = new StringBuilder(128);

        /// <summary>
        /// The three flags are set together by stopMotor, increaseBuoyancy and decreaseBuoyancy, so
        /// at most one direction flag is true after any of them.
        /// </summary>
        public bool motorStopped = false;
        public bool increasingBuoyancy = false;
        public bool decreasingBuoyancy = false;

        /// <summary>
        /// Jog magnitudes in counts per second; increaseBuoyancy and decreaseBuoyancy take the
        /// absolute value and apply their own sign.
        /// </summary>
        static int exerciseBellowsJV = 30000;
        static int moveBellowsInsideLimitsJV = 30000;

        private BuoyancyEngine()
        {
            mb = MotherBoard.Instance;
            bellowsPositionADC = new ADC2485(new I2CDevice.Configuration(38, 100), 6);
            pumpMotor = new ElmoTwitter("PumpMotor", "COM2", 115200, System.IO.Ports.Parity.None, 8,
                System.IO.Ports.StopBits.One, 5000, 20, false, 0x3b, 0x3b);
        }
        
        private static BuoyancyEngine instance;
        /// <summary>
        /// Created on first access and reused afterwards, so the ADC and serial port are opened
        /// once.
        /// </summary>
        public static BuoyancyEngine Instance
        {
            get
            {
                instance = instance ?? new BuoyancyEngine();
                return instance;
            }
        }
        
        public static double IB
        {
            get { return _ib; }
            private set { _ib = value; }
        }
        public static double OB
        {
            get { return _ob; }
            private set { _ob = value; }
        }

        /// <summary>
        /// Stopping the motor before closing the valve keeps the pump from running against a closed
        /// valve during start-up.
        /// </summary>
        public void init()
        {
            IB = 0.75;
            OB = 2;
            pumpMotor.init();
            stopMotor();
            closeMV();
        }

        /// <summary>
        /// Holds the gains, the sample period and the running state of the velocity PID as statics,
        /// so there is a single controller shared by all callers.
        /// </summary>
        public struct PlatVel
        {
            /// <summary>
            /// Controller gain
            /// </summary>
            public const double K = 352;
            /// <summary>
            /// Integrator time constant
            /// </summary>
            public const double Ti = 50000;
            /// <summary>
            /// Derivative time constant
            /// </summary>
            public const double Td = 44;
            /// <summary>
            /// Derivative filter coefficient
            /// </summary>
            public const double Tf = 10;
            /// <summary>
            /// Back calc constant
            /// </summary>
            public const double Tt = 100;
            /// <summary>
            /// Proportional constant
            /// </summary>
            public const double B = 1;

            /// <summary>
            /// Limits on the controller output u; when v falls outside them, the back-calculation
            /// term p5·(u − v) pulls the integrator back.
            /// </summary>
            public const double uLow = -41.666666666666664;
            public const double uHigh = 41.666666666666664;

            /// <summary>
            /// Sample period for controller
            /// </summary>
            public static double h = 3;

            // constants used for calculation speed
            public static double den = 100 + 2 * h * Tf + 2 * h * h;
            /// <summary>
            /// With the initial h = 3: den = 100 + 60 + 18 = 178, p1 ≈ 0.562, p2 ≈ 0.101, p3 =
            /// 0.02112, p4 ≈ 5162.7 and p5 = 0.03.
            /// </summary>
            public static double p1 = 100 / den;
            public static double p2 = 2 * h * h / den;
            public static double p3 = K * h / Ti;
            public static double p4 = K * Td / h;
            public static double p5 = h / Tt;

            // Values for the controller
            public static double I = 0;
            /// <summary>
            /// y1 is the filtered measured velocity and y2 is its change per sample; both carry
            /// over between calls.
            /// </summary>
            public static double y1 = 0;
            public static double y2 = 0;
            public static double v = 0;
            public static double u = 0;

            public static int uCPS = 0;
        }

        public struct PIDLogValues
        {
            public double setPoint;
            public double PV;
            public double y1;
            public double y2;
            public double I;
            public double v;
            public double u;
            public double uCPS;
            public double h;
        }

        /// <summary>
        /// A single shared snapshot; the method returns it by value, so callers get a copy of it.
        /// </summary>
        static PIDLogValues BCPIDLogValues;

        /// <summary>
        /// Updated only by openMV and closeMV; isValveOpen asks the motherboard instead of reading
        /// this field.
        /// </summary>
        public static bool valveOpen = false;
        #region Properties

        private static double _ib;
        private static double _ob;
        private double _bellowsPosition;

        public double bellowsPosition
        {
            get { return _bellowsPosition; }
            private set { _bellowsPosition = value; }
        }

        /// <summary>
        /// If the ADC returns int.MaxValue the stored position is left as it was and returned
        /// again.
        /// </summary>
        public double getBellowsPositionMTS()
        {
            int ADCValue = 0;
            double volts = double.NaN;
            double dist = double.NaN;
            ADCValue = bellowsPositionADC.readValue();   // Get the value

            if (ADCValue != int.MaxValue)
            {
                // Flipping the top bit converts the ADC's offset-binary reading into a signed
                // two's-complement value.
                ADCValue = ADCValue ^ Int32.MinValue;     // Convert to signed
                volts = (float)(ADCValue);                // Convert to float
                // For a raw value of 0, dist = 2.5, and the position becomes (2.5 − 0.1) × 250.1 /
                // 4.8 ≈ 125.05 mm.
                dist = 2.5 + 5 * volts / 2147483648.0;
                bellowsPosition = (dist - 0.1) * (sensorLength / 4.8);  // Maximum sensor length is 250.1mm
            }

            // The log runs whether or not the reading succeeded, so a failed read logs the
            // previous position.
            if (missionConfig.verbosityLevel > 5)
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now,
                EngrLogger.ColumnNums.state, SWModules.SV.CurrentState, EngrLogger.ColumnNums.comment, "Bellows Position",
                EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
            return bellowsPosition;
        }

        /// <summary>
        /// Unlike the MTS version, this one logs only when the read succeeds; a result of
        /// int.MaxValue leaves the stored position unchanged.
        /// </summary>
        public double getBellowsPositionStringPot()
        {
            int ADCValue = 0;
            double volts = double.NaN;
            double dist = double.NaN;
            ADCValue = bellowsPositionADC.readValue();// Get the value
            if (ADCValue != int.MaxValue)
            {
                ADCValue = ADCValue ^ Int32.MinValue;     // Convert to signed
                volts = (float)(ADCValue);                // Convert to float
                dist = 5 * volts / 2147483648.0;
                // For a raw value of 0, dist = 0 and the position becomes 2.5 × 100 = 250.
                bellowsPosition = (dist + 2.5) * 100.0;
                if (missionConfig.verbosityLevel > 5)
                    EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now,
                EngrLogger.ColumnNums.state, SWModules.SV.CurrentState, EngrLogger.ColumnNums.comment, "Bellows Position",
                EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
            }
            return bellowsPosition;
        }
        #endregion

        #region Log and Reports
        // Public functions
        public void processMessage(QRecord qRecord)
        {
            // Don't need this function
        }
        #endregion

        /// <summary>
        /// Clearing both direction flags lets the next moveBellowsInsideLimits call issue a fresh
        /// jog command.
        /// </summary>
        public void stopMotor()
        {
            pumpMotor.stopMotor();
            increasingBuoyancy = false;
            decreasingBuoyancy = false;
            motorStopped = true;
        }

        /// <summary>
        /// Runs the pump one way for about 20 s, sampling the position every 2 s, and then the
        /// other way for about 20 s; it blocks the calling thread throughout and always returns 1.
        /// </summary>
        public int exerciseBellows()
        {
            double bellowsPosition = double.NaN;

            sbTemp.Clear();
            sbTemp.Append("Increasing bellows position");
            Thread.Sleep(1000);
            decreaseBuoyancy(exerciseBellowsJV);
            for (int i = 0; i < 10; i++ )
            {
                bellowsPosition = getBellowsPositionStringPot();
                EngrLogger.writeToColumns(
                    EngrLogger.ColumnNums.dateTime, System.DateTime.Now,
                    EngrLogger.ColumnNums.state, SWModules.SV.CurrentState,
                    EngrLogger.ColumnNums.comment, sbTemp,
                    EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
                Thread.Sleep(2000);
            }
            // Calling the driver directly leaves decreasingBuoyancy set; the increaseBuoyancy call
            // that follows resets the flags.
            pumpMotor.stopMotor();
            Thread.Sleep(200);
            sbTemp.Clear();
            sbTemp.Append("Decreasing bellows position");
            increaseBuoyancy(exerciseBellowsJV);
            for (int i = 0; i < 10; i++)
            {
                bellowsPosition = getBellowsPositionStringPot();
                EngrLogger.writeToColumns(
                    EngrLogger.ColumnNums.dateTime, System.DateTime.Now,
                    EngrLogger.ColumnNums.state, SWModules.SV.CurrentState,
                    EngrLogger.ColumnNums.comment, sbTemp,
                    EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
                Thread.Sleep(2000);
            }
            // Leaves the valve open; stopMotorAndCloseValve is the method that also closes it.
            stopMotor();
            return 1;
        }

        /// <summary>
        /// Returns 0 while a correction is under way and 1 once the position lies within 76 to 257;
        /// the direction flags stop a repeated call from resending the same jog.
        /// </summary>
        public int moveBellowsInsideLimits()
        {
            bellowsPosition = getBellowsPositionStringPot();
            if (bellowsPosition > 257)
            {
                sbTemp.Clear();
                sbTemp.Append("Inner bellows exceeds upper limit, decreasing bellows position");
                EngrLogger.writeToColumns(sbTemp);
                if (!increasingBuoyancy)
                    increaseBuoyancy(moveBellowsInsideLimitsJV);
                return 0;
            }
            else if (bellowsPosition < 76)
            {
                sbTemp.Clear();
                sbTemp.Append("Inner bellows below lower limit, increasing bellows position");
                EngrLogger.writeToColumns(sbTemp);
                if (!decreasingBuoyancy)
                    decreaseBuoyancy(moveBellowsInsideLimitsJV);
                return 0;
            }
            else
            {
                stopMotor();
                sbTemp.Clear();
                sbTemp.Append("Bellows inside limits");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return 1;
            }
        }

        /// <summary>
        /// Refuses to run when SV.BellowsAtLowerLimit is set. Otherwise it opens the valve if it is
        /// shut and waits 1.5 s before sending a positive jog velocity.
        /// </summary>
        public bool increaseBuoyancy(int jogVelocityCPS)
        {
            if (!SV.BellowsAtLowerLimit)
            {
                if (!isValveOpen())
                {
                    openMV();
                    Thread.Sleep(1500);
                }
                pumpMotor.sendJV(Math.Abs(jogVelocityCPS));
                motorStopped = false;
                increasingBuoyancy = true;
                decreasingBuoyancy = false;
                return true;
            }
            else
            {
                EngrLogger.writeToColumns("ERROR: Elmo.increasingBuoyancy: Bellows at lower limit");
                return false;
            }
        }

        /// <summary>
        /// Mirrors increaseBuoyancy: it is blocked by SV.BellowsAtUpperLimit and always sends a
        /// negative jog, whatever sign the argument has.
        /// </summary>
        public bool decreaseBuoyancy(int jogVelocityCPS)
        {

            if (!SV.BellowsAtUpperLimit)
            {
                if (!isValveOpen())
                {
                    openMV();
                    Thread.Sleep(1500);
                }
                pumpMotor.sendJV(-1 * Math.Abs(jogVelocityCPS));
                motorStopped = false;
                decreasingBuoyancy = true;
                increasingBuoyancy = false;
                return true;
            }
            else
            {
                EngrLogger.writeToColumns("ERROR: Elmo.decreaseBuoyancy: Bellows at uppper limit");
                return false;
            }
        }

        /// <summary>
        /// Reports the valve as open when the motherboard's opened status is false.
        /// </summary>
        public bool isValveOpen()
        {
            return !mb.getMVOpenedStatus();
        }

        public void openMV()
        {
            EngrLogger.writeToColumns("Starting valve open");
            mb.openMV();
            valveOpen = true;
        }

        public void closeMV()
        {
            EngrLogger.writeToColumns("Starting valve close");
            mb.closeMV();
            valveOpen = false;
        }

        /// <summary>
        /// The 500 ms pause separates the motor stop from the valve closing.
        /// </summary>
        public int stopMotorAndCloseValve()
        {
            stopMotor();
            Thread.Sleep(500);
            closeMV();
            return 0;
        }

        /// <summary>
        /// Sends a status request to the driver and returns 1 whatever the result; no reply is read
        /// here.
        /// </summary>
        public int getMotorStatus()
        {
            pumpMotor.sendSR();
            return 1;
        }

        /// <summary>
        /// Initializes and resets all PID values needed for calculations
        /// </summary>
        public void resetPVPID()
        {
            BuoyancyEngine.PlatVel.I = 0;
            BuoyancyEngine.PlatVel.y1 = 0;
            BuoyancyEngine.PlatVel.y2 = 0;
            BuoyancyEngine.PlatVel.v = 0;
            BuoyancyEngine.PlatVel.u = 0;
            BuoyancyEngine.PlatVel.uCPS = 0;
        }

        /// <summary>
        /// With h = 3000: den = 18,060,100, p1 ≈ 5.5e-6, p2 ≈ 0.99667, p3 = 21.12, p4 ≈ 5.163 and
        /// p5 = 30. The controller state is then cleared so old values do not mix with the new
        /// gains.
        /// </summary>
        public void calcPIDConstants()
        {
            BuoyancyEngine.PlatVel.h = 3000;
            BuoyancyEngine.PlatVel.den = 100 + 2 * PlatVel.h * PlatVel.Tf + 2 * PlatVel.h * PlatVel.h;
            BuoyancyEngine.PlatVel.p1 = 100 / PlatVel.den;
            BuoyancyEngine.PlatVel.p2 = 2 * PlatVel.h * PlatVel.h / PlatVel.den;
            BuoyancyEngine.PlatVel.p3 = PlatVel.K * PlatVel.h / PlatVel.Ti;
            BuoyancyEngine.PlatVel.p4 = PlatVel.K * PlatVel.Td / PlatVel.h;
            BuoyancyEngine.PlatVel.p5 = PlatVel.h / PlatVel.Tt;
            resetPVPID();
            sbTemp.Clear();
            sbTemp.Append("Calculated new PID Constant, h = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.h.ToString());            
            EngrLogger.writeToColumns(sbTemp);
        }

        /// <summary>
        /// Implements the PID controller to determine necessary power on the pump to maintain a desired platform velocity
        /// </summary>
        /// <param name="velocitySetPoint"></param>
        /// <param name="currentPlatVel"></param>
        /// <returns></returns>
        public PIDLogValues PIDPlatformVelocity(double velocitySetPoint, double currentPlatVel)
        {
            // h is refreshed here only for logging; p1 to p5 keep the values from the static
            // initialisers or from the last calcPIDConstants call.
            BuoyancyEngine.PlatVel.h = SWModules.SV.CtdSamplePeriod;
            // Second-order filter of the measured velocity: y2 mixes its previous value with the
            // gap between the new sample and y1, and y1 then moves by y2.
            BuoyancyEngine.PlatVel.y2 = BuoyancyEngine.PlatVel.p1 * BuoyancyEngine.PlatVel.y2 + BuoyancyEngine.PlatVel.p2 * (currentPlatVel - BuoyancyEngine.PlatVel.y1);
            BuoyancyEngine.PlatVel.y1 = BuoyancyEngine.PlatVel.y1 + BuoyancyEngine.PlatVel.y2;
            BuoyancyEngine.PlatVel.v = BuoyancyEngine.PlatVel.K * (BuoyancyEngine.PlatVel.B * velocitySetPoint - BuoyancyEngine.PlatVel.y1) - BuoyancyEngine.PlatVel.p4 * BuoyancyEngine.PlatVel.y2 + BuoyancyEngine.PlatVel.I;
            if (BuoyancyEngine.PlatVel.v < BuoyancyEngine.PlatVel.uLow)
                BuoyancyEngine.PlatVel.u = BuoyancyEngine.PlatVel.uLow;
            else if (BuoyancyEngine.PlatVel.v > BuoyancyEngine.PlatVel.uHigh)
                BuoyancyEngine.PlatVel.u = BuoyancyEngine.PlatVel.uHigh;
            else
                BuoyancyEngine.PlatVel.u = BuoyancyEngine.PlatVel.v;

            // The integrator is updated after the output is computed, so it first affects v on the
            // next call; the p5 term takes out windup when clamping occurred.
            BuoyancyEngine.PlatVel.I = BuoyancyEngine.PlatVel.I + BuoyancyEngine.PlatVel.p3 * (velocitySetPoint - BuoyancyEngine.PlatVel.y1) + BuoyancyEngine.PlatVel.p5 * (BuoyancyEngine.PlatVel.u - BuoyancyEngine.PlatVel.v);

            // The cast truncates toward zero, so any |u| below 1/8192 gives 0.
            BuoyancyEngine.PlatVel.uCPS = (int)(BuoyancyEngine.PlatVel.u * BuoyancyEngine.COUNTSperREV);

            // A zero output goes to increaseBuoyancy, which sends a jog of 0 and marks the motor
            // as running. A negative output goes to decreaseBuoyancy, and either call can be
            // refused at a bellows limit.
            if (BuoyancyEngine.PlatVel.uCPS >= 0) 
            {
                increaseBuoyancy(BuoyancyEngine.PlatVel.uCPS);
            } else 
            {
                decreaseBuoyancy(BuoyancyEngine.PlatVel.uCPS);
            }

            BCPIDLogValues.I = BuoyancyEngine.PlatVel.I;
            BCPIDLogValues.PV = currentPlatVel;
            BCPIDLogValues.setPoint = velocitySetPoint;
            BCPIDLogValues.u = BuoyancyEngine.PlatVel.u;
            BCPIDLogValues.uCPS = BuoyancyEngine.PlatVel.uCPS;
            BCPIDLogValues.v = BuoyancyEngine.PlatVel.v;
            BCPIDLogValues.y1 = BuoyancyEngine.PlatVel.y1;
            BCPIDLogValues.y2 = BuoyancyEngine.PlatVel.y2;
            BCPIDLogValues.h = BuoyancyEngine.PlatVel.h;

            return BCPIDLogValues;
        }
    }
}
