using System;
using System.Text;
using System.IO.Ports;
using SWModules;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using Microsoft.SPOT.Hardware;
using System.Threading;

namespace HWModules
{
    /*********************/
    // ReSharper disable InconsistentNaming
    public class Aandera4330Optode
    {
        // Data  Members
        private static byte[] txBytes = new Byte[64];  // Local storage for transmission

        /// <summary>
        /// Static flags are shared by every optode instance, so one response wait covers all of
        /// them.
        /// </summary>
        public static bool waitingForResponse = false;
        public static bool gotResponse = false;
        // the response that we get to GetAll is varaiblel and undefined - there may even be an extra Cr at start
        // we look for '#\r' to be the end
        private static readonly StringBuilder getAllResponse = new StringBuilder("#\r");
        /// <summary>
        /// Callers fill the first expectedResponseLength bytes; processMessage compares only that
        /// many.
        /// </summary>
        public static Byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;
        private static StringBuilder sbTemp = new StringBuilder(128);
        private NativeUART IOPort;

        static private StringBuilder wakeUpCmd = new StringBuilder("\r");
        private const string doSampleCmd = "Do Sample\r\n";
        private const string doSampleHeader = "Sending Optode Do Sample";
        private const string getAllCmd = "get all\r\n";
        static private int msgLength = 0;

        static private readonly StringBuilder OptodeHeader = new StringBuilder("Optode Message");

        /// <summary>
        /// Values start at none = 0, so a zeroed field reads as no command.
        /// </summary>
        public enum commands
        {
            none,
            getAll,
            doSample
        }

        // this is the order that the data is received in a <Sample/>
        public enum OptodeSampleFields
        {
            /// <summary>
            /// Each ordinal gives the field's position in the reply, from O2Conc = 0 to RawTemp =
            /// 9.
            /// </summary>
            O2Conc,
            AirSat,
            TOpt,
            CalPhase,
            TCPhase,
            C1RPh,
            C2RPh,
            C1Amp,
            C2Amp,
            RawTemp
        }

        // Constructor
        public Aandera4330Optode(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {

            // processMessage is handed to the UART as its callback, so replies arrive there rather
            // than through a read call.
            IOPort = new NativeUART(id, new ProcessMessage(processMessage), portName, baudRate, parity, dataBits, stopBits,
                                readTimeout, writeTimeout, useSTX, STX, 10);
        }

        // the default setting is a little chatty, so this can be used to reduce the amount of data returned with a <Sample/>
        public void init()
        {
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            wakeUp();

            // Each setting goes out one second after the previous write, starting after the
            // wake-up.
            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            // The byte count must equal the command length, "\r\n" included: 14 + 2 = 16 here,
            // then 21 and 30. txBytes holds at most 64.
            Array.Copy(Encoding.UTF8.GetBytes("Set Passkey(1)\r\n"), txBytes, 16);
            IOPort.Write(txBytes, 0, 16);

            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes("Set Enable Text(no)\r\n"), txBytes, 21);
            IOPort.Write(txBytes, 0, 21);

            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes("Set Enable AirSaturation(no)\r\n"), txBytes, 30);
            IOPort.Write(txBytes, 0, 30);
            Thread.Sleep(1000);




        }

        public void wakeUp()
        {
            EngrLogger.writeToColumns("Sending Optode Wakeup");
            Array.Clear(txBytes, 0, txBytes.Length);
            // Character length serves as byte length because the command is ASCII.
            Array.Copy(Encoding.UTF8.GetBytes(wakeUpCmd.ToString()), txBytes, wakeUpCmd.Length);
            IOPort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        public void doSample()
        {
            EngrLogger.writeToColumns(doSampleHeader);
            wakeUp();
            // Gives the sensor time to wake before the command follows.
            Thread.Sleep(500);  // may not need this
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(doSampleCmd), txBytes, doSampleCmd.Length);
            IOPort.Write(txBytes, 0, doSampleCmd.Length);
        }

        public void getAll()
        {
            EngrLogger.writeToColumns("Sending Optode GetAll");
            wakeUp();
            Thread.Sleep(500);   // may not need this
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
            IOPort.Write(txBytes, 0, getAllCmd.Length);
        }

        //We check to see if it is a sample with "getAll" and respond appropriately
        public void processMessage(QRecord qRecord)
        {
            // some of the data come in with 9s instead of 44s. It doesn't really matter. 
            for (var i = 0; i < qRecord.byteArray.Length; i++)
                if (qRecord.byteArray[i] == 9)
                    qRecord.byteArray[i] = 44;
            // The tab to comma swap happens before this log line, so both logs see commas.
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp, EngrLogger.ColumnNums.state, qRecord.state, EngrLogger.ColumnNums.comment, OptodeHeader, EngrLogger.ColumnNums.pressure, SV.Pressure, EngrLogger.ColumnNums.TOpt, qRecord.byteArray );

            // Stored in a static field, so the last message length is shared across instances.
            msgLength = qRecord.byteArray.Length;


            // here we check to see if we are waiting for a response and if the response is found. 
            if (waitingForResponse)
            {
                // in the case of a getALL, the response is a variable and unspecific length 

                // the following code will iterate through all of the characters in the byteArray

                if (msgLength > expectedResponseLength)
                {
                    gotResponse = false;
                    for (var i = 0; i < (msgLength - expectedResponseLength) && !gotResponse; i++)
                    {
                        gotResponse = true;
                        for (var j = 0; j < expectedResponseLength; j++)
                            if (qRecord.byteArray[i + j] != expectedResponse[j])
                            {
                                // we're not done with this message, keep waiting for a carriage return
                                gotResponse = false;
                                break;

                            }
                    }
                }
            }


            // Samples reach the science log only while instrument sampling is on, and every
            // message is forwarded, not just matched responses.
            if (SciLogger.samplingInstruments)
            {
                SciLogger.logSciSample(QRecordType.Optode, qRecord.byteArray);
            }



        }
    }
}
