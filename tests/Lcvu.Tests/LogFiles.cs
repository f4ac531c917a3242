using CalbeRel.Locators;
using System;
using System.IO;

namespace selrovel.Tests
{
    /// <summary>
    /// Makes log files as a download writes them, with IseriesFile.writeCsvFile, and a database
    /// in a new folder as the program's start sets it up.
    /// </summary>
    static class LogFiles
    {
        public const string Serial = "123456";

        public static string NewDatabase()
        {
            string folder = TestFolder.Create();
            ErrorLogger.setLogPath(folder);
            DataInterface.setDatabasePath(folder);
            DataInterface.checkDatabase();
            return folder;
        }

        /// <summary>
        /// One reading a second from start, one per mode. Even readings carry a position, the
        /// second has no depth, and the last has the EST result given.
        /// </summary>
        public static string Write(string folder, int fileIndex, DateTime start, string[] modes, string lastEst = "Yes/PAS", string serial = Serial)
        {
            IseriesFile file = new IseriesFile
            {
                transferredBy = "Tester",
                transferDateTime = new DateTime(2026, 12, 14, 9, 0, 0),
                rtcDateTime = new DateTime(2026, 12, 14, 9, 5, 0),
                fileIndex = fileIndex,
                fileStartAddress = 256,
                fileLength = modes.Length,
                serialNumber = serial,
                userID = "JSMITH",
                firmwareVersion = "V123",
                model = "650"
            };
            for (int i = 0; i < modes.Length; i++)
            {
                file.lines.Add(new IseriesFileLine
                {
                    logDateTime = start.AddSeconds(i),
                    calDueMonths = 12,
                    estPerformed = (i == modes.Length - 1) ? lastEst : "No",
                    batteryLevel = 8,
                    mode = modes[i],
                    signal = 40 + i,
                    hazard = (i == 0),
                    unit = "M",
                    lineOrSonde = "L",
                    depth = (i == 1) ? (double?)null : 1.5 + i,
                    latitude = (i % 2 == 0) ? 51.5 + i * 0.01 : (double?)null,
                    longitude = (i % 2 == 0) ? -0.25 : (double?)null
                });
            }
            string fileName = Path.Combine(folder, string.Format("sn{0}_f{1:000}_{2:ddMMyy}.CSV", serial, fileIndex, start));
            file.writeCsvFile(fileName);
            return fileName;
        }
    }
}
