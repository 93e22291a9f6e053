using System;
using System.IO;
using HWModules;

namespace SWModules
{
    /// <summary>
    /// The science log, SCI.TXT beside the engineering log: one line a sample.
    /// </summary>
    public static class SciLogger
    {
        public static bool samplingInstruments = false;
        private static readonly string fileName = Path.Combine(EngrLogger.logDirectory, "SCI.TXT");

        public static void logSciSample(QRecordType type, byte[] sample)
        {
            Directory.CreateDirectory(EngrLogger.logDirectory);
            File.AppendAllText(fileName, EngrLogger.text(DateTime.Now) + "," + type + "," + EngrLogger.text(sample) + Environment.NewLine);
        }
    }
}
