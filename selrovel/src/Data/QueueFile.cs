/*
 * Writes and reads small text files that queue one file name for import, together with a retry
 * count. setPath sets the folder that every instance uses. write names each file with a five-digit
 * counter followed by a GUID, and read parses a named file from that folder back into the two
 * public fields.
 */
using System;
using System.IO;

namespace selrovel.Data
{
    class QueueFile
    {
        public string fileNameToQueue = "";
        public int retryCount = 0;

        static int order = 0;
        static string queuePath = "";

        public static void setPath(string path)
        {
            queuePath = path;
        }

        public void write()
        {
            try
            {
                // The zero-padded counter prefix makes names sort in write order within a run, as
                // in 00042_<guid>.txt. After 99999 the counter wraps to 0.
                string fileName = Path.Combine(queuePath, String.Format("{0}_{1}.txt", order.ToString("00000"), Guid.NewGuid()));
                order++;
                if (order > 99999) order = 0;
                StreamWriter w = new StreamWriter(fileName);
                w.WriteLine("IMPORT=" + fileNameToQueue);
                w.WriteLine("RETRY=" + retryCount);
                w.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns false if either line is missing, lacks its prefix, or is too short for
        /// Substring, since the catch turns the exception into false. Both fields are cleared
        /// first, so a failure on the RETRY line can still leave fileNameToQueue set. A RETRY value
        /// that will not parse becomes 0 and the method still returns true.
        /// </summary>
        public bool read(string queueFileName)
        {
            try
            {
                string fileName = Path.Combine(queuePath, queueFileName);
                StreamReader r = new StreamReader(fileName);
                fileNameToQueue = "";
                retryCount = 0;
                string result = r.ReadLine();
                string retries = r.ReadLine();
                r.Close();
                if (result == null || retries == null) return false;

                if (result.Substring(0, 7) != "IMPORT=") return false;
                fileNameToQueue = result.Substring(7);
                if (retries.Substring(0, 6) != "RETRY=") return false;
                try
                {
                    retryCount = int.Parse(retries.Substring(6));
                }
                catch
                {
                    retryCount = 0;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
