using System.Threading;
using GHI.Processor;

namespace HWModules
{
    /// <summary>
    /// The board's hardware watchdog, fed from a timer once started: the board reboots when it
    /// is not fed within timeoutMs.
    /// </summary>
    public static class WatchDog
    {
        private const int timeoutMs = 5000;
        private const int feedPeriodMs = 1000;
        private static Timer feedTimer;

        public static void startWatchdog()
        {
            Watchdog.Enable(timeoutMs);
            feedTimer = new Timer(feed, null, feedPeriodMs, feedPeriodMs);
        }

        private static void feed(object state)
        {
            Watchdog.ResetCounter();
        }
    }
}
