using CalbeRel.LocatorCommunications;
using System;
using System.Linq;

namespace CalbeRel.Locators
{
    /// <summary>
    /// Abstract base class and interface for all locators
    /// </summary>
    public abstract class Locator
    {
        #region Delegates
        public delegate void CommsStatusDelegate(LocatorCommsStatus status);
        public delegate void CommsTimeoutDelegate();
        public delegate void ReceivedFileDelegate(string filename);
        public delegate void ReceivedFileListDelegate(FileList filelist);
        public delegate void ReceivedIdentityDelegate(LocatorIdentity identity);
        #endregion

        #region Protected declarations
        protected const int RECEIVE_BUFFER_SIZE = 200000;
        protected int receiveInputPointer;      // index for building rx lines
        protected LocatorExpectedEnding commEnding;
        /// <summary>
        /// Used together with commEnding to decide when a reply is complete.
        /// </summary>
        protected int expectedNumberOfCharacters;   // the number of characters the response from the locator is expected to have
        protected ICommsChannel channel;          // the communications channel object
        #endregion

        #region Local declarations
        #region State Variables
        private LocatorCommState commState;
        private bool stateEntry;
        #endregion

        #region Debugging
        private bool commsDebugMode;
        #endregion

        // delegate callbacks to Client object. Performed here rather than in the
        // client because all the communications processing is done by the derived (locator type specific)
        // class objects, which don't have access to the Client object.
        protected ReceivedIdentityDelegate ReceivedIdentityEventHandler;
        protected ReceivedFileListDelegate ReceivedFileListEventHandler;
        protected ReceivedFileDelegate ReceivedFileEventHandler;
        protected CommsStatusDelegate CommsStatusEventHandler;
        protected CommsTimeoutDelegate CommsTimeoutEventHandler;

        #endregion

        #region Locator type independent public data types

        /// <summary>
        /// Device identity
        /// </summary>
        public LocatorIdentity identity = new LocatorIdentity();

        /// <summary>
        /// Comms protocol status
        /// </summary>
        public LocatorCommsStatus status = new LocatorCommsStatus();

        /// <summary>
        /// Holds one incoming packet; receiveInputPointer is the next free index, so any data
        /// beyond RECEIVE_BUFFER_SIZE bytes cannot be stored.
        /// </summary>
        protected byte[] receiveBuffer = new byte[RECEIVE_BUFFER_SIZE];             // buffer that receives data from channel object
        #endregion

        #region Local Timing
        private System.Diagnostics.Stopwatch replyTimeoutTimer = new System.Diagnostics.Stopwatch();
        // set to store locator response time
        private long replyTimeoutMsec = 500;

        #endregion

        #region Local Debug
        private string commsDebugFileName = "";
        #endregion



        #region Public Interface
        public string serialNumber { get; set; }
        public string deviceType { get; set; }
        public string swVersion { get; set; }

        #region Locator communications type agnostic commands that must be implemented by
        // all derived classes.
        /// <summary>
        /// Send command to locator. A generic interface is used that permits direct strings to be sent
        /// to the locator. This is useful for testing locator-side parameters or dormant atrributes such
        /// as auto-off time in a general way, permitting future upgrade as new device behaviours become available.
        /// </summary>
        /// <param name="commandString">Command to be passed to the locator in string format</param>
        /// <returns>Boolean success for accepting the command.</returns>
        public abstract bool sendCommand(string commandString);
        /// <summary>
        /// Set Locator Date (string format: "dd/mm/yy")
        /// </summary>
        /// <returns></returns>
        public abstract LocatorResult setDate(string dateString);
        /// <summary>
        /// Set Locator Time (string format: "hh:mm:ss", 24 hour)
        /// </summary>
        /// <returns></returns>
        public abstract LocatorResult setTime(string timeString);
        /// <summary>
        /// Write serial number to locator
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public abstract LocatorResult setSerialNumber(string serialNumber);
        /// <summary>
        /// Set Locator CAl Date (string format: "dd/mm/yy")
        /// </summary>
        /// <param name="calDateString"></param>
        /// <returns></returns>
        public abstract LocatorResult setCalDate(string calDateString);
        public abstract LocatorResult setUserId(string userId);
        public abstract LocatorResult setContactName(string contactName);
        public abstract LocatorResult setTelephone(string telephone);
        public abstract LocatorResult requestContactDetails();
        public abstract LocatorResult enterDownloadMode();
        public abstract LocatorResult getFileDetails(int fileNumber);
        public abstract LocatorResult setFileDestination(string destinationPath);
        public abstract LocatorResult setListSeparator(string sep);
        public abstract LocatorResult setTransferredByName(string username);
        public abstract LocatorResult getAllFiles();
        public abstract LocatorResult getRangeOfFiles(int start, int end);
        public abstract LocatorResult abortDownload();
        public abstract LocatorResult disconnect();
        /// <summary>
        /// Search for 1 or more files that contain, ar are in the recording date range that includes the
        /// supplied date.
        /// </summary>
        /// <param name="searchDateTime"></param>
        /// <returns></returns>
        public abstract LocatorResult getFileRangeForDate(DateTime searchDateTime);
        /// <summary>
        /// Derived classes copy channel data into receiveBuffer here; channel must first be set
        /// through setCommsChannel.
        /// </summary>
        public abstract void getReceiveDataFromChannel();

