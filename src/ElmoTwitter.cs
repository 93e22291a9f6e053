using System.IO.Ports;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The buoyancy pump's Elmo drive: commands end at ';', and so do its replies.
    /// </summary>
    public class ElmoTwitter
    {
        private NativeUART IOPort;

        public ElmoTwitter(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX, byte ETX)
        {
            IOPort = new NativeUART(id, new ProcessMessage(processMessage), portName, baudRate, parity, dataBits, stopBits,
                                readTimeout, writeTimeout, useSTX, STX, ETX);
        }

        // opens the port and switches the motor on
        public void init()
        {
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            send("MO=1;");
        }

        public void stopMotor()
        {
            send("ST;");
        }

        // jog velocity in counts per second, then begin motion
        public void sendJV(int jogVelocity)
        {
            send("JV=" + jogVelocity + ";BG;");
        }

        // status register
        public void sendSR()
        {
            send("SR;");
        }

        public void processMessage(QRecord qRecord)
        {
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp, EngrLogger.ColumnNums.state, qRecord.state, EngrLogger.ColumnNums.comment, qRecord.byteArray);
        }

        private void send(string command)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            IOPort.Write(bytes, 0, bytes.Length);
        }
    }
}
