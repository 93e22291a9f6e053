// Stand-in for the board's hardware watchdog: once enabled, when its counter is not reset within
// the timeout it says so and ends the process, as the board would reboot.
using System;
using System.Threading;

namespace GHI.Processor
{
    public static class Watchdog
    {
        private static int timeout;
        private static long deadline;
        private static Thread watcher;

        public static bool Enabled
        {
            get { return watcher != null; }
        }

        public static void Enable(int timeoutMs)
        {
            timeout = timeoutMs;
            ResetCounter();
            if (watcher != null) return;
            watcher = new Thread(watch) { IsBackground = true };
            watcher.Start();
        }

        public static void ResetCounter()
        {
            Interlocked.Exchange(ref deadline, Environment.TickCount64 + timeout);
        }

        private static void watch()
        {
            while (Environment.TickCount64 < Interlocked.Read(ref deadline))
                Thread.Sleep(100);
            Console.Error.WriteLine("Watchdog not reset within " + timeout + " ms: rebooting");
            Environment.Exit(1);
        }
    }
}
