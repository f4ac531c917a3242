using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace selrovel.Tests
{
    /// <summary>
    /// Plays an iSeries locator on a local TCP port, which the wcl stand-in connects to. It sends
    /// the continuous identity string when a link opens, and answers the commands IseriesLocator
    /// sends with the lines it parses. Every byte received is kept for the tests to check.
    /// </summary>
    class FakeLocator : IDisposable
    {
        public const string Serial = "123456";
        public const string Firmware = "V123";
        public const string User = "JSMITH";
        public const string Contact = "BOB   ";
        public const string Telephone = "0123456789012";

        /// <summary>The model the identity string gives.</summary>
        public string Model = "650";
        /// <summary>When set, a link first gets an identity string cut to this length before its CR.</summary>
        public int CutIdentityLength;
        public int NewFileEnd = 3;
        public int OldFileStart = 10;
        public int OldFileEnd = 12;
        /// <summary>File index to its date, ddMMyy.</summary>
        public Dictionary<int, string> FileDates = new Dictionary<int, string>
        {
            { 1, "101226" }, { 2, "131226" }, { 3, "131226" }, { 10, "011126" }, { 11, "011126" }, { 12, "021126" }
        };

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder received = new StringBuilder();
        private readonly Queue<int> filesToSend = new Queue<int>();
        private NetworkStream stream;
        private int currentFile;

        public FakeLocator()
        {
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public string Received
        {
            get { lock (received) return received.ToString(); }
        }

        /// <summary>
        /// The continuous string in the layout with "DP" first: depth, unit, mode, signal and
        /// the other fields at the offsets IseriesLocator reads them from.
        /// </summary>
        public string IdentityString()
        {
            char[] s = new string(' ', 62).ToCharArray();
            Action<int, string> put = (offset, text) => text.CopyTo(0, s, offset, text.Length);
            put(0, "DP");
            put(2, "0042");
            put(8, "M");
            put(11, "7");
            put(14, "05");
            put(18, Model);
            put(23, Serial);
            put(31, "12");
            put(35, "3");
            put(38, "1");
            put(41, Firmware);
            put(47, "13/12/26");
            put(57, "14:30");
            return new string(s) + "\r";
        }

        public static string ContentLine(int second, bool withPosition)
        {
            string line = string.Format("T13/12/26 15:30:{0:00} 12 7 8 1 45 1ML {1}", second, withPosition ? "123" : "---");
            if (withPosition)
                line += "+5130.0000-00015.0000";
            return line + "\r";
        }

        private static string header(int index, string date)
        {
            return string.Format("Head{0:000}{1:000},000000,002000000,{2},\r", index % 256, index / 256, date);
        }

        private void serve()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    stream = client.GetStream();
                    send((CutIdentityLength > 0 ? IdentityString().Substring(0, CutIdentityLength) + "\r" : "") + IdentityString());
                    byte[] buffer = new byte[1024];
                    string pending = "";
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        string text = Encoding.ASCII.GetString(buffer, 0, count);
                        lock (received) received.Append(text);
                        pending += text;
                        Match m;
                        while ((m = Regex.Match(pending, @"rxyz|ExitlogFile|Common|Index(\d{3})(\d{3})|All|Main")).Success)
                        {
                            pending = pending.Substring(m.Index + m.Length);
                            answer(m);
                        }
                    }
                    client.Close();
                }
            }
            catch (Exception) { }
        }

        private void answer(Match m)
        {
            switch (m.Value)
            {
                case "rxyz":
                    send("i" + User + " m" + Contact + " p" + Telephone + IdentityString());
                    break;
                case "ExitlogFile":
                    send(string.Format("File{0:000} {1:000}{2:000}\r", NewFileEnd, OldFileStart, OldFileEnd));
                    break;
                case "Common":
                    send("SN" + Serial + "0000000" + "1" + "0000000\r");
                    break;
                case "All":
                    for (int i = 1; i <= NewFileEnd; i++) filesToSend.Enqueue(i);
                    for (int i = OldFileStart; i <= OldFileEnd; i++) filesToSend.Enqueue(i);
                    sendNextHeader();
                    break;
                case "Main":
                    send(ContentLine(currentFile, true) + ContentLine(currentFile + 1, false));
                    sendNextHeader();
                    break;
                default:
                    for (int i = int.Parse(m.Groups[1].Value); i <= int.Parse(m.Groups[2].Value); i++)
                        filesToSend.Enqueue(i);
                    sendNextHeader();
                    break;
            }
        }

        /// <summary>
        /// The next file's header follows the last content line; after the last file the device
        /// goes back to streaming its identity.
        /// </summary>
        private void sendNextHeader()
        {
            if (filesToSend.Count == 0)
            {
                send(IdentityString());
                return;
            }
            currentFile = filesToSend.Dequeue();
            send(header(currentFile, FileDates[currentFile]));
        }

        private void send(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            listener.Stop();
            if (stream != null) stream.Close();
        }
    }
}
