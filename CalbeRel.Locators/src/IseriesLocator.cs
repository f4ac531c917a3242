/*
 * Drives a serial conversation with a locator through a state machine that clock() steps once per
 * call. It waits for the device's repeating identity string, fetches contact details, and reports
 * identities while Ready. After enterDownloadMode it reads the file list and model, then either
 * downloads log files into read-only CSV files or binary-searches file headers for a date.
 * getReceiveDataFromChannel fills receiveBuffer, and getReceivedMessage cuts at most one message
 * per tick, split by commEnding and expectedNumberOfCharacters, which each sender sets for the
 * reply it expects. Public requests only write bytes and set the next state; scanStateMachine
 * parses the replies later and raises the identity, file list, file and status events.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;

using System.Threading;
using System.Timers;

using System.Globalization;
using CalbeRel.LocatorUtils;

namespace CalbeRel.Locators
{
    /// <summary>
    /// Keeps connection state from the first identity string until disconnect(): the two
    /// file-number blocks reported by the device, the download and line counters used for progress,
    /// the clocks recorded at connection, and one log file object that is refilled for each
    /// downloaded file.
    /// </summary>
    public class IseriesLocator : Locator
    {
        /// <summary>
        /// True when file numbers travel as four digits instead of three. It sets the width in the
        /// Index commands, the expected file list reply length (18 against 15) and the file index
        /// in saved file names. Only processContinuousString sets it, and only disconnect() clears
        /// it.
        /// </summary>
        private bool fourCharFileNumbers;

        /// <summary>
        /// Bounds of the two file blocks from the file list reply. Every file list sets
        /// newFileStart to 1, and a field that fails to parse stays at 0. Both getAllFiles and the
        /// date search read these.
        /// </summary>
        private int oldFileStart;
        private int oldFileEnd;
        private int newFileStart;
        private int newFileEnd;

        /// <summary>
        /// Files the current download request should produce, and headers received so far. clock()
        /// turns them into overallDownloadProgress, giving 0% while filesExpected is zero.
        /// </summary>
        private int filesExpected;
        private int filesCount;

        /// <summary>
        /// Lines announced by the current file header, and content lines stored so far. A file is
        /// saved once the count reaches the expected number, and clock() reports their ratio as
        /// fileDownloadProgress.
        /// </summary>
        private int fileLinesExpected;
        private int fileLinesCount;

        /// <summary>
        /// PC clock at the moment the device was first identified, held as day-first strings and
        /// stamped on every downloaded file as its transfer time.
        /// </summary>
        private string connectPcDate;
        private string connectPcTime;

        /// <summary>
        /// Device clock fields from the most recent identity string, overwritten by every valid
        /// one.
        /// </summary>
        private string currentRtcDate;
        private string currentRtcTime;

        /// <summary>
        /// Snapshot of the device clock taken together with the PC clock at connection, written
        /// into each log file as rtcDateTime.
        /// </summary>
        private string connectRtcDate;
        private string connectRtcTime;

        /// <summary>
        /// User id from the contact details reply; copied into each log file's userID.
        /// </summary>
        private string locatorUserName;

        /// <summary>
        /// The single log file being filled. processFileDetailString clears its lines and refills
        /// its header for each new file, so a file must be written out before the next header is
        /// processed.
        /// </summary>
        IseriesFile logFile = new IseriesFile();

        /// <summary>
        /// Prefix joined directly with the serial number to form the output folder, so it needs a
        /// trailing path separator.
        /// </summary>
        string logFileDestinationFolder = "c:\\";

        string transferredByUserName = "Unknown";

        /// <summary>
        /// Passed to writeCsvFile as the field separator for every saved file.
        /// </summary>
        string listSeparator = ",";

        /// <summary>
        /// Binary search engine and the result list of the date search; each search stage fills one
        /// of the list's four bounds.
        /// </summary>
        BinaryDateSearch dateSearcher = new BinaryDateSearch();
        FileList dateSearchFileList = new FileList();

        /// <summary>
        /// Target day of the date search, with its time part dropped, and the date read from the
        /// most recently probed file header.
        /// </summary>
        DateTime currentSearchDate;
        DateTime currentSearchFileDate;

        /// <summary>
        /// Step of the date search, 0 to 8. Stages 0-3 search the new block for its FirstOfBlock
        /// and LastOfBlock positions, 4-7 do the same for the old block, and 8 reports the result.
        /// The reply handler sets searchDone when the current search has found its file; the next
        /// DateSearch tick reads it to move on.
        /// </summary>
        int searchStage;
        bool searchDone;

        /// <summary>
        /// Day-first culture used to parse the PC timestamps and the date and time in content
        /// lines.
        /// </summary>
        CultureInfo ukCulture = new CultureInfo("en-GB");

        /// <summary>
        /// Starts by waiting for an identity string ended by CR or LF; no command is sent until one
        /// arrives.
        /// </summary>
        public IseriesLocator()
        {

            setNextState(LocatorCommState.WaitingForDeviceType);
            commEnding = LocatorExpectedEnding.CRorLF;
            expectedNumberOfCharacters = 0;

        }
        #region Send related items
        /// <summary>
        /// Each character becomes one byte by its code, so codes up to 255 pass unchanged and
        /// Convert.ToByte throws OverflowException for anything higher. The state is not changed,
        /// so any reply is handled by whatever state is current.
        /// </summary>
        public override bool sendCommand(string commandString)
        {
            byte[] buffer = new byte[commandString.Length];
            for (int i = 0; i < commandString.Length; i++)
            {
                buffer[i] = Convert.ToByte(commandString[i]);
            }
            return (channel.writeToChannel(buffer));
        }
        /// <summary>
        /// Only accepted in Ready. Input longer than six characters is cut to six, and shorter
        /// input is sent as is, so "1234567" goes out as "d123456". A null string throws on the
        /// length check.
        /// </summary>
        public override LocatorResult setDate(string dateString)
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            string str = dateString;

            if (str.Length > 6)
            {
                str = str.Substring(0, 6);
            }

            string comStr = "d" + str;

            if (sendCommand(comStr))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Same scheme as setDate, with a four-character limit and a "t" prefix: "12345" is sent as
        /// "t1234".
        /// </summary>
        public override LocatorResult setTime(string timeString)
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            string str = timeString;

            if (str.Length > 4)
            {
                str = str.Substring(0, 4);
            }

            string comStr = "t" + str;

            if (sendCommand(comStr))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Same scheme, with "s" and at most six characters. The serialNumber field is not changed
        /// here; the next identity string replaces it.
        /// </summary>
        public override LocatorResult setSerialNumber(string serialNumber)
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            string str = serialNumber;

            if (str.Length > 6)
            {
                str = str.Substring(0, 6);
            }

            string comStr = "s" + str;

            if (sendCommand(comStr))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Same scheme, with "c" and at most six characters.
        /// </summary>
        public override LocatorResult setCalDate(string calDateString)
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            string str = calDateString;

            if (str.Length > 6)
            {
                str = str.Substring(0, 6);
            }

            string comStr = "c" + str;

            if (sendCommand(comStr))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Unlike the setters above, the value is forced to exactly six characters by cutting or
        /// padding with spaces, so "bob" is sent as "ibob" plus three spaces. identity.userName is
        /// updated before the write, so it keeps the new value even when the write fails.
        /// </summary>
        public override LocatorResult setUserId(string userId)
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            string str = userId;

            if (str.Length > 6)
            {
                str = str.Substring(0, 6);
            }

            if (str.Length < 6)
            {
                str = str.PadRight(6);
            }


            identity.userName = str;

            string comStr = "i" + str;

            if (sendCommand(comStr))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Same fixed six-character field as setUserId, with prefix "m", stored in
        /// identity.contactName before sending.
        /// </summary>
        public override LocatorResult setContactName(string contactName)
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            string str = contactName;

            if (str.Length > 6)
            {
                str = str.Substring(0, 6);
            }

            if (str.Length < 6)
            {
                str = str.PadRight(6);
            }

            identity.contactName = str;

            string comStr = "m" + str;

            if (sendCommand(comStr))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Fixed fourteen-character field padded with spaces, with prefix "p", stored in
        /// identity.contactTelephone before sending.
        /// </summary>
        public override LocatorResult setTelephone(string telephone)
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            string str = telephone;

            if (str.Length > 14)
            {
                str = str.Substring(0, 14);
            }

            if (str.Length < 14)
            {
                str = str.PadRight(14);
            }

            identity.contactTelephone = str;

            string comStr = "p" + str;

            if (sendCommand(comStr))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Re-reads contact details while Ready. The machine passes through
        /// WaitingForReplyContactDetails and returns to Ready when the reply parses.
        /// </summary>
        public override LocatorResult requestContactDetails()
        {

            if (getState() != LocatorCommState.Ready)
            {
                return LocatorResult.Busy;
            }

            return (getContactDetails());

        }
        /// <summary>
        /// Switches the receiver to a fixed 30-character reply before writing, because that reply
        /// is matched by length rather than by line ending. The state is set even when the write
        /// fails; the timeout in WaitingForReplyContactDetails then calls this method again.
        /// </summary>
        private LocatorResult getContactDetails()
        {

            string comStr = "rxyz";

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }
            setNextState(LocatorCommState.WaitingForReplyContactDetails);
            commEnding = LocatorExpectedEnding.NumChars;
            expectedNumberOfCharacters = 30;

            // Old bytes are cleared first so they are not counted toward the 30 characters of the
            // reply.
            flushReceiveBuffer();

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Asks for the model details line once the file list has arrived;
        /// processCommonDetailsString parses the line-terminated reply.
        /// </summary>
        private LocatorResult getCommonDetails()
        {

            string comStr = "Common";

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }
            setNextState(LocatorCommState.WaitingForReplyCommonDetails);
            commEnding = LocatorExpectedEnding.CRorLF;
            expectedNumberOfCharacters = 0;

            flushReceiveBuffer();

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Sends "Exit" without touching the state or the receive settings; abortDownload and
        /// disconnect set those themselves.
        /// </summary>
        private LocatorResult sendExit()
        {

            string comStr = "Exit";

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Sent once a file header has been accepted; the content lines that follow are read in
        /// WaitingForReplyFileContent.
        /// </summary>
        private LocatorResult sendMain()
        {

            string comStr = "Main";

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Asks for the header of one file during the date search by repeating the number as both
        /// start and end. For example, 12 gives "Index012012" with three digits or "Index00120012"
        /// with four. The caller sets the waiting state.
        /// </summary>
        private LocatorResult sendIndex(int fileNumber)
        {

            string comStr;

            if (fourCharFileNumbers)
            {
                comStr = String.Format("Index" + "{0:0000}" + "{0:0000}", fileNumber);
            }
            else
            {
                comStr = String.Format("Index" + "{0:000}" + "{0:000}", fileNumber);
            }

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }

            flushReceiveBuffer();

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Sends "ExitlogFile" without a state check and expects a fixed-length file list reply: 18
        /// characters for four-digit numbering or 15 otherwise, the same lengths
        /// processFileListString checks. The download status is reset here, before any file is
        /// requested.
        /// </summary>
        public override LocatorResult enterDownloadMode()
        {

            string comStr = "ExitlogFile";

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }
            setNextState(LocatorCommState.WaitingForReplyFileList);
            commEnding = LocatorExpectedEnding.NumChars;
            if (fourCharFileNumbers)
            {
                expectedNumberOfCharacters = 18;
            }
            else
            {
                expectedNumberOfCharacters = 15;
            }

            status.filesDownloaded = 0;
            status.downloadComplete = false;

            flushReceiveBuffer();

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }
        }
        /// <summary>
        /// Builds the same single-file Index command as sendIndex but neither checks nor changes
        /// the state, so whatever state is current parses the reply.
        /// </summary>
        public override LocatorResult getFileDetails(int fileNumber)
        {

            string comStr;

            if (fourCharFileNumbers)
            {
                comStr = String.Format("Index" + "{0:0000}" + "{0:0000}", fileNumber);
            }
            else
            {
                comStr = String.Format("Index" + "{0:000}" + "{0:000}", fileNumber);
            }

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }

            flushReceiveBuffer();

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }
        }
        /// <summary>
        /// Only stored; it is used when the next file is saved.
        /// </summary>
        public override LocatorResult setFileDestination(string destinationPath)
        {

            logFileDestinationFolder = destinationPath;

            return LocatorResult.Success;

        }
        public override LocatorResult setListSeparator(string sep)
        {

            listSeparator = sep;

            return LocatorResult.Success;

        }
        /// <summary>
        /// Only stored; it is written into each log file as transferredBy.
        /// </summary>
        public override LocatorResult setTransferredByName(string username)
        {

            transferredByUserName = username;

            return LocatorResult.Success;

        }
        /// <summary>
        /// Only accepted from DownloadReady. Sends "All" and expects one header per file.
        /// filesExpected counts both blocks: new 1-20 and old 30-45 give 20 + 16 = 36.
        /// </summary>
        public override LocatorResult getAllFiles()
        {

            if (getState() != LocatorCommState.DownloadReady)
            {
                return LocatorResult.Busy;
            }


            string comStr = "All";

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }

            filesExpected = (newFileEnd - newFileStart) + 1 + (oldFileEnd - oldFileStart) + 1;

            filesCount = 0;

            setNextState(LocatorCommState.WaitingForReplyFileDetails);
            commEnding = LocatorExpectedEnding.CRorLF;

            flushReceiveBuffer();

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Requests files start to end in one Index command. For example, 5 and 9 with three-digit
        /// numbering send "Index005009" and expect 5 files. The reply is handled like the one for
        /// getAllFiles.
        /// </summary>
        public override LocatorResult getRangeOfFiles(int start, int end)
        {

            if (getState() != LocatorCommState.DownloadReady)
            {
                return LocatorResult.Busy;
            }

            string comStr;
            if (fourCharFileNumbers)
            {
                comStr = String.Format("Index" + "{0:0000}" + "{1:0000}", start, end);
            }
            else
            {
                comStr = String.Format("Index" + "{0:000}" + "{1:000}", start, end);
            }

            byte[] buffer = new byte[comStr.Length];
            for (int i = 0; i < comStr.Length; i++)
            {
                buffer[i] = Convert.ToByte(comStr[i]);
            }

            filesExpected = (end - start) + 1;
            filesCount = 0;

            setNextState(LocatorCommState.WaitingForReplyFileDetails);
            commEnding = LocatorExpectedEnding.CRorLF;

            flushReceiveBuffer();

            if (channel.writeToChannel(buffer))
            {
                return LocatorResult.Success;
            }
            else
            {
                return LocatorResult.Failure;
            }

        }
        /// <summary>
        /// Sends "Exit" and returns to Ready whatever the write result. Files whose headers arrived
        /// so far are reported as downloaded, and the download is marked complete. The header
        /// parsers also call this when an identity string shows up during a download or date
        /// search.
        /// </summary>
        public override LocatorResult abortDownload()
        {
            LocatorResult res = sendExit();

            setNextState(LocatorCommState.Ready);
            commEnding = LocatorExpectedEnding.CRorLF;
            expectedNumberOfCharacters = 0;
            
            status.filesDownloaded = filesCount;
            status.downloadComplete = true;

            filesExpected = 0;
            filesCount = 0;

            fileLinesExpected = 0;
            fileLinesCount = 0;

            return (res);
        }
        /// <summary>
        /// Clears deviceType and the file-number width of its model, so the next identity string
        /// sets both again.
        /// </summary>
        public override LocatorResult disconnect()
        {

            // The Exit result is returned, but the state is reset even if it could not be sent.
            LocatorResult res = sendExit();

            setNextState(LocatorCommState.WaitingForDeviceType);
            commEnding = LocatorExpectedEnding.CRorLF;
            expectedNumberOfCharacters = 0;

            filesExpected = 0;
            filesCount = 0;

            fileLinesExpected = 0;
            fileLinesCount = 0;

            deviceType = "";
            fourCharFileNumbers = false;

            return (res);

        }
        #endregion
        #region Date search functions
        /// <summary>
        /// Only accepted from DownloadReady, so a file list has already set the block bounds the
        /// search uses. Nothing is sent here; the next clock() tick in DateSearch runs stage 0.
        /// </summary>
        public override LocatorResult getFileRangeForDate(DateTime searchDateTime)
        {

            if (getState() != LocatorCommState.DownloadReady)
            {
                return LocatorResult.Busy;
            }

            // Every bound starts at 0, so a bound whose search never runs is reported as 0.
            dateSearchFileList.newFileStart = 0;
            dateSearchFileList.newFileEnd = 0;
            dateSearchFileList.oldFileStart = 0;
            dateSearchFileList.oldFileEnd = 0;

            currentSearchDate = searchDateTime.Date;
            searchStage = 0;

            setNextState(LocatorCommState.DateSearch);
            commEnding = LocatorExpectedEnding.CRorLF;

            return LocatorResult.Success;
        }
        #endregion
        #region Receive handling
        /// <summary>
        /// Appends whatever the channel returned to the end of receiveBuffer; getReceivedMessage
        /// takes messages off the front.
        /// </summary>
        public override void getReceiveDataFromChannel()
        {

            byte[] localBuffer;

            channel.readFromChannel(out localBuffer);

            // The >= test also resets when the new bytes would exactly fill the buffer. Everything
            // buffered before is then overwritten, including any half-received message.
            if (receiveInputPointer + localBuffer.Length >= RECEIVE_BUFFER_SIZE)
            {
                // Crude, but means the receiver always contains
                // recent locator comms in event of perpetual overrun.
                receiveInputPointer = 0;
            }

            Buffer.BlockCopy(localBuffer, 0, receiveBuffer, receiveInputPointer, localBuffer.Length);

            receiveInputPointer += localBuffer.Length;

        }
        /// <summary>
        /// Scans from the start of the buffer for the first point where a message ends, copies that
        /// message out with its terminator, and shifts the rest down. With NumChars the message is
        /// the first expectedNumberOfCharacters bytes, such as 30 for contact details, whatever
        /// they contain.
        /// </summary>
        private string getReceivedMessage()
        {

            for (int i = 0; i < receiveInputPointer; i++)
            {

                if ((
                    (commEnding == LocatorExpectedEnding.CR) && (receiveBuffer[i] == 13)
                    ) || (
                    (commEnding == LocatorExpectedEnding.LF) && (receiveBuffer[i] == 10)
                    ) || (
                    (commEnding == LocatorExpectedEnding.CRorLF) && (
                    (receiveBuffer[i] == 10) || (receiveBuffer[i] == 13)
                    )) || (
                    (commEnding == LocatorExpectedEnding.NumChars) && (i >= (expectedNumberOfCharacters - 1))
                    ))
                {
                    // Example: seven buffered bytes "ab", CR, then four more, with CRorLF; i is 2,
                    // so 3 bytes are returned and 4 move to the start.
                    int newMessageSize = i + 1;
                    byte[] message = new byte[newMessageSize];
                    Buffer.BlockCopy(receiveBuffer, 0, message, 0, newMessageSize);

                    int newReceiveBufferPointer = receiveInputPointer - newMessageSize;

                    Buffer.BlockCopy(receiveBuffer, newMessageSize, receiveBuffer, 0, newReceiveBufferPointer);
                    receiveInputPointer = newReceiveBufferPointer;

                    // Encoding.ASCII turns bytes above 127 into '?'. With CRorLF, a CR LF pair
                    // yields two messages, and the second one is just the LF, which every parser
                    // rejects for length.
                    return Encoding.ASCII.GetString(message);
                }

            }

            // No complete message yet. The empty string fails every parser's length check, so the
            // state machine simply waits.
            return ("");

        }
        #endregion
        #region Receive processing
        /// <summary>
        /// Identity strings come in two layouts that are told apart by where "DP" appears: at
        /// offset 56 or at offset 0. Anything shorter than 61 characters, or 62 for the second
        /// layout, whose time ends there, is not an identity string.
        /// </summary>
        private iSeriesContinuousMessageType getContinuousStringType(string str)
        {
            if (str.Length < 61)
            {
                return iSeriesContinuousMessageType.Invalid;
            }
            else
            {
                if ((str[56] == 'D') && (str[57] == 'P'))
                {
                    return iSeriesContinuousMessageType.BT1;
                }
                else if ((str[0] == 'D') && (str[1] == 'P') && (str.Length >= 62))
                {
                    return iSeriesContinuousMessageType.BT2;
                }
                else
                {
                    return iSeriesContinuousMessageType.Invalid;
                }
            }
        }
        /// <summary>
        /// Parses an identity string of either layout into identity and the connection fields, and
        /// returns false for anything else. Numeric fields that fail to parse become 0, because
        /// TryParse writes 0 on failure.
        /// </summary>
        private bool processContinuousString(string str)
        {

            string locDate = "";
            string locTime = "";
            string locBatt = "";
            string locMode = "";
            string locStrEst = "";
            string locStrCalDue = "";
            string locUom = "";
            string locStrSsi = "0";
            string locDepth = "";
            string locModelId = "";

            int decVal;
            bool boolVal;

            iSeriesContinuousMessageType mt = getContinuousStringType(str);

            if (mt == iSeriesContinuousMessageType.Invalid)
            {
                return false;
            }

            // BT1 layout: model at 2-4, serial at 7-12, firmware at 15-18, time at 21-25 and date
            // at 28-35, then single-character fields up to depth at 58-60.
            if (mt == iSeriesContinuousMessageType.BT1)
            {
                serialNumber = str.Substring(7, 6);
                locModelId = str.Substring(2, 3);
                swVersion = str.Substring(15, 4);
                locDate = str.Substring(28, 8);
                locTime = str.Substring(21, 5);

                locStrCalDue = str.Substring(38, 2);
                locStrEst = str.Substring(42, 1);
                locBatt = str.Substring(45, 1);
                locMode = str.Substring(48, 1);
                locStrSsi = str.Substring(51, 2);
                locUom = str.Substring(55, 1);
                locDepth = str.Substring(58, 3);

            }

            // BT2 layout holds the same fields at other offsets, with a four-character depth at
            // 2-5 and the time ending at 61.
            if (mt == iSeriesContinuousMessageType.BT2)
            {
                serialNumber = str.Substring(23, 6);
                locModelId = str.Substring(18, 3);
                swVersion = str.Substring(41, 4);
                locDate = str.Substring(47, 8);
                locTime = str.Substring(57, 5);

                locStrCalDue = str.Substring(31, 2);
                locStrEst = str.Substring(38, 1);
                locBatt = str.Substring(35, 1);
                locMode = str.Substring(11, 1);
                locStrSsi = str.Substring(14, 2);
                locUom = str.Substring(8, 1);
                locDepth = str.Substring(2, 4);

            }

            // Only the first identity string after disconnect() sets deviceType. Later ones keep
            // it, and processCommonDetailsString overwrites it with a model name.
            if ((deviceType == null) || (deviceType == ""))
            {
                deviceType = locModelId;
            }

            // A model beginning with "7" switches file numbering to four digits until disconnect()
            // clears it. If deviceType is empty at this point, Substring throws.
            if (deviceType.Substring(0, 1) == "7")
            {
                fourCharFileNumbers = true;
            }

            currentRtcDate = locDate;
            currentRtcTime = locTime;

            identity.serialNumber = serialNumber;
            identity.modelType = deviceType;
            identity.firmwareVersion = swVersion;
            // Eight date characters, a space and five time characters line up with the offsets
            // convertLocatorDateTimeString reads when seconds are not wanted.
            string newDTString = locDate + " " + locTime;
            identity.dateAndTime = convertLocatorDateTimeString(newDTString, false);

            int.TryParse(locStrCalDue, out decVal);
            identity.calDueMonths = decVal;

            bool.TryParse(locStrEst, out boolVal);
            identity.estOk = boolVal;

            int.TryParse(locBatt, out decVal);
            identity.batteryLevel = decVal;

            identity.mode = locMode;

            int.TryParse(locStrSsi, out decVal);
            identity.ssi = decVal;

            identity.uom = locUom;

            int.TryParse(locDepth, out decVal);
            identity.depth = decVal;

            return true;
        }
        /// <summary>
        /// File list reply: "File", then the last file of the new block from offset 4, one skipped
        /// character, then the old block's start and end. With three digits these sit at 4-6, 8-10
        /// and 11-13 of the 15-character message; with four, at 4-7, 9-12 and 13-16.
        /// </summary>
        private bool processFileListString(string str)
        {

            if((fourCharFileNumbers && (str.Length < 18)) || ((!fourCharFileNumbers) && (str.Length < 15)))
            {
                return false;
            }

            if(str.Substring(0, 4) != "File")
            {
                return false;
            }
             
            if(fourCharFileNumbers)
            {
                int.TryParse(str.Substring(4, 4), out newFileEnd);
                
                // The new block always starts at file 1; only its end comes from the reply.
                newFileStart = 1;

                int.TryParse(str.Substring(9, 4), out oldFileStart);
                int.TryParse(str.Substring(13, 4), out oldFileEnd);
            }
            else
            {
                int.TryParse(str.Substring(4, 3), out newFileEnd);

                newFileStart = 1;
                
                int.TryParse(str.Substring(8, 3), out oldFileStart);
                int.TryParse(str.Substring(11, 3), out oldFileEnd);

            }

            string msg = String.Format("Files {0}-{1} and {2}-{3}", oldFileStart, oldFileEnd, newFileStart, newFileEnd);
            
            System.Diagnostics.Debug.WriteLine(msg);

            // The list goes to listeners, while the fields keep the bounds for getAllFiles and the
            // date search.
            FileList flst = new FileList();

            flst.oldFileStart = oldFileStart;
            flst.oldFileEnd = oldFileEnd;
            flst.newFileStart = newFileStart;
            flst.newFileEnd = newFileEnd;
            flst.source = FileList.Source.LocatorFileList;

            if (ReceivedFileListEventHandler != null)
            {
                ReceivedFileListEventHandler(flst);
            }

            return true;
        }
        /// <summary>
        /// Parses a file header and prepares logFile for its content lines. It returns false,
        /// leaving the state as it is, for anything that is not a header.
        /// </summary>
        private bool processFileDetailString(string str)
        {
            iSeriesContinuousMessageType mt = getContinuousStringType(str);

            // An identity string arriving here ends the download through abortDownload, which
            // returns the machine to Ready.
            if (mt != iSeriesContinuousMessageType.Invalid)
            {
                abortDownload();
                return (false);
            }

            if (str.Length < 35)
            {
                return false;
            }

            if (str.Substring(0, 4) != "Head")
            {
                return false;
            }

            int indexLsb, indexMsb;
            int fileLengthLsb, fileLengthMid, fileLengthMsb;

            // Numbers arrive as three-digit decimal bytes, low byte first: "012" then "001" gives
            // 1 * 256 + 12 = 268.
            int.TryParse(str.Substring(4, 3), out indexLsb);
            int.TryParse(str.Substring(7, 3), out indexMsb);
            int newFileIndex = (indexMsb * 256) + indexLsb;

            int.TryParse(str.Substring(11, 3), out indexLsb);
            int.TryParse(str.Substring(14, 3), out indexMsb);
            int newFileStartAddress = (indexMsb * 256) + indexLsb;

            // The length uses three bytes: low "100", middle "002" and high "000" give 2 * 256 +
            // 100 = 612, which is the number of content lines to expect.
            int.TryParse(str.Substring(18, 3), out fileLengthLsb);
            int.TryParse(str.Substring(21, 3), out fileLengthMid);
            int.TryParse(str.Substring(24, 3), out fileLengthMsb);
            int newFileLength = (fileLengthMsb * 65536) + (fileLengthMid * 256) + fileLengthLsb;

            string newFileDate = str.Substring(28, 6);

            logFile.transferredBy = transferredByUserName;

            try
            {
                // Built from the PC strings saved at connection. If none were saved or they fail
                // to parse, the default DateTime is stored.
                logFile.transferDateTime = DateTime.Parse(connectPcDate + " " + connectPcTime, ukCulture.DateTimeFormat);
            }
            catch
            {
                logFile.transferDateTime = new DateTime();
            }

            try
            {
                logFile.rtcDateTime = DateTime.Parse(connectRtcDate + " " + connectRtcTime, ukCulture.DateTimeFormat);
            }
            catch
            {
                logFile.rtcDateTime = new DateTime();
            }

            // Serial, firmware and model come from the latest identity string and common details,
            // not from the header.
            logFile.fileIndex = newFileIndex;
            logFile.fileStartAddress = newFileStartAddress;
            logFile.fileLength = newFileLength;
            logFile.serialNumber = serialNumber;
            logFile.userID = locatorUserName;
            logFile.firmwareVersion = swVersion;
            logFile.model = deviceType;
            logFile.fileDateString = newFileDate;
            // Lines of the previous file are dropped here, which is why that file must already be
            // written.
            logFile.lines.Clear();

            // Per-file progress restarts; the file is saved once this many content lines have been
            // stored.
            fileLinesExpected = newFileLength;
            fileLinesCount = 0;

            return (true);
        }
        /// <summary>
        /// Takes the same header format as processFileDetailString but keeps only the six-character
        /// file date at 28-33, read as day, month and a two-digit year counted from 2000.
        /// </summary>
        private bool processDateSearchFileDetailString(string str)
        {

            iSeriesContinuousMessageType mt = getContinuousStringType(str);

            if (str.Length < 34)
            {
                return false;
            }

            if (mt != iSeriesContinuousMessageType.Invalid)
            {
                abortDownload();
                return (false);
            }

            if (str.Substring(0, 4) != "Head")
            {
                return false;
            }

            string locFileDate = str.Substring(28, 6);

            int lday = int.Parse(locFileDate.Substring(0, 2));
            int lmon = int.Parse(locFileDate.Substring(2, 2));
            int lyear = int.Parse(locFileDate.Substring(4, 2)) + 2000;

            // An impossible date, such as day 31 of month 02, makes the constructor throw, and the
            // search is abandoned through abortDownload.
            try
            {
                currentSearchFileDate = new DateTime(lyear, lmon, lday);
            }
            catch
            {
                abortDownload();
                return (false);
            }

            return (true);

        }
        /// <summary>
        /// Fixed 30-character reply: "i" at 0 with the user id at 1-6, "m" at 8 with the contact
        /// name at 9-14, and "p" at 16 with the telephone at 17-29. All three markers must match,
        /// or the reply is ignored.
        /// </summary>
        private bool processContactDetailsString(string str)
        {

            if (str.Length < 30)
            {
                return false;
            }

            if ((str.Substring(0, 1) != "i") || (str.Substring(8, 1) != "m") || (str.Substring(16, 1) != "p"))
            {
                return false;
            }

            locatorUserName = str.Substring(1, 6);
            identity.userName = locatorUserName;
            identity.contactName = str.Substring(9, 6);
            identity.contactTelephone = str.Substring(17, 13);

            return (true);
        }
        /// <summary>
        /// Needs "SN" at the start and at least 23 characters; the single digit at offset 15 picks
        /// the model name.
        /// </summary>
        private bool processCommonDetailsString(string str)
        {

            if (str.Length < 23)
            {
                return false;
            }

            if (str.Substring(0, 2) != "SN")
            {
                return false;
            }
            // A non-digit leaves -1, and -1, 8 or 9 match no case, so deviceType becomes empty and
            // the next identity string sets it again from its model field.
            int modelDigit = -1;
            string modelname = "";

            try
            {
                modelDigit = int.Parse(str.Substring(15, 1));
            }
            catch
            {
            }

            switch (modelDigit)
            {

                case 0:
                    modelname = "600";
                    break;
                case 1:
                    modelname = "650";
                    break;
                case 2:
                    modelname = "600xf";
                    break;
                case 3:
                    modelname = "650xf";
                    break;
                case 4:
                    modelname = "700";
                    break;
                case 5:
                    modelname = "750";
                    break;
                case 6:
                    modelname = "700xf";
                    break;
                case 7:
                    modelname = "750xf";
                    break;

            }

            deviceType = modelname;
            identity.modelType = modelname;

            return (true);
        }
        /// <summary>
        /// Maps a mode code to a name. Digits 0-6 and letters A-G give the same seven names in the
        /// same order, so "2" and "C" both give "8KHz". Unknown codes are returned unchanged.
        /// </summary>
        private string getModeName(string mode)
        {

            string strMode = "";

            switch (mode)
            {
                case "0":
                    strMode = "Power";
                    break;
                case "1":
                    strMode = "Radio";
                    break;
                case "2":
                    strMode = "8KHz";
                    break;
                case "3":
                    strMode = "33KHz";
                    break;
                case "4":
                    strMode = "Auto";
                    break;
                case "5":
                    strMode = "512Hz";
                    break;
                case "6":
                    strMode = "640Hz";
                    break;
                case "A":
                    strMode = "Power";
                    break;
                case "B":
                    strMode = "Radio";
                    break;
                case "C":
                    strMode = "8KHz";
                    break;
                case "D":
                    strMode = "33KHz";
                    break;
                case "E":
                    strMode = "Auto";
                    break;
                case "F":
                    strMode = "512Hz";
                    break;
                case "G":
                    strMode = "640Hz";
                    break;
                default:
                    strMode = mode;
                    break;
            }

            return (strMode);

        }
        /// <summary>
        /// Same digit-to-model table as processCommonDetailsString, keyed by string; any other id
        /// is returned unchanged.
        /// </summary>
        private string getModelName(string modelId)
        {
            string strModel = "";

            switch (modelId)
            {

                case "0":
                    strModel = "600";
                    break;
                case "1":
                    strModel = "650";
                    break;
                case "2":
                    strModel = "600xf";
                    break;
                case "3":
                    strModel = "650xf";
                    break;
                case "4":
                    strModel = "700";
                    break;
                case "5":
                    strModel = "750";
                    break;
                case "6":
                    strModel = "700xf";
                    break;
                case "7":
                    strModel = "750xf";
                    break;
                default:
                    strModel = modelId;
                    break;

            }

            return (strModel);
        }
        /// <summary>
        /// Parses one content line starting with "T" into an IseriesFileLine, adds it to logFile
        /// and counts it. It returns false for anything else, which the content state treats as
        /// still waiting for a line.
        /// </summary>
        private bool processFileContentString(string str)
        {
            string locTime = "";
            string locDate = "";
            string locCalDue = "";
            string locEst = "";
            string locBatt = "";
            string locMode = "";
            string locSignal = "";
            string locHaz = "";
            string locUom = "";
            string locLos = "";
            string locDepth = "";

            int newBatt;
            int newSignal;
            int newCalDueMonths;


            // 38 characters cover every fixed field up to depth at 35-37, so the substrings below
            // cannot run past the end.
            if (str.Length < 38)
            {
                return false;
            }

            if (str.Substring(0, 1) != "T")
            {
                return false;
            }

            // Layout: date at 1-8, time at 10-17, cal due at 19-20, EST at 22, battery at 24, mode
            // at 26, signal at 28-29, hazard at 31, unit at 32, line or sonde at 33, and depth at
            // 35-37.
            try
            {
                locDate = str.Substring(1, 8);
                locTime = str.Substring(10, 8);
                locCalDue = str.Substring(19, 2);
                locEst = str.Substring(22, 1);
                locBatt = str.Substring(24, 1);
                locMode = str.Substring(26, 1);
                locSignal = str.Substring(28, 2);
                locHaz = str.Substring(31, 1);
                locUom = str.Substring(32, 1);
                locLos = str.Substring(33, 1);
                locDepth = str.Substring(35, 3);
            }
            catch
            {

            }

            try
            {
                IseriesFileLine fl = new IseriesFileLine();

                try
                {
                    // Parsed as time then date with the day-first culture; an unparsable value
                    // leaves the default DateTime.
                    fl.logDateTime = DateTime.Parse(locTime + " " + locDate, ukCulture.DateTimeFormat);
                }
                catch
                {
                    fl.logDateTime = new DateTime();
                }

                int.TryParse(locCalDue, out newCalDueMonths);
                fl.calDueMonths = newCalDueMonths;

                fl.estPerformed = locEst;
                // Turns the EST code into text; any code not listed, including a blank, reads as
                // "No".
                switch (locEst)
                {
                    case "0":
                        fl.estPerformed = "No";
                        break;
                    case "2":
                        fl.estPerformed = "Yes/";
                        break;
                    case "6":
                        fl.estPerformed = "Yes/ERR";
                        break;
                    case "7":
                        fl.estPerformed = "Yes/PAS";
                        break;
                    default:
                        fl.estPerformed = "No";
                        break;

                }

                int.TryParse(locBatt, out newBatt);
                fl.batteryLevel = newBatt;

                fl.mode = locMode;

                int.TryParse(locSignal, out newSignal);
                fl.signal = newSignal;

                // Hazard is set only for the character "1"; anything else, including a space,
                // gives false.
                if (locHaz.ToLower() == "1")
                {
                    fl.hazard = true;
                }
                else
                {
                    fl.hazard = false;
                }

                fl.unit = locUom;
                fl.lineOrSonde = locLos;

                // Depth is parsed with the invariant culture, so a dot is always the decimal
                // point. A field that does not parse gives null rather than 0.
                if (String.IsNullOrEmpty(locDepth))
                {
                    fl.depth = null;
                }
                else
                {
                    double newDepth;
                    if (double.TryParse(locDepth, NumberStyles.Any, CultureInfo.InvariantCulture, out newDepth))
                    {
                        fl.depth = newDepth;
                    }
                    else
                    {
                        fl.depth = null;
                    }
                }
                // At 59 characters or more, latitude at 38-47 and longitude at 48-58 follow, and a
                // field that fails to parse is converted as 0. Shorter lines leave both null.
                if (str.Length >= 59)
                {
                    // nmea format with coords
                    string locLat2 = str.Substring(38, 10);
                    string locLong2 = str.Substring(48, 11);

                    double newCoordinate;

                    double.TryParse(locLat2, NumberStyles.Any, CultureInfo.InvariantCulture, out newCoordinate);
                    fl.latitude = LocatorFunctions.nmeaTodegrees(newCoordinate);

                    double.TryParse(locLong2, NumberStyles.Any, CultureInfo.InvariantCulture, out newCoordinate);
                    fl.longitude = LocatorFunctions.nmeaTodegrees(newCoordinate);

                }
                else
                {
                    fl.latitude = null;
                    fl.longitude = null;
                }

                // The line is counted only after it is stored, so for the current file
                // fileLinesCount matches the number of lines added.
                logFile.lines.Add(fl);
                fileLinesCount++;

            }
            catch
            {
                return false;
            }

            return true;
        }
        #endregion
        #region Clock routine

        /// <summary>
        /// Runs one state machine step per call, then works out progress as percentages: 50 of 200
        /// lines gives 25.0. The status goes to listeners on every call, changed or not.
        /// </summary>
        public override void clock()
        {

            scanStateMachine();

            if (fileLinesExpected != 0)
            {
                status.fileDownloadProgress = ((double)fileLinesCount / (double)fileLinesExpected) * 100.0;
            }
            else
            {
                status.fileDownloadProgress = 0;
            }

            if (filesExpected != 0)
            {
                status.overallDownloadProgress = ((double)filesCount / (double)filesExpected) * 100.0;
            }
            else
            {
                status.overallDownloadProgress = 0;
            }

            if (CommsStatusEventHandler != null)
            {
                CommsStatusEventHandler(status);
            }

        }
        /// <summary>
        /// Reads the day at 0-1, the month at 3-4, a two-digit year at 6-7 counted from 2000, the
        /// hour at 9-10, the minute at 12-13 and, when asked, the seconds at 15-16; separator
        /// characters are not checked. Any parse or range failure returns the default DateTime.
        /// </summary>
        private DateTime convertLocatorDateTimeString(string strDateTime, bool withSeconds)
        {
            DateTime dt = new DateTime();

            try
            {

                int lday = int.Parse(strDateTime.Substring(0, 2));
                int lmon = int.Parse(strDateTime.Substring(3, 2));
                int lyear = int.Parse(strDateTime.Substring(6, 2)) + 2000;

                int lhour = int.Parse(strDateTime.Substring(9, 2));
                int lmin = int.Parse(strDateTime.Substring(12, 2));
                int lsec = (withSeconds) ? int.Parse(strDateTime.Substring(15, 2)) : 0;

                dt = new DateTime(lyear, lmon, lday, lhour, lmin, lsec);

            }
            catch
            {

            }

            return (dt);
        }
        #endregion

        #region State handling
        /// <summary>
        /// After the base handling, maps each state to the coarser status.mode shown to listeners.
        /// Four states report Searching: the file list wait, the common details wait, and both date
        /// search states.
        /// </summary>
        protected override void setNextState(LocatorCommState nextState)
        {

            // Inherited function to handle state entry, effectively

            base.setNextState(nextState);

            switch (nextState)
            {
                case LocatorCommState.WaitingForDeviceType:
                    status.mode = LocatorCommsMode.NotConnected;
                    break;
                case LocatorCommState.WaitingForReplyContactDetails:
                    status.mode = LocatorCommsMode.Connecting;
                    break;
                case LocatorCommState.Ready:
                    status.mode = LocatorCommsMode.Connected;
                    break;
                case LocatorCommState.WaitingForReplyFileList:
                    status.mode = LocatorCommsMode.Searching;
                    break;
                case LocatorCommState.DownloadReady:
                    status.mode = LocatorCommsMode.InDownloadMode;
                    break;
                case LocatorCommState.WaitingForReplyFileDetails:
                    status.mode = LocatorCommsMode.RetrievingFiles;
                    break;
                case LocatorCommState.WaitingForReplyFileContent:
                    status.mode = LocatorCommsMode.RetrievingFiles;
                    break;
                case LocatorCommState.DateSearch:
                    status.mode = LocatorCommsMode.Searching;
                    break;
                case LocatorCommState.WaitingForReplyDateSearchFileDetails:
                    status.mode = LocatorCommsMode.Searching;
                    break;
                case LocatorCommState.WaitingForReplyCommonDetails:
                    status.mode = LocatorCommsMode.Searching;
                    break;

            }

        }
        /// <summary>
        /// Takes at most one message per call and hands it to the parser of the current state. When
        /// nothing is complete, str is empty and every parser rejects it.
        /// </summary>
        private void scanStateMachine()
        {

            int searchFileNumber = 0;

            bool reqTimedOut = false;
            bool isHeadFound = false;

            string str = getReceivedMessage();

            LocatorCommState state = getState();

            switch (state)
            {
                case LocatorCommState.WaitingForDeviceType:
                    {
                        if (isStateEntry())
                        {
                            commsDebugLog("In state WaitingForDeviceType");
                        }

                        // The first valid identity string ends the wait. The PC and device clocks
                        // are recorded together as the connection time, then contact details are
                        // requested.
                        if (processContinuousString(str))
                        {
                            connectPcDate = DateTime.Now.ToString("dd/MM/yyyy");
                            connectPcTime = DateTime.Now.ToString("HH:mm:ss");
                            connectRtcDate = currentRtcDate;
                            connectRtcTime = currentRtcTime;

                            getContactDetails();


                        }

                    }
                    break;
                case LocatorCommState.WaitingForReplyContactDetails:
                    {
                        if (isStateEntry())
                        {
                            commsDebugLog("In state WaitingForReplyContactDetails");
                        }


                        // On timeout the request is sent again; getContactDetails flushes the
                        // buffer and re-enters this state.
                        if (isTimedOut())
                        {
                            commsDebugLog("Timeout in WaitingForReplyContactDetails");
                            getContactDetails();
                        }

                        if (processContactDetailsString(str))
                        {
                            setNextState(LocatorCommState.Ready);
                            commEnding = LocatorExpectedEnding.CRorLF;
                            expectedNumberOfCharacters = 0;
                        }

                    }
                    break;

                case LocatorCommState.Ready:
                    {
                        
                        if (isStateEntry())
                        {
                            commsDebugLog("In state Ready");
                        }

                        // Identity strings keep arriving while Ready; each valid one refreshes
                        // identity and is passed to listeners.
                        if (processContinuousString(str))
                        {

                            if (ReceivedIdentityEventHandler != null)
                            {
                                ReceivedIdentityEventHandler(identity);
                            }

                        }

                    }
                    break;
                case LocatorCommState.WaitingForReplyFileList:
                    {
                        
                        if (isStateEntry())
                        {
                            commsDebugLog("In state WaitingForReplyFileList");
                        }

                        // This state has no timeout. It waits until a file list reply parses, then
                        // asks for the common details.
                        if (processFileListString(str))
                        {
                            getCommonDetails();
                        }

                    }
                    break;

                case LocatorCommState.WaitingForReplyCommonDetails:
                    {

                        if (isStateEntry())
                        {
                            commsDebugLog("In state WaitingForReplyCommonDetails");
                        }

                        if (isTimedOut())
                        {
                            commsDebugLog("Timeout in WaitingForReplyCommonDetails");
                            getCommonDetails();
                        }

                        // The model details complete the setup; from DownloadReady the download
                        // and date search requests are accepted.
                        if (processCommonDetailsString(str))
                        {
                            setNextState(LocatorCommState.DownloadReady);
                        }

                    }
                    break;
                // Idle, waiting for getAllFiles, getRangeOfFiles or getFileRangeForDate.
                case LocatorCommState.DownloadReady:
                    {
                        if (isStateEntry())
                        {
                            commsDebugLog("In state DownloadReady");
                        }
                    }
                    break;
                case LocatorCommState.WaitingForReplyFileDetails:
                    {
                        if (isStateEntry())
                        {
                            commsDebugLog("In state WaitingForReplyFileDetails");
                        }
                        // A valid header starts the file: content is requested with "Main", and
                        // the file counts toward overall progress from this point.
                        if (processFileDetailString(str))
                        {
                            sendMain();
                            filesCount++;
                            setNextState(LocatorCommState.WaitingForReplyFileContent);
                            commEnding = LocatorExpectedEnding.CRorLF;
                            expectedNumberOfCharacters = 0;

                        }
                    }
                    break;
                case LocatorCommState.WaitingForReplyFileContent:
                    {
                        if (isStateEntry())
                        {
                            commsDebugLog("In state WaitingForReplyFileContent");
                        }
                        // Three things finish a file: a timeout, a "Head" line arriving before all
                        // lines did, or the last expected line. In the first two cases the file is
                        // saved with the lines received so far.
                        if (isTimedOut())
                        {
                            string msg = String.Format("Timeout in WaitingForReplyFileContent (Serial:{0} File:{1})", logFile.serialNumber, logFile.fileIndex);
                            commsDebugLog(msg);
                            reqTimedOut = true;
                        }

                        if ((str.Length >= 4) && (str.Substring(0, 4) == "Head"))
                        {
                            string msg = String.Format("Head received in WaitingForReplyFileContent (Serial:{0} File:{1})", logFile.serialNumber, logFile.fileIndex);
                            commsDebugLog(msg);
                            reqTimedOut = true;
                            isHeadFound = true;
                        }

                        if (!reqTimedOut)
                        {

                            // A line that does not parse, including no message at all, keeps the
                            // wait going without restarting the timeout.
                            if (!processFileContentString(str))
                            {
                                return;
                            }

                            // Each accepted line restarts the timeout, so only silence between
                            // lines ends a file early.
                            resetTimeOutTimer();

                            if (fileLinesCount < fileLinesExpected)
                            {
                                return;
                            }

                        }

                        // Files go into one folder per serial number under the destination folder,
                        // which is created if needed.
                        string destPath = String.Format("{0}{1}\\", logFileDestinationFolder, logFile.serialNumber);
                        Directory.CreateDirectory(destPath);


                        string fileIndex;

                        if (fourCharFileNumbers)
                        {
                            fileIndex = logFile.fileIndex.ToString("0000");
                        }
                        else
                        {
                            fileIndex = logFile.fileIndex.ToString("000");
                        }

                        // serialNumber is a string, so the 000000 format is ignored and the serial
                        // appears as received. For example, destination c:\, serial 123456 and
                        // file 7 with three digits give c:\123456\sn123456_f007_, followed by the
                        // six-character file date and .CSV.
                        string strFilename = "{0}sn{1:000000}_f{2}_{3}.CSV";
                        string localFilename = string.Format(strFilename, destPath, logFile.serialNumber, fileIndex, logFile.fileDateString);
                        bool fileSaved = false;

                        try
                        {
                            // Delete first, incase a previous transfer caused a read only CSV file to occupy the required name
                            if (File.Exists(localFilename) == true)
                            {
                                File.SetAttributes(localFilename, File.GetAttributes(localFilename) & ~(FileAttributes.ReadOnly));
                                File.Delete(localFilename);
                            }

                            logFile.writeCsvFile(localFilename, listSeparator);
                            fileSaved = true;

                            // The file is marked read-only after writing. Any failure in deleting,
                            // writing or marking is swallowed, and fileSaved is true only if
                            // writeCsvFile returned.
                            File.SetAttributes(localFilename, File.GetAttributes(localFilename) | FileAttributes.ReadOnly);
                        }
                        catch
                        {
                        }

                        // A file that could not be written is not reported, so it is never
                        // queued for import.
                        if (fileSaved && ReceivedFileEventHandler != null)
                        {
                            ReceivedFileEventHandler(localFilename);
                        }

                        // The Head line that ended this file has already been taken from the
                        // buffer, so it is parsed at once as the next file's header. If it fails
                        // to parse, the machine stays in this state.
                        if (isHeadFound)
                        {
                            if (!processFileDetailString(str))
                            {
                                return;
                            }
                            sendMain();
                            filesCount++;
                            setNextState(LocatorCommState.WaitingForReplyFileContent);
                            commEnding = LocatorExpectedEnding.CRorLF;
                            expectedNumberOfCharacters = 0;

                        }
                        else
                        {
                            // Otherwise the next header is awaited in WaitingForReplyFileDetails.
                            setNextState(LocatorCommState.WaitingForReplyFileDetails);
                            commEnding = LocatorExpectedEnding.CRorLF;
                        }
                    }
                    break;

                case LocatorCommState.DateSearch:
                    {
                        if (isStateEntry())
                        {
                            commsDebugLog("In state DateSearch");
                        }

                        switch (searchStage)
                        {
                            case 0:

                                // Each block is searched only if the file list gave it nonzero
                                // bounds; an empty new block goes straight to stage 8.
                                if ((newFileStart > 0) && (newFileEnd > 0))
                                {
                                    dateSearcher.Reinitialise(newFileStart, newFileEnd, BinaryDateSearch.SearchType.FirstOfBlock);
                                    searchStage = 1;
                                    searchDone = false;
                                }
                                else
                                {
                                    searchStage = 8;
                                }

                                break;

                            // Odd stages probe one file at a time. The header at the searcher's
                            // current position is requested, and the reply state feeds its date
                            // back until searchDone is set.
                            case 1:

                                if (searchDone)
                                {
                                    searchStage = 2;
                                }
                                else
                                {
                                    searchFileNumber = dateSearcher.GetCurrentPosition();

                                    sendIndex(searchFileNumber);
                                    setNextState(LocatorCommState.WaitingForReplyDateSearchFileDetails);
                                    commEnding = LocatorExpectedEnding.CRorLF;
                                }
                                break;

                            // Even stages follow a finished search and restart the searcher on the
                            // same block for its LastOfBlock position. Each takes one tick without
                            // sending anything.
                            case 2:

                                dateSearcher.Reinitialise(newFileStart, newFileEnd, BinaryDateSearch.SearchType.LastOfBlock);
                                searchStage = 3;

                                searchDone = false;

                                break;

                            case 3:

                                if (searchDone)
                                {
                                    searchStage = 4;
                                }
                                else
                                {
                                    searchFileNumber = dateSearcher.GetCurrentPosition();

                                    sendIndex(searchFileNumber);
                                    setNextState(LocatorCommState.WaitingForReplyDateSearchFileDetails);
                                    commEnding = LocatorExpectedEnding.CRorLF;
                                }

                                break;

                            // Stages 4-7 repeat stages 0-3 for the old block.
                            case 4:

                                if ((oldFileStart > 0) && (oldFileEnd > 0))
                                {
                                    dateSearcher.Reinitialise(oldFileStart, oldFileEnd, BinaryDateSearch.SearchType.FirstOfBlock);
                                    searchStage = 5;
                                    searchDone = false;
                                }
                                else
                                {
                                    searchStage = 8;
                                }

                                break;

                            case 5:

                                if (searchDone)
                                {
                                    searchStage = 6;
                                }
                                else
                                {
                                    searchFileNumber = dateSearcher.GetCurrentPosition();

                                    sendIndex(searchFileNumber);
                                    setNextState(LocatorCommState.WaitingForReplyDateSearchFileDetails);
                                    commEnding = LocatorExpectedEnding.CRorLF;
                                }

                                break;

                            case 6:

                                dateSearcher.Reinitialise(oldFileStart, oldFileEnd, BinaryDateSearch.SearchType.LastOfBlock);
                                searchStage = 7;

                                searchDone = false;

                                break;

                            case 7:

                                if (searchDone)
                                {
                                    searchStage = 8;
                                }
                                else
                                {
                                    searchFileNumber = dateSearcher.GetCurrentPosition();

                                    sendIndex(searchFileNumber);
                                    setNextState(LocatorCommState.WaitingForReplyDateSearchFileDetails);
                                    commEnding = LocatorExpectedEnding.CRorLF;
                                }

                                break;

                            // Negative bounds in the finished list are replaced with 0 before it
                            // is reported, and the machine then returns to DownloadReady.
                            case 8:

                                dateSearchFileList.source = FileList.Source.DateSearchFileList;

                                if (dateSearchFileList.newFileStart < 0) dateSearchFileList.newFileStart = 0;
                                if (dateSearchFileList.newFileEnd < 0) dateSearchFileList.newFileEnd = 0;
                                if (dateSearchFileList.oldFileStart < 0) dateSearchFileList.oldFileStart = 0;
                                if (dateSearchFileList.oldFileEnd < 0) dateSearchFileList.oldFileEnd = 0;

                                if (ReceivedFileListEventHandler != null)
                                {
                                    ReceivedFileListEventHandler(dateSearchFileList);
                                }

                                setNextState(LocatorCommState.DownloadReady);
                                commEnding = LocatorExpectedEnding.CRorLF;

                                break;

                        }

                    }
                    break;
                // This state has no timeout; the search waits until a header parses.
                case LocatorCommState.WaitingForReplyDateSearchFileDetails:
                    {
                        if (isStateEntry())
                        {
                            commsDebugLog("In state WaitingForReplyDateSearchFileDetails");
                        }

                        if (processDateSearchFileDetailString(str))
                        {
                            // STILL_LOOKING means the search needs another probe. Any other value
                            // is the found file number, stored in the bound that belongs to the
                            // current stage.
                            int searchResult = dateSearcher.SearchCurrent(currentSearchDate, currentSearchFileDate);

                            // Either way the machine returns to DateSearch, which probes again or,
                            // with searchDone set, moves to the next stage.
                            if (searchResult == BinaryDateSearch.STILL_LOOKING)
                            {
                                setNextState(LocatorCommState.DateSearch);
                            }
                            else
                            {
                                if (searchStage == 1) dateSearchFileList.newFileStart = searchResult;
                                if (searchStage == 3) dateSearchFileList.newFileEnd = searchResult;
                                if (searchStage == 5) dateSearchFileList.oldFileStart = searchResult;
                                if (searchStage == 7) dateSearchFileList.oldFileEnd = searchResult;

                                searchDone = true;
                                setNextState(LocatorCommState.DateSearch);
                            }

                            commEnding = LocatorExpectedEnding.CRorLF;

                        }
                    }
                    break;
            }
        }
        #endregion

    }
}
