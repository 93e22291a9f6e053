using System;

namespace SWModules
{
    /// <summary>
    /// The state variables shared by the firmware's modules.
    /// </summary>
    public static class SV
    {
        public static double Pressure = 0.0;
        public static bool UploadEngrFile = false;
        public static int MaxProfiles = 0;
        public static TimeSpan MissionTimeoutTS = TimeSpan.Zero;
        public static bool MissionTimedOut = false;
        public static bool SurfaceOpsGo = false;
        public static bool RecoveryMode = false;
        public static CPFStates CurrentState = CPFStates.TEST;
        public static bool BellowsAtLowerLimit = false;
        public static bool BellowsAtUpperLimit = false;
        // seconds between CTD samples
        public static double CtdSamplePeriod = 3;
    }
}
