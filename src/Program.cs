using System.IO;
using System.Text;
using HWModules;

namespace SWModules
{
    public static class Program
    {
        public static void Main()
        {
            BTConsole.Instance.init();
            Optode1.Instance.init();
            BuoyancyEngine.Instance.init();
            while (SV.CurrentState != CPFStates.TEST_EXIT)
                handleNextMessage(100);
            BTConsole.Instance.CloseConsolePort();
        }

        // Hands the next queued message, if one comes within timeout ms, to its owner, then
        // uploads the engineering log file that a console command asked for.
        public static void handleNextMessage(int timeout)
        {
            QRecord qRecord = MessageQueue.Instance.Dequeue(timeout);
            if (qRecord != null)
                qRecord.processMessage(qRecord);
            if (!SV.UploadEngrFile)
                return;
            SV.UploadEngrFile = false;
            try
            {
                BTConsole.Instance.uploadDataFile(new StringBuilder(EngrLogger.getFileName(BTConsole.uploadEngrFileNum)));
            }
            catch (IOException)
            {
                EngrLogger.writeToColumns("No engineering log file " + BTConsole.uploadEngrFileNum);
            }
        }
    }
}
