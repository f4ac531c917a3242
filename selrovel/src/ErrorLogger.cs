/*
 * Appends one CSV line per message to a monthly file named yyyy_MM.csv in the folder given to
 * setLogPath. Each line holds the timestamp and the quoted function name, log type and message.
 * Any failure is swallowed, so logging never throws to the caller.
 */
using System;
using System.IO;

namespace selrovel
{
    class ErrorLogger
    {
        private static string logPath = "";

        public enum LogType { Exception, Information, Debug };

        public static void setLogPath(string pathForLogs)
        {
            logPath = pathForLogs;
        }

        public static void log(string functionName, LogType type, string msg)
        {
            try
            {
                // errors are logged to a file "yyyy_mm.csv"
                DateTime dt = System.DateTime.Now;
                string fileName = String.Format("{0:yyyy_MM}.csv", dt);
                string path = Path.Combine(logPath, fileName);

                TextWriter tw = new StreamWriter(path, true);
                string dateStr = dt.ToString("dd-MM-yyyy HH:mm:ss");
                // Line breaks become spaces so that each entry stays on one CSV row.
                msg = msg.Replace("\n", " ");
                msg = msg.Replace("\r", " ");
                tw.WriteLine(dateStr + ",\"" + functionName + "\",\"" + type.ToString() + "\",\"" + msg + "\"");
                tw.Close();
            }
            catch
            {
            }
        }
    }
}
