/*
 * Runs a serial command console on COM4. Bytes from the port are assembled into frames that start
 * with '$' and end with a line feed, and each frame is copied into one reused queue record and
 * handed to MessageQueue. processMessage, which is given to that record and to NativeUART as the
 * callback, passes a record's bytes to processConsoleCommand, which parses $COMMAND or
 * $COMMAND,value and sets mission and system values; checkForConsoleCommands feeds the same parser
 * from semicolon-separated satellite text. The class is a lazily created singleton, and init must
 * run before any frame is received or enqueued because it creates the record and fetches the
 * queue. Outgoing text goes through SendLine, gated by BTSend, and most methods share the scratch
 * buffer sbTemp, so its content is valid only until the next method clears it.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using SWModules;
using GHI.Utilities;

namespace HWModules{
    public sealed class BTConsole{
        public NativeUART IOPort;
        private static BTConsole instance;
        private MessageQueue _messageQueue;
        /// <summary>
        /// One record is reused for every Enqueue, so its byteArray holds a frame only until the
        /// next frame or notice overwrites it.
        /// </summary>
        private QRecord         _msgQEntry;
        /// <summary>
        /// Gates both SendLine overloads; processConsoleCommand sets it back to true whenever a
        /// CR-terminated command arrives.
        /// </summary>
        public static bool BTSend = true;
        private static StringBuilder uploadStartComment = new StringBuilder(128);
        private static readonly byte[] baFUS = System.Text.Encoding.UTF8.GetBytes("File Upload Successful");
        private static readonly byte[] baFUF = System.Text.Encoding.UTF8.GetBytes("File Upload Failed");
        /// <summary>
        /// Holds a whole file only while uploadDataFile runs; it is zeroed afterwards but keeps its
        /// length.
        /// </summary>
        public static byte[] DataArray = new byte[0];
        private static FileStream uploadFile;
        private static int uploadFileLength = 0;
        private static int maxFileSize = 524288; //512K
        private static readonly byte[] baWaiting = System.Text.Encoding.UTF8.GetBytes("Waiting 30 seconds. Setup your PC to receive a file using XModem-1K protocol");
        private static readonly byte[] baDoneWaitingWhole = System.Text.Encoding.UTF8.GetBytes("Starting XMODEM whole file upload");
        private static readonly byte[] baDoneWaitingPieces = System.Text.Encoding.UTF8.GetBytes("Starting XMODEM file upload in pieces");
        protected static StringBuilder sbTemp = new StringBuilder(512);
        private static byte[] byteTemp = new byte[1024];
        private static double simPressure = 0.0;
        /// <summary>
        /// Stays -1 until an UPENGR command sets it from the truncated argument.
        /// </summary>
        public static int uploadEngrFileNum = -1;
        private static readonly StringBuilder sbConsoleCommand = new StringBuilder(32);
        private static StringBuilder sbCommand = new StringBuilder(64);
        private static StringBuilder sbInBytes = new StringBuilder(256);
        private static byte[] commandBytes = new byte[64];
        private static readonly byte[] CR = new byte[] { 0x0D }; //carriage return
        private static readonly byte[] dollarSign = new byte[] { 0x24 };
        private static byte[] sbdwtByteArray = new byte[1024];
        private static byte[] sbdwtHeader = new byte[] { 0x41, 0x54, 0x2B, 0x53, 0x42, 0x44, 0x57, 0x54, 0x3D }; //header to write to mobile terminated message buffer BEFORE SENDING AN SBD MESSAGE that SENDS a message, converts to ASCII string AT+SBDWT=
        private static byte[] sbdrtHeader = System.Text.Encoding.UTF8.GetBytes("SBDRT:"); //leaving CR LF off
        private static byte[] sbdRecoveryTrue = System.Text.Encoding.UTF8.GetBytes("$RECOVERYTRUE");
        private static byte[] sbdRecoveryFalse = System.Text.Encoding.UTF8.GetBytes("$RECOVERYFALSE");
        private static byte[] sbdGo = System.Text.Encoding.UTF8.GetBytes("$GO");
        private static byte[] sbdMaxProfiles = System.Text.Encoding.UTF8.GetBytes("$MAXPROFILES");
        private static byte[] sbdMissionTimeout = System.Text.Encoding.UTF8.GetBytes("$MISSIONTIMEOUT");
        private static byte[] sbdParkTime = System.Text.Encoding.UTF8.GetBytes("$PARKTIME");
        private static byte[] sbdParkPressure = System.Text.Encoding.UTF8.GetBytes("$PARKPRESSURE");

        /// <summary>
        /// consolePortReadBytes takes one read of at most 64 bytes; consolePortInBytes accumulates
        /// the current frame, up to 128 bytes.
        /// </summary>
        private static byte[] 
        consolePortReadBytes = new byte[64],
        consolePortInBytes = new byte[128],
        header = System.Text.Encoding.UTF8.GetBytes("CON"),
        message = new byte[256];

    /// <summary>
    /// '$' opens a frame and a line feed closes it, both in the receive loop below and in the
    /// NativeUART setup.
    /// </summary>
    private static byte 
        STX = 0x24,
        ETX = 0x0A;

    

    /// <summary>
    /// consolePortInBytesIndex is 0 while waiting for '$'; otherwise it is the slot where the next
    /// frame byte goes.
    /// </summary>
    private static int 
        messageNum = 0,
        consolePortBytesToRead = 0,
        consolePortInBytesIndex = 0;

    private static bool directoryValid;

    private BTConsole() {
        // The port is only created here; init opens it and attaches the receive handler.
        IOPort = new NativeUART("BTconsole", processMessage, "COM4", 115200, Parity.None, 8, StopBits.One, 5000, 20, true, STX, ETX);
    }

    public static BTConsole Instance {
        get {
            // The first access builds the instance and its port; later accesses return the same
            // object.
            return instance ?? (instance = new BTConsole());
        }
    }
    public bool IsOpen {
        get { return IOPort.IsOpen; }
    }

    public void init() {
        if (!IOPort.IsOpen) IOPort.Open();

        // Buffers are emptied before the handler is attached, so frame assembly starts from fresh
        // input.
        IOPort.DiscardInBuffer();
        IOPort.DiscardOutBuffer();
        IOPort.DataReceived += consolePortDataReceived;

        _messageQueue = MessageQueue.Instance;
        // The record is tagged as console traffic and carries processMessage, which routes its
        // bytes to processConsoleCommand.
        _msgQEntry = new QRecord(processMessage) {type = QRecordType.QR_BTCONSOLE};
    }

    public void detachEventHandler() {
        IOPort.DataReceived -= consolePortDataReceived;
    }

    //uploadDataFile method to take file stream and upload to console via XMODEM protocol
    public void uploadDataFile(StringBuilder uploadFileName) {
        EngrLogger.writeToColumns("Starting uploadDataFile");
        // FileMode.Open throws if the file is absent; this happens before the handler is detached,
        // so the console stays live in that case.
        uploadFile = new FileStream(uploadFileName.ToString(), FileMode.Open, FileAccess.Read);
        uploadFileLength = (int)uploadFile.Length;
        IOPort.DataReceived -= consolePortDataReceived;
        SendLine(baWaiting, baWaiting.Length);
        // The notice is written to the port and also copied into the shared record and queued like
        // a received frame.
        Enqueue(baWaiting, baWaiting.Length);
        System.Threading.Thread.Sleep(30000);
        // A 100,000-byte file is read whole into a 100,000-byte DataArray; a 600,000-byte file is
        // not read, and only the pieces notice is sent.
        if (uploadFileLength < maxFileSize) {
            DataArray = new byte[uploadFileLength];
            uploadFile.Read(DataArray, 0, uploadFileLength);
            SendLine(baDoneWaitingWhole, baDoneWaitingWhole.Length);
            Enqueue(baDoneWaitingWhole, baDoneWaitingWhole.Length);
        }
        else { 
            SendLine(baDoneWaitingPieces, baDoneWaitingPieces.Length);
            Enqueue(baDoneWaitingPieces, baDoneWaitingPieces.Length);
        }
        // The file is closed on both branches before the handler is reattached.
        uploadFile.Close();
        Array.Clear(DataArray, 0, DataArray.Length);
        IOPort.DataReceived += consolePortDataReceived;
    }

    public void SendLine(StringBuilder sbLineToSend) {
        if (BTSend) {
            // The text is copied out first because callers pass sbTemp itself (see the
            // invalid-command case), and sbTemp is cleared on the next line.
            string lineToSend = sbLineToSend.ToString();
            sbTemp.Clear();
            sbTemp.Append(lineToSend);
            sbTemp.AppendLine();
            Array.Clear(byteTemp, 0, byteTemp.Length);
            // sbTemp.Length counts characters, which equals the UTF-8 byte count only for ASCII
            // text; the line plus its newline must fit the 1024-byte byteTemp or Array.Copy
            // throws.
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), byteTemp, sbTemp.Length);
            IOPort.Write(byteTemp, 0, sbTemp.Length);
        }
    }

    public void SendLine(byte[] baLineToSend, int nbytes) {
        // Writes exactly nbytes with no newline added, so baLineToSend must hold at least nbytes.
        if (BTSend) IOPort.Write(baLineToSend, 0, nbytes);
    }

    public void CloseConsolePort() {
        IOPort.Close();
    }
    public static bool DirectoryValid {
        get { return directoryValid; }
        set { directoryValid = value; }
    }

    /// <summary>
    /// Splits a satellite message on ';' into at most ten fields, gives each field a CR, and passes
    /// recognised commands to processConsoleCommand.
    /// </summary>
    public void checkForConsoleCommands(byte[] inBytes) {
        sbInBytes.Clear();
        sbInBytes.Append(System.Text.Encoding.UTF8.GetChars(inBytes));
        sbTemp.Clear();
        sbTemp.Append("Received SBD Command: ");
        sbTemp.Append((System.Text.Encoding.UTF8.GetChars(inBytes)).ToString());

        for (int i = 0; i < 10; i++) { //scan through inBytes looking for start of message $ sign in assumed future text commands
            sbCommand.Clear();
            sbInBytes.Clear();
            // The '$' test looks at the whole message, so it gives the same answer on every pass;
            // a message without '$' runs ten empty passes.
            if (Arrays.Contains(inBytes, dollarSign) >= 0) { //have to terminate each SBD message with an LF
                try {
                    // A field count of zero or less ends the scan, so fields after the last one
                    // are never read.
                    if (Utils.getField(inBytes, (byte)';', i, ref commandBytes) > 0) { //puts a CR on the end of the command string
                        // The CR goes into the first zero byte after the field, e.g.
                        // $MAXPROFILES,50 becomes $MAXPROFILES,50\r, which processConsoleCommand
                        // needs to accept it. If no zero byte exists, the index is -1, Array.Copy
                        // throws, and the catch moves on to the next field.
                        Array.Copy(CR, 0, commandBytes, Array.IndexOf(commandBytes, (byte)0), 1);
                        sbCommand.Append(System.Text.Encoding.UTF8.GetChars(commandBytes));
                    }
                    else return;
                } catch {
                    continue;
                }

                try {
                    // Matching is by substring anywhere in the field and stops at the first hit in
                    // this order.
                    if (Arrays.Contains(commandBytes, sbdRecoveryTrue) >= 0) { //recovery mode true command
                        EngrLogger.writeToColumns("Received SBD: RecoveryTrue");
                        // Commands without arguments are rebuilt as fixed CR LF strings; argument
                        // commands pass the field itself so the value after the comma is kept.
                        processConsoleCommand(System.Text.Encoding.UTF8.GetBytes("$RECOVERYTRUE\r\n"));
                    } else if (Arrays.Contains(commandBytes, sbdRecoveryFalse) >= 0) { //recovery mode false command
                        EngrLogger.writeToColumns("Received SBD: RecoveryFalse");
                        processConsoleCommand(System.Text.Encoding.UTF8.GetBytes("$RECOVERYFALSE\r\n"));
                    } else if (Arrays.Contains(commandBytes, sbdGo) >= 0) {
                        EngrLogger.writeToColumns("Received SBD: Go");
                        processConsoleCommand(System.Text.Encoding.UTF8.GetBytes("$GO\r\n"));
                    } else if (Arrays.Contains(commandBytes, sbdMaxProfiles) >= 0) {
                        EngrLogger.writeToColumns("Received SBD: MaxProfiles");
                        processConsoleCommand(commandBytes);
                    } else if (Arrays.Contains(commandBytes, sbdMissionTimeout) >= 0) {
                        EngrLogger.writeToColumns("Received SBD: MissionTimeout");
                        processConsoleCommand(commandBytes);
                    } else if (Arrays.Contains(commandBytes, sbdParkTime) >= 0) {
                        EngrLogger.writeToColumns("Received SBD: ParkTime");
                        processConsoleCommand(commandBytes);
                    } else if (Arrays.Contains(commandBytes, sbdParkPressure) >= 0) {
                        EngrLogger.writeToColumns("Received SBD: ParkPressure");
                        processConsoleCommand(commandBytes);
                    }

                }
                catch {
                    EngrLogger.writeToColumns("Error processing SBD checkForConsoleCommands");
                }
            }
            
        }
        
        
    }

    //Processes cosoleCommandMessage input of format $COMMAND\r or $COMMAND,Value\r; value can only be a number at this point
    //assumes message is from permanent console port

    public void processConsoleCommand(byte[] consoleCommandMessage) {
        // commaIndex and argValue start at -1; argValue stays -1 when parsing fails, which fails
        // every range check below but still reaches SIMP and UPENGR.
        int commaIndex = -1;
        double argValue = -1;


        // Without a CR the command is only logged; the CR marks where the name or argument ends.
        if (Array.IndexOf(consoleCommandMessage, (byte)13) >= 0) {           //found a CR delimiter
            BTSend = true;
            sbTemp.Clear();
            sbTemp.Append("Processing Console Command: ");
            sbTemp.Append(System.Text.Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, (byte)13)));
            EngrLogger.writeToColumns(sbTemp);
            commaIndex = Array.IndexOf(consoleCommandMessage, (byte)',');

            //process commands that have a comma separated argument
            if (commaIndex > 0) {
                sbTemp.Clear();
                // For $SIMP,12.5\r the comma is at 5 and the CR at 10, so 4 characters from index
                // 6 give "12.5".
                sbTemp.Append(System.Text.Encoding.UTF8.GetChars(consoleCommandMessage, commaIndex + 1, Array.IndexOf(consoleCommandMessage, (byte)13) - commaIndex - 1));
                try {
                    argValue = double.Parse(sbTemp.ToString());
                    sbTemp.Clear();
                    sbTemp.Append("Console arg value = ");
                    sbTemp.Append(argValue.ToString());
                }
                catch {
                    sbTemp.Clear();
                    sbTemp.Append("Error parsing console command argument: ");
                    sbTemp.Append(System.Text.Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, (byte)13) - 1));
                    EngrLogger.writeToColumns(sbTemp);
                }
                sbTemp.Clear();
                // The name starts at index 1, skipping the leading '$', and runs up to the comma;
                // it is upper-cased, so $simp,3 also matches SIMP.
                sbTemp.Append(System.Text.Encoding.UTF8.GetChars(consoleCommandMessage, 1, commaIndex - 1));
                switch (sbTemp.ToString().ToUpper()) {
                    case "SIMP":
                        simPressure = argValue;
                        sbTemp.Clear();
                        sbTemp.Append("Sim P = ");
                        sbTemp.Append(simPressure.ToString());
                        break;

                    case "UPENGR":
                        SV.UploadEngrFile = true;
                        uploadEngrFileNum = (int)argValue;
                        break;

                    case "MAXPROFILES":
                        // The (int) cast truncates, so 199.9 becomes 199 and is accepted while 0.5
                        // becomes 0 and is rejected.
                        if ((int)argValue > 0 && (int)argValue < 200) {
                            sbTemp.Clear();
                            sbTemp.Append("Setting Max Number of Profiles to: ");
                            sbTemp.Append(((float)argValue).ToString());
                            EngrLogger.writeToColumns(sbTemp.ToString());
                            SV.MaxProfiles = (int)argValue;
                        } else EngrLogger.writeToColumns("MaxProfiles value out of range");
                        break;

                    case "MISSIONTIMEOUT":
                        if ((int)argValue > 0 && (int)argValue < 120) {
                            // The TimeSpan arguments are days, hours, minutes and seconds, so an
                            // argument of 6 gives six hours; clearing MissionTimedOut lets the new
                            // limit apply.
                            SV.MissionTimeoutTS = new TimeSpan(0, (int)argValue, 0, 0);
                            SV.MissionTimedOut = false;
                            sbTemp.Clear();
                            sbTemp.Append("Set MissionTimeout hours to: ");
                            sbTemp.Append(SV.MissionTimeoutTS.ToString());
                            EngrLogger.writeToColumns(sbTemp.ToString());
                        } else EngrLogger.writeToColumns("MissionTimeout value out of range");
                        break;
                    case "PARKTIME":
                        if ((int)argValue > 0 && (int)argValue < 172800) {
                            // The argument is minutes, e.g. 90 becomes 01:30:00; only the first
                            // descend table entry changes.
                            Mission.descendTable[0].parkTime = new TimeSpan(0, 0, (int)argValue, 0);
                            sbTemp.Clear();
                            sbTemp.Append("Park time minutes to: ");
                            sbTemp.Append(Mission.descendTable[0].parkTime.ToString());
                            EngrLogger.writeToColumns(sbTemp.ToString());
                        } else EngrLogger.writeToColumns("ParkTime value out of range");
                        break;

                    case "PARKPRESSURE":
                        // Both bounds are exclusive, so 4 and 300 are rejected.
                        if ((float)argValue > 4f && (float)argValue < 300f) {
                            sbTemp.Clear();
                            sbTemp.Append("Setting Park Pressure to: ");
                            sbTemp.Append(((float)argValue).ToString());
                            EngrLogger.writeToColumns(sbTemp.ToString());
                            Mission.descendTable[0].pressure = (float)argValue;
                        } else EngrLogger.writeToColumns("ParkPressure value out of range");
                        break;


                    // An unknown command with an argument is ignored without any reply.
                    default:
                        break;
                }

            }
            else {                                                                  //this is a command without an argument
                sbTemp.Clear();
                // The name runs from index 1 to just before the CR, e.g. $GO\r gives "GO".
                sbTemp.Append(System.Text.Encoding.UTF8.GetChars(consoleCommandMessage, 1, Array.IndexOf(consoleCommandMessage, (byte)13) - 1));
                switch (sbTemp.ToString().ToUpper()) { 
                    
                    case "GETDIR":
                    EngrLogger.getDirectory();
                    DirectoryValid = true;
                    break;
                    case "GO":
                        SV.SurfaceOpsGo = true;
                        break;
                    case "RECOVERYTRUE": //sets Recovery mode flag to true. Systems will operate normally, but won't delete their log files on power off. Nor will they reboot
                                         //or operate with deleted log files on future power cycles
                        SV.RecoveryMode = true;
                        sbTemp.Clear();
                        sbTemp.Append("Recovery mode set true");
                        EngrLogger.writeToColumns(sbTemp);
                        break;
                    case "RECOVERYFALSE":
                        SV.RecoveryMode = false;
                        sbTemp.Clear();
                        sbTemp.Append("Recovery mode set false");
                        EngrLogger.writeToColumns(sbTemp);
                        break;
                    case "STARTDOG":
                        sbTemp.Clear();
                        sbTemp.Append("Starting Watchdog");
                        EngrLogger.writeToColumns(sbTemp);
                        WatchDog.startWatchdog();
                        break;
                    case "FAKEMTSBD":
                        NAL_A3LAR.fakeMTSBD();
                        break;
                    case "EXIT":
                        SV.CurrentState = CPFStates.TEST_EXIT;
                        break;
                    default:
                        sbTemp.Clear();
                        sbTemp.Append("Invalid command, try again");
                        // Only this case replies over the port; the others report through
                        // EngrLogger or set state flags.
                        SendLine(sbTemp);
                        break;
                }
            }
        }
         else {
            sbTemp.Clear();
            sbTemp.Append("Received non-CR terminated Console Command: ");
            // The logged text ends one byte before the first zero byte; Enqueue's clearing of the
            // record buffer supplies that zero after a received frame.
            sbTemp.Append(System.Text.Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, (byte)0) - 1));
            EngrLogger.writeToColumns(sbTemp);
        }
        sbConsoleCommand.Clear(); //gotten all our commands!
        sbConsoleCommand.Append("NONE");

    }

    /// <summary>
    /// Passed to both the queue record and NativeUART as the callback; it hands the record's bytes
    /// to the command parser.
    /// </summary>
    public void processMessage(QRecord qRecord) {
        processConsoleCommand(qRecord.byteArray);
    }

    private void consolePortDataReceived(Object sender, SerialDataReceivedEventArgs e) {
        consolePortBytesToRead = IOPort.BytesToRead;
        // Reads are capped at the 64-byte buffer; bytes beyond that are left for a later read.
        if (consolePortBytesToRead > consolePortReadBytes.Length) consolePortBytesToRead = consolePortReadBytes.Length;
        try {
            // A failed read is ignored, and the loop still runs over the requested count.
            IOPort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
        }
        catch {
        }
        for (int i = 0; i < consolePortBytesToRead; i++) {
            consolePortInBytes[consolePortInBytesIndex] = consolePortReadBytes[i];
            // At slot 0 a byte is kept only if it is '$'; any other byte is overwritten by the
            // next one, so noise before a frame is dropped.
            if (consolePortInBytesIndex == 0) {
                if(consolePortInBytes[0] == STX) {
                    consolePortInBytesIndex++;
                }


            }
            else {
                // For $GO\r\n the line feed lands at index 4, and Enqueue copies 4 bytes, "$GO\r",
                // leaving out the line feed.
                if (consolePortInBytes[consolePortInBytesIndex] == ETX) {
                    // Zeroing the record first leaves zero bytes after the copied frame, which the
                    // non-CR branch of processConsoleCommand looks for.
                    Array.Clear(_msgQEntry.byteArray, 0, _msgQEntry.byteArray.Length);
                    Enqueue(consolePortInBytes, consolePortInBytesIndex);
                    sbTemp.Clear();
                    sbTemp.Append(System.Text.Encoding.UTF8.GetChars(consolePortInBytes));
                    consolePortInBytesIndex = 0;
                    messageNum++;
                    Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                    Array.Clear(consolePortReadBytes, 0, consolePortReadBytes.Length);
                }
                else {
                    consolePortInBytesIndex++;
                    // A frame that reaches 128 bytes without a line feed is dropped, and assembly
                    // waits for the next '$'.
                    if (consolePortInBytesIndex >= consolePortInBytes.Length) { //no ETX within buffer, drop the partial frame
                        consolePortInBytesIndex = 0;
                        Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Requires init to have run, since both the record and the queue are set there; msglen bytes
    /// overwrite the start of the record's byteArray before it is queued.
    /// </summary>
    private void Enqueue(byte[] msg, int msglen) {
        _msgQEntry.Update();
        Array.Copy(msg, _msgQEntry.byteArray, msglen);
        _messageQueue.Enqueue(_msgQEntry);
    }
    }
}
