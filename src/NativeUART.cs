using System;
using System.IO.Ports;

namespace SWModules
{
    /// <summary>
    /// A serial port that frames what it receives into QRecords for its owner's ProcessMessage:
    /// from STX (kept) when useSTX is set, else from the first byte, up to ETX (dropped).
    /// An owner that attaches its own DataReceived handler reads the port itself instead.
    /// </summary>
    public class NativeUART : SerialPort
    {
        private readonly bool useSTX;
        private readonly byte STX;
        private readonly byte ETX;
        private readonly QRecord qRecord;
        private readonly byte[] readBytes = new byte[256];
        private int msgIndex = 0;
        private bool dropping = false;

        public new event SerialDataReceivedEventHandler DataReceived;

        public NativeUART(string id, ProcessMessage processMessage, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,
                          int readTimeout, int writeTimeout, bool useSTX, byte STX, byte ETX)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
            ReadTimeout = readTimeout;
            WriteTimeout = writeTimeout;
            this.useSTX = useSTX;
            this.STX = STX;
            this.ETX = ETX;
            qRecord = new QRecord(processMessage);
            base.DataReceived += portDataReceived;
        }

        private void portDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (readBytes)
            {
                SerialDataReceivedEventHandler handler = DataReceived;
                if (handler != null)
                {
                    handler(this, e);
                    return;
                }
                int count = Read(readBytes, 0, Math.Min(BytesToRead, readBytes.Length));
                for (int i = 0; i < count; i++)
                    frame(readBytes[i]);
            }
        }

        private void frame(byte b)
        {
            if (b == ETX)
            {
                if (msgIndex > 0 && !dropping)
                {
                    Array.Clear(qRecord.byteArray, msgIndex, qRecord.byteArray.Length - msgIndex);
                    qRecord.Update();
                    MessageQueue.Instance.Enqueue(qRecord);
                }
                msgIndex = 0;
                dropping = false;
            }
            else if (dropping || (msgIndex == 0 && useSTX && b != STX))
            {
                return;
            }
            else if (msgIndex == qRecord.byteArray.Length)
            {
                // longer than the record: dropped up to its ETX
                dropping = true;
            }
            else
            {
                qRecord.byteArray[msgIndex++] = b;
            }
        }
    }
}