        public void addReceivedIdentityEventHandler(ReceivedIdentityDelegate handler)
        {
            // Handlers are combined with +=, so adding the same handler twice makes it run twice
            // for each event.
            this.ReceivedIdentityEventHandler += handler;
        }
        public void addReceivedFileListEventHandler(ReceivedFileListDelegate handler)
        {
            this.ReceivedFileListEventHandler += handler;
        }
        public void addReceivedFileEventHandler(ReceivedFileDelegate handler)
        {
            this.ReceivedFileEventHandler += handler;
        }
        public void addCommsTimeoutEventHandler(CommsTimeoutDelegate handler)
        {
            this.CommsTimeoutEventHandler += handler;
        }
        public void addCommsStatusEventHandler(CommsStatusDelegate handler)
        {
            this.CommsStatusEventHandler += handler;
        }
        /// <summary>
        /// Set the time that the locator waits after sending a command for the response
        /// </summary>
        /// <param name="msec"></param>
        public void setReplyTimeout(long msec)
        {
            // Takes effect on the next isTimedOut check, including for the state already in
            // progress, because only the limit changes and not the timer.
            replyTimeoutMsec = msec;
        }

 
        #endregion

        #region Generic Locator functions
        // Clock function to be called in timer loop to comms
        public abstract void clock();

        // Set the filename for writing of debug text for the serial port communications
        public void setCommsDebugFileName(string filename)
        {
            commsDebugFileName = filename;
            // An empty filename turns comms logging off; any other value turns it on, and later
            // writes go to that file.
            if (commsDebugFileName != "")
                commsDebugMode = true;
            else
                commsDebugMode = false;
        }

        public void setCommsChannel(ICommsChannel commsChannel)
        {
            this.channel = commsChannel;
        }

        #endregion
        #endregion

        #region Debugging tools
        /// <summary>
        /// Writes a formatted view of the receive data packet to a debug text file
        /// </summary>
        /// <param name="data"></param>
        protected void debugSaveReceiveData(Byte[] data)
        {
            // Always appends to a fixed path, whatever setCommsDebugFileName was given, and does
            // not check commsDebugMode.
            System.IO.FileStream fs = new System.IO.FileStream(@"c:\tmtest.txt", System.IO.FileMode.Append, System.IO.FileAccess.Write);
            // Each packet is written as CR, '>', '>' then the raw bytes then CR LF, so packets can
            // be told apart in the file.
            byte[] startBytes = new byte[3] { 13, 62, 62 };
            byte[] endBytes = new byte[2] { 13, 10 };
            fs.Write(startBytes, 0, startBytes.Length);
            fs.Write(data, 0, data.Length);
            fs.Write(endBytes, 0, endBytes.Length);
            fs.Close();
        }
        /// <summary>
        /// Appends a supplied data to a supplied filename, prefixed with the current date and time.
        /// Typically used for logging Rx and Tx transactions for debugging.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="data"></param>
        protected void debugLog(string fileName, string data)
        {
            // The same timestamp layout is used by commsDebugLog, e.g. 05032024_14:07:09 for 5
            // March 2024 at 14:07:09.
            string timeStampStr = System.DateTime.Now.ToString("ddMMyyyy_HH:mm:ss");
            // Opened in append mode; unlike commsDebugLog, exceptions here reach the caller.
            System.IO.TextWriter w = new System.IO.StreamWriter(fileName, true);
            w.WriteLine(timeStampStr + "," + data);
            w.Close();
        }

        protected void commsDebugLog(String data)
        {
            // Returns at once when logging is off, so callers may log on every transaction without
            // checking the mode themselves.
            if (!commsDebugMode) return;
            try
            {
                string timeStampStr = System.DateTime.Now.ToString("ddMMyyyy_HH:mm:ss");
                System.IO.TextWriter w = new System.IO.StreamWriter(commsDebugFileName, true);
                w.WriteLine(timeStampStr + "," + data);
                w.Close();
            }
            catch
            {

            }
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Clears the receive buffer input pointe, preparing for building a new 
        /// incoming packet
        /// </summary>
        protected void flushReceiveBuffer()
        {
            // Only the write index is reset; older bytes stay in the buffer and are simply
            // overwritten by the next packet.
            receiveInputPointer = 0;
        }
        /// <summary>
        /// Sets the comms protocol state, puts the protocol handler into state entry mode
        /// and starts the communications reply timer
        /// </summary>
        /// <param name="nextState"></param>
        protected virtual void setNextState(LocatorCommState nextState)
        {
            // The order matters: the state is set, entry is flagged, then the reply timer
            // restarts, so every state measures its timeout from the moment it was entered.
            commState = nextState;
            stateEntry = true;
            replyTimeoutTimer.Restart();
        }
        /// <summary>
        /// returns the current comms state
        /// </summary>
        /// <returns></returns>
        protected LocatorCommState getState()
        {
            return commState;
        }
        /// <summary>
        /// Returns whether the state protocol handler is in state entry mode
        /// </summary>
        /// <returns></returns>
        protected bool isStateEntry()
        {
            // Reading the flag clears it, so within a state only the first call returns true; a
            // second check in the same pass always sees false.
            if (stateEntry)
            {
                stateEntry = false;
                return true;
            }
            else
                return false;
        }
        /// <summary>
        ///  Indicates if a communications timeout has elapsed
        /// </summary>
        /// <returns></returns>
        protected bool isTimedOut()
        {
            // Strictly greater than, so with the default of 500 msec a reply at exactly 500 msec
            // still counts as in time and only 501 or more times out.
            if (replyTimeoutTimer.ElapsedMilliseconds > replyTimeoutMsec)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Resets the communications time, used if a timeout is to be ignored during
        /// the algorithmic execution of retries
        /// </summary>
        protected void resetTimeOutTimer()
        {
            // Restarts the timer without touching the state or the entry flag, so a retry gets a
            // full new reply window while staying in the same state.
            replyTimeoutTimer.Restart();
        }
        #endregion
    }
}
