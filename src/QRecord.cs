using System;

namespace SWModules
{
    /// <summary>
    /// One message from a device, with the owner that processes it.
    /// </summary>
    public class QRecord
    {
        public ProcessMessage processMessage;
        // zero after the message: processConsoleCommand looks for the first 0
        public byte[] byteArray = new byte[256];
        public DateTime timeStamp;
        public CPFStates state;
        public QRecordType type;

        public QRecord(ProcessMessage processMessage)
        {
            this.processMessage = processMessage;
        }

        public void Update()
        {
            timeStamp = DateTime.Now;
            state = SV.CurrentState;
        }
    }
}
