/*
 * Exercises the SQLite storage layer from end to end. Each test points DataInterface at a new
 * folder and writes a locator CSV log with the LogFiles helper. It then imports that log and reads
 * the tables back with raw SQL through query. Together the tests cover creating the schema,
 * importing all or nothing, refusing a duplicate import, culture-independent decimals, the fleet,
 * activity and content listings, rebuilding an IseriesFile from stored rows, and the queue file
 * read by the import worker.
 */
using CalbeRel.Locators;
using selrovel.Data;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace selrovel.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// The tests depend on both the count and the order of these readings. Logs sorted by
        /// LogDate come back as Power, Radio, 8KHz, and only the first and third readings carry a
        /// position.
        /// </summary>
        private static readonly string[] modes = { "Power", "Radio", "8KHz" };
        /// <summary>
        /// This is the first reading's timestamp, and later readings follow one second apart. The
        /// 131226 part of the expected activity and file names follows from this value.
        /// </summary>
        private static readonly DateTime start = new DateTime(2026, 12, 13, 10, 0, 0);

        /// <summary>
        /// Opens a new SQLiteDatabase on whatever file DataInterface currently names and returns
        /// the whole result set. Nothing is cached between calls, so rows written by an import are
        /// visible to the next query.
        /// </summary>
        private static DataTable query(string sql)
        {
            return new SQLiteDatabase(DataInterface.getDatabaseFileName()).GetDataTable(sql);
        }

        [Fact]
        public void CheckDatabaseCreatesTheFiveTablesOnceAndThenFindsTheFile()
        {
            // Both the error log and the database go into an empty folder, so the first
            // checkDatabase call finds no file and must create one.
            string folder = TestFolder.Create();
            ErrorLogger.setLogPath(folder);
            DataInterface.setDatabasePath(folder);

            Assert.True(DataInterface.checkDatabase());
            string dbFile = Path.Combine(folder, "locator.db");
            Assert.Equal(dbFile, DataInterface.getDatabaseFileName());
            Assert.True(File.Exists(dbFile));
            // ORDER BY makes the comparison independent of creation order. An extra or missing
            // table fails this assert.
            Assert.Equal(new[] { "Activities", "DeviceStates", "Locations", "Logs", "Measurements" },
                query("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name").AsEnumerable().Select(r => (string)r["name"]));

            // A second start finds the file and creates nothing.
            Assert.True(DataInterface.checkDatabase());
        }

        [Fact]
        public void ImportStoresEachReadingOnceAndRefusesTheSameFileAgain()
        {
            string folder = LogFiles.NewDatabase();
            // Writes the log for file index 7 with three readings, one per mode.
            string csv = LogFiles.Write(folder, 7, start, modes);

            Assert.True(DataInterface.importCsvFileToDatabase(csv));

            // Single() fails if the import left no activity row or more than one.
            DataRow activity = query("SELECT * FROM Activities").Rows.Cast<DataRow>().Single();
            // The activity name is the log's file name without its extension. The index 7 appears
            // zero-padded as f007.
            Assert.Equal("sn123456_f007_131226", activity["ActivityName"]);
            Assert.Equal(LogFiles.Serial, activity["SerialNumber"]);
            Assert.Equal(start.Date, activity["ActivityDate"]);
            Assert.Equal("Tester", activity["TransferredBy"]);
            Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), activity["TransferDateTime"]);
            Assert.Equal(new DateTime(2026, 12, 14, 9, 5, 0), activity["LocatorDateTime"]);
            Assert.Equal(7, activity["FileIndex"]);
            Assert.Equal(256, activity["FileStartAddr"]);
            Assert.Equal(3, activity["FileLength"]);
            Assert.Equal("JSMITH", activity["UserId"]);
            Assert.Equal("V123", activity["FirmwareVer"]);
            Assert.Equal("650", activity["Model"]);

            // The three per-reading tables are joined on LogId, so a reading missing from any of
            // them would drop out of this result.
            DataTable logs = query("SELECT LogDate, CalDue, Est, Battery, Mode, Hazard, Unit, LineSonde, Signal, Depth " +
                "FROM Logs JOIN DeviceStates USING(LogId) JOIN Measurements USING(LogId) ORDER BY LogDate");
            Assert.Equal(modes, logs.AsEnumerable().Select(r => (string)r["Mode"]));
            Assert.Equal(new object[] { start, start.AddSeconds(1), start.AddSeconds(2) }, logs.AsEnumerable().Select(r => r["LogDate"]));
            // The second reading has no depth. It is stored as NULL and comes back as
            // DBNull.Value, not as zero.
            Assert.Equal(new object[] { 1.5, DBNull.Value, 3.5 }, logs.AsEnumerable().Select(r => r["Depth"]));
            Assert.Equal(new object[] { "No", "No", "Yes/PAS" }, logs.AsEnumerable().Select(r => r["Est"]));
            Assert.Equal(new object[] { true, false, false }, logs.AsEnumerable().Select(r => r["Hazard"]));
            Assert.Equal(new object[] { 40, 41, 42 }, logs.AsEnumerable().Select(r => r["Signal"]));
            DataRow first = logs.Rows[0];
            Assert.Equal(new object[] { 12, 8, "M", "L" }, new[] { first["CalDue"], first["Battery"], first["Unit"], first["LineSonde"] });

            // Only the readings with a position have a Locations row.
            DataTable locations = query("SELECT Latitude, Longitude, Altitude FROM Locations ORDER BY Latitude");
            // Only two rows exist because the second reading has no position. Sorting by Latitude
            // puts 51.5 before 51.52.
            Assert.Equal(2, locations.Rows.Count);
            Assert.Equal(51.5, (double)locations.Rows[0]["Latitude"], 6);
            Assert.Equal(51.52, (double)locations.Rows[1]["Latitude"], 6);
            Assert.Equal(-0.25, (double)locations.Rows[1]["Longitude"], 6);
            // The log gives no altitude, so the column is stored as NULL.
            Assert.Equal(DBNull.Value, locations.Rows[0]["Altitude"]);

            // A second import of the same file returns false. The asserts after it show that no
            // second activity row and no extra Logs rows were added.
            Assert.False(DataInterface.importCsvFileToDatabase(csv));
            Assert.Single(query("SELECT * FROM Activities").Rows.Cast<DataRow>());
            Assert.Equal(3, query("SELECT * FROM Logs").Rows.Count);
            // The error log is the one underscore-named CSV whose name does not end in the
            // upper-case .CSV that the imported log uses.
            string log = File.ReadAllText(Directory.GetFiles(folder, "*_*.csv").Single(f => !f.EndsWith(".CSV")));
            Assert.Contains("\"importCsvFileToDatabase\",\"Exception\"", log);
        }

        [Fact]
        public void AnImportThatFailsStoresNothingAndTheFileCanBeImportedLater()
        {
            string folder = LogFiles.NewDatabase();
            string csv = LogFiles.Write(folder, 7, start, modes);
            // Keeps the untouched lines so the valid file can be written back after each failure.
            string[] lines = File.ReadAllLines(csv);

            // A reading that does not parse: the file is not taken in part.
            File.WriteAllLines(csv, lines.Select((l, i) => i == 12 ? l.Replace(",No,8,", ",No,x,") : l));
            Assert.False(DataInterface.importCsvFileToDatabase(csv));
            // A parse failure leaves no activity row behind.
            Assert.Empty(query("SELECT * FROM Activities").Rows.Cast<DataRow>());

            // A log row refused by the database takes the activity row back with it.
            File.WriteAllLines(csv, lines);
            // This trigger makes the database itself abort any Measurements insert, so the import
            // fails inside SQLite after the file has parsed.
            new SQLiteDatabase(DataInterface.getDatabaseFileName()).ExecuteNonQuery(
                "CREATE TRIGGER refuse BEFORE INSERT ON Measurements BEGIN SELECT RAISE(ABORT, 'refused'); END");
            Assert.False(DataInterface.importCsvFileToDatabase(csv));
            // Neither the activity row nor any Logs row survives the refused insert, so the rows
            // written before it are rolled back.
            Assert.Empty(query("SELECT * FROM Activities").Rows.Cast<DataRow>());
            Assert.Empty(query("SELECT * FROM Logs").Rows.Cast<DataRow>());

            new SQLiteDatabase(DataInterface.getDatabaseFileName()).ExecuteNonQuery("DROP TRIGGER refuse");
            // Once the trigger is dropped, the same file imports. A failed import does not count
            // as imported, unlike the duplicate refused above.
            Assert.True(DataInterface.importCsvFileToDatabase(csv));
            Assert.Equal(3, query("SELECT * FROM Logs").Rows.Count);
        }

        [Fact]
        public void ACommaDecimalCultureWritesReadsAndStoresTheDecimalsAsThePointCultureDoes()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as the decimal separator. Writing, reading or storing 1.5 with
            // culture-sensitive formatting would show up here as a wrong or failed value.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                string folder = LogFiles.NewDatabase();
                Assert.True(DataInterface.importCsvFileToDatabase(LogFiles.Write(folder, 7, start, modes)));
                Assert.Equal(new object[] { 1.5, DBNull.Value, 3.5 },
                    query("SELECT Depth FROM Logs JOIN Measurements USING(LogId) ORDER BY LogDate").AsEnumerable().Select(r => r["Depth"]));
                DataTable locations = query("SELECT Latitude, Longitude FROM Locations ORDER BY Latitude");
                Assert.Equal(51.5, (double)locations.Rows[0]["Latitude"], 6);
                Assert.Equal(-0.25, (double)locations.Rows[0]["Longitude"], 6);
            }
            finally
            {
                // The culture is restored in finally so that later tests on this thread are not
                // affected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FleetActivitiesAndContentListWhatWasImported()
        {
            string folder = LogFiles.NewDatabase();
            // Serial 222222 is imported first, then the default serial with indexes 1 and 2. Index
            // 2 of the default serial is a day later and has only two readings.
            Assert.True(DataInterface.importCsvFileToDatabase(LogFiles.Write(folder, 2, start, modes, serial: "222222")));
            Assert.True(DataInterface.importCsvFileToDatabase(LogFiles.Write(folder, 1, start, modes)));
            Assert.True(DataInterface.importCsvFileToDatabase(LogFiles.Write(folder, 2, start.AddDays(1), modes.Take(2).ToArray())));

            // Each serial is listed once even with two activities. The list is not in import
            // order, because 222222 was imported first yet comes second.
            Assert.Equal(new[] { LogFiles.Serial, "222222" }, DataInterface.getFleetLocatorList());

            DataTable activities = DataInterface.getLocatorActivtyList(LogFiles.Serial);
            // Only the default serial's activities come back, ordered here by file index and date.
            Assert.Equal(new object[] { 1, 2 }, activities.AsEnumerable().Select(r => r["FileIndex"]));
            Assert.Equal(new object[] { start.Date, start.Date.AddDays(1) }, activities.AsEnumerable().Select(r => r["ActivityDate"]));

            // The content grid takes the ActivityId of the selected activity row.
            long activityId;
            Assert.True(long.TryParse(activities.Rows[1]["ActivityId"].ToString(), out activityId));
            // Content is limited to the selected activity: its two readings, not the three from
            // the other files.
            DataTable content = DataInterface.getLocatorActivtyContentList(activityId);
            Assert.Equal(new object[] { "Power", "Radio" }, content.AsEnumerable().Select(r => r["Mode"]));
            Assert.Equal(new object[] { start.AddDays(1), start.AddDays(1).AddSeconds(1) }, content.AsEnumerable().Select(r => r["LogDate"]));
            Assert.Equal(51.5, (double)content.Rows[0]["Latitude"], 6);
            // The second reading has no position yet is still listed, with DBNull as its Latitude.
            Assert.Equal(DBNull.Value, content.Rows[1]["Latitude"]);

            // An unknown serial yields an empty table rather than null.
            Assert.Empty(DataInterface.getLocatorActivtyList("999999").Rows.Cast<DataRow>());
        }

        [Fact]
        public void CreateIseriesFileFromDbRebuildsTheImportedFile()
        {
            string folder = LogFiles.NewDatabase();
            string csv = LogFiles.Write(folder, 7, start, modes);
            Assert.True(DataInterface.importCsvFileToDatabase(csv));
            IseriesFile original = new IseriesFile();
            // The same CSV is read directly so that every field can be compared with the copy
            // rebuilt from the database.
            original.readCsvFile(csv);

            // SQLite returns the integer key boxed as a 64-bit value, so it unboxes to long.
            IseriesFile rebuilt = DataInterface.createIseriesFileFromDb((long)query("SELECT ActivityId FROM Activities").Rows[0][0]);

            Assert.Equal(
                new object[] { original.transferredBy, original.transferDateTime, original.rtcDateTime, original.fileIndex, original.fileStartAddress, original.fileLength, original.serialNumber, original.userID, original.firmwareVersion, original.model },
                new object[] { rebuilt.transferredBy, rebuilt.transferDateTime, rebuilt.rtcDateTime, rebuilt.fileIndex, rebuilt.fileStartAddress, rebuilt.fileLength, rebuilt.serialNumber, rebuilt.userID, rebuilt.firmwareVersion, rebuilt.model });
            // Readings must come back with the same count and in the same order as in the file.
            Assert.Equal(original.lines.Count, rebuilt.lines.Count);
            for (int i = 0; i < original.lines.Count; i++)
            {
                IseriesFileLine a = original.lines[i], b = rebuilt.lines[i];
                Assert.Equal(
                    new object[] { a.logDateTime, a.calDueMonths, a.estPerformed, a.batteryLevel, a.mode, a.signal, a.hazard, a.unit, a.lineOrSonde, a.depth, a.latitude.HasValue, a.longitude.HasValue },
                    new object[] { b.logDateTime, b.calDueMonths, b.estPerformed, b.batteryLevel, b.mode, b.signal, b.hazard, b.unit, b.lineOrSonde, b.depth, b.latitude.HasValue, b.longitude.HasValue });
                // The database keeps positions to the 15 digits that double.ToString writes.
                Assert.Equal(a.latitude.GetValueOrDefault(), b.latitude.GetValueOrDefault(), 9);
                // Positions are compared to 9 decimal places. Whether a position is present was
                // already checked through HasValue.
                Assert.Equal(a.longitude.GetValueOrDefault(), b.longitude.GetValueOrDefault(), 9);
            }
        }

        [Fact]
        public void QueuedFileIsReadBackAsTheWorkerFindsIt()
        {
            string folder = TestFolder.Create();
            // The queue folder is new, so the single .txt file listed below is the entry just
            // written.
            QueueFile.setPath(folder);
            new QueueFile { fileNameToQueue = "C:\\logs\\sn123456_f001_131226.CSV", retryCount = 2 }.write();

            // workerDbImporter lists the queue folder this way and reads each entry.
            string[] queued = Directory.GetFiles(folder + "\\", "*.txt");
            QueueFile read = new QueueFile();
            // Assert.Single fails unless exactly one entry was written. The read then restores the
            // path and the retry count.
            Assert.True(read.read(Assert.Single(queued)));
            Assert.Equal("C:\\logs\\sn123456_f001_131226.CSV", read.fileNameToQueue);
            Assert.Equal(2, read.retryCount);

            // This content has keys that read does not accept, so read returns false.
            File.WriteAllText(queued[0], "RETRY=1\nIMPORT=x\n");
            Assert.False(read.read(queued[0]));
        }
    }
}
