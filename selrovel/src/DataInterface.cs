/*
 * Stores imported locator log files in a SQLite database and reads them back for lists and
 * reports. setDatabasePath fixes the file that every later call opens, and checkDatabase creates
 * the five tables when that file is missing. importCsvFileToDatabase parses a CSV file into an
 * IseriesFile, then writes one Activities row and, for each log line, a Logs row with
 * DeviceStates, Measurements and optional Locations rows keyed by LogId. The query methods join
 * these tables back through ActivityId and LogId, and catch query failures so that they return
 * empty or partial results. The helpers at the end build SQL literals and convert database values.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using CalbeRel.Locators;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows;
using System.Data.SQLite;

namespace selrovel
{
    public class DataInterface
    {
        private const string DB_FILE_NAME = "locator.db";
        /// <summary>
        /// Until setDatabasePath runs, this is the bare file name, so the database is looked for
        /// relative to the current directory.
        /// </summary>
        static string dbFileName = DB_FILE_NAME;
        static string dbPath = "";

        /// <summary>
        /// Takes a folder, not a file, and appends locator.db to it: folder X gives X\locator.db.
        /// Call it before any other database method.
        /// </summary>
        public static void setDatabasePath(string filePath)
        {
            dbPath = filePath;
            dbFileName = Path.Combine(filePath, DB_FILE_NAME);
        }

        public static string getDatabaseFileName()
        {
            return dbFileName;
        }

        /// <summary>
        /// Returns true as soon as the file exists, without checking its tables. Otherwise it
        /// creates the file and all five tables, and returns false if any statement fails.
        /// </summary>
        public static bool checkDatabase()
        {
            if (File.Exists(dbFileName) == true) return true;

            ErrorLogger.log("checkDatabase", ErrorLogger.LogType.Information, "Database not found.  Creating " + dbFileName);
            // Database does not exist so create it.
            SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
            try
            {
                // ActivityName is UNIQUE, so a second import with the same file name fails at the
                // Activities insert.
                string cmd = "CREATE TABLE Activities ( "
                        + "ActivityId INTEGER PRIMARY KEY, "
                        + "ActivityName VARCHAR UNIQUE, "
                        + "SerialNumber VARCHAR, "
                        + "ActivityDate DATETIME, "
                        + "TransferredBy VARCHAR, "
                        + "TransferDateTime DATETIME, "
                        + "LocatorDateTime DATETIME, "
                        + "FileIndex INT, "
                        + "FileStartAddr INT, "
                        + "FileLength INT, "
                        + "UserId VARCHAR, "
                        + "FirmwareVer VARCHAR, "
                        + "Model VARCHAR "
                        + "); ";
                sq.ExecuteNonQuery(cmd);

                // Logs holds one row per log line. DeviceStates, Measurements and Locations link
                // to it through LogId, not through ActivityId.
                cmd = "CREATE TABLE Logs ( "
                        + "LogId INTEGER PRIMARY KEY, "
                        + "ActivityId INTEGER, "
                        + "LogDate DATETIME "
                        + "); ";
                sq.ExecuteNonQuery(cmd);

                cmd = "CREATE TABLE DeviceStates ( "
                        + "TableId INTEGER PRIMARY KEY, "
                        + "LogId INTEGER, "
                        + "CalDue INT, "
                        + "Est VARCHAR, "
                        + "Battery INT, "
                        + "Mode VARCHAR, "
                        + "Hazard BIT, "
                        + "Unit VARCHAR, "
                        + "LineSonde VARCHAR "
                        + "); ";
                sq.ExecuteNonQuery(cmd);

                cmd = "CREATE TABLE Measurements ( "
                        + "TableId INTEGER PRIMARY KEY, "
                        + "LogId INTEGER, "
                        + "Signal INT, "
                        + "Depth FLOAT "
                        + "); ";               
                sq.ExecuteNonQuery(cmd);

                cmd = "CREATE TABLE Locations ( "
                        + "TableId INTEGER PRIMARY KEY, "
                        + "LogId INTEGER, "
                        + "Latitude FLOAT, "
                        + "Longitude FLOAT, "
                        + "Altitude FLOAT "
                        + "); ";
                sq.ExecuteNonQuery(cmd);

                ErrorLogger.log("checkDatabase", ErrorLogger.LogType.Information, "Database created " + dbFileName);
            }
            catch
            {
                // Unable to create database - so give up.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds an IseriesFile from the stored rows of one activity. Any exception stops the
        /// filling, and the object is returned as far as it got, so the caller gets a partial or
        /// empty file rather than an error.
        /// </summary>
        public static IseriesFile createIseriesFileFromDb(long activityId)
        {
            IseriesFile f = new IseriesFile();
            try
            {
                DataTable dtActivity, dtLogs;

                SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
                string cmd;
                cmd = string.Format("SELECT * FROM Activities WHERE ActivityId='{0}'", activityId);
                dtActivity = sq.GetDataTable(cmd);

                cmd = string.Format("SELECT LogId, ActivityId, LogDate, CalDue, Est, Battery, Mode, Hazard, Unit, " +
                    "LineSonde, Signal, Depth, Latitude, Longitude " +
                    "FROM Logs LEFT JOIN DeviceStates USING(LogId) LEFT JOIN Measurements USING(LogId) " +
                    "LEFT JOIN Locations USING(LogId) " +
                    "WHERE ActivityId='{0}'", activityId);
                dtLogs = sq.GetDataTable(cmd);

                // ActivityId is the primary key, so this loop sees at most one row.
                foreach (DataRow dr in dtActivity.Rows)
                {
                    f.transferredBy = dr["TransferredBy"].ToString();
                    f.transferDateTime = (DateTime)dr["TransferDateTime"];
                    f.rtcDateTime = (DateTime)dr["LocatorDateTime"];
                    f.fileIndex = (int)dr["FileIndex"];
                    f.fileStartAddress = (int)dr["FileStartAddr"];
                    f.fileLength = (int)dr["FileLength"];
                    f.serialNumber = dr["SerialNumber"].ToString();
                    f.userID = dr["UserId"].ToString();
                    f.firmwareVersion = dr["FirmwareVer"].ToString();
                    f.model = dr["Model"].ToString();
                }

                // The LEFT JOINs can give DBNull in device-state or signal columns. The direct
                // casts then throw, and the catch stops adding lines. Depth and the coordinates go
                // through convertToDoubleNullable, which maps DBNull to null.
                foreach (DataRow dr in dtLogs.Rows)
                {
                    IseriesFileLine l = new IseriesFileLine();
                    l.logDateTime = (DateTime)dr["LogDate"];
                    l.calDueMonths = (int)dr["CalDue"];
                    l.estPerformed = dr["Est"].ToString();
                    l.batteryLevel = (int)dr["Battery"];
                    l.mode = dr["Mode"].ToString();
                    l.signal = (int)dr["Signal"];
                    l.hazard = (bool)dr["Hazard"];
                    l.unit = dr["Unit"].ToString();
                    l.lineOrSonde = dr["LineSonde"].ToString();
                    l.depth = convertToDoubleNullable(dr["Depth"]);
                    l.latitude = convertToDoubleNullable(dr["Latitude"]);
                    l.longitude = convertToDoubleNullable(dr["Longitude"]);
                    f.lines.Add(l);
                }
            }
            catch
            {
                
            }
            return f;
        }

        /// <summary>
        /// Returns each distinct serial number in Activities, sorted. If the query fails, it
        /// returns an empty array.
        /// </summary>
        public static string[] getFleetLocatorList()
        {
            // returns a list of the locators in the fleet
            string[] fleetLocators = new string[0];
            DataTable dt;
            SQLiteDatabase sq;
            string sql;
            try
            {
                sq = new SQLiteDatabase(dbFileName);
                sql = "SELECT DISTINCT SerialNumber from Activities ORDER BY SerialNumber;";
                dt = sq.GetDataTable(sql);
            }
            catch
            {
                return fleetLocators;
            }
            fleetLocators = new string[dt.Rows.Count];
            int i;
            string s;
            for (i = 0; i < dt.Rows.Count; i++)
            {
                s = dt.Rows[i]["SerialNumber"].ToString();
                fleetLocators[i] = s;
            }
            return fleetLocators;
        }

        /// <summary>
        /// The serial number is escaped before it goes into the SQL. The database object is created
        /// before the try, so errors there reach the caller, while a failed query returns an empty
        /// table.
        /// </summary>
        public static DataTable getLocatorActivtyList(string locator)
        {
            SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
            DataTable dt = new DataTable();
            try
            {
                string cmd = string.Format("SELECT * " 
                        + "FROM Activities WHERE SerialNumber='{0}'", escaped(locator));
                dt = sq.GetDataTable(cmd);
            }
            catch { }
            return dt;
        }

        /// <summary>
        /// Uses the same join as createIseriesFileFromDb with Altitude added, and returns the raw
        /// table instead of an IseriesFile.
        /// </summary>
        public static DataTable getLocatorActivtyContentList(long activityId)
        {
            SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
            DataTable dt = new DataTable();
            try
            {
                string cmd = string.Format("SELECT LogId, ActivityId, LogDate, CalDue, Est, Battery, Mode, Hazard, Unit, "
                        + "LineSonde, Signal, Depth, Latitude, Longitude, Altitude "
                        + "FROM Logs LEFT JOIN DeviceStates USING(LogId) LEFT JOIN Measurements USING(LogId) "
                        + "LEFT JOIN Locations USING(LogId) "
                        + "WHERE ActivityId='{0}'", activityId);
                dt = sq.GetDataTable(cmd);
            }
            catch { }
            return dt;
        }
        
        /// <summary>
        /// Returns false with nothing stored in three cases: the file does not parse, the activity
        /// insert fails (a repeated file name included), or any log insert fails.
        /// </summary>
        public static bool importCsvFileToDatabase(string fileName)
        {
            IseriesFile f = new IseriesFile();

            long activityId, logId;    
            DateTime dtDate;

            // The CSV file is read before the connection is opened. A file that does not read
            // whole, or cannot be read, is not imported.
            if (!f.readCsvFile(fileName))
            {
                ErrorLogger.log("importCsvFileToDatabase", ErrorLogger.LogType.Exception, "Not a readable log file -- " + fileName);
                return false;
            }

            SQLiteConnection con = new SQLiteConnection("Data Source=" + dbFileName );
            con.Open();

            SQLiteCommand cmd = new SQLiteCommand(con);
            SQLiteTransaction trans = null;

            string strCmd = "";
            string strFields, strValues;
            // ActivityName is the file name without folder or extension, so a path ending in
            // ABC123.csv is stored as ABC123.
            string fileOnly = Path.GetFileNameWithoutExtension(fileName);


            try
            {
                // The activity and all its log rows go in one transaction, so a file is stored
                // either whole or not at all.
                trans = con.BeginTransaction();
                // fileDateString is read as ddmmyy. An unreadable value gives DateTime's default,
                // which is stored as 0001-01-01.
                dtDate = convertIseriesDate(f.fileDateString);
                strFields = "ActivityName, SerialNumber, ActivityDate, TransferredBy, TransferDateTime, " +
                    "LocatorDateTime, FileIndex, FileStartAddr, FileLength, UserId, FirmwareVer, Model";
                // userID has trailing NUL characters trimmed before storage. Every text value
                // passes through quoted, so embedded apostrophes are doubled.
                strValues = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}",
                    quoted(fileOnly),
                    quoted(f.serialNumber),
                    quoted(dtDate.ToString("yyyy-MM-dd")),
                    quoted(f.transferredBy),
                    quoted(f.transferDateTime.ToString("yyyy-MM-dd HH:mm:ss")),
                    quoted(f.rtcDateTime.ToString("yyyy-MM-dd HH:mm:ss")),
                    f.fileIndex,
                    f.fileStartAddress,
                    f.fileLength,
                    quoted(f.userID.TrimEnd(new char[]{'\0'})),
                    quoted(f.firmwareVersion),
                    quoted(f.model));

                strCmd = "INSERT INTO Activities (" + strFields + ") VALUES (" + strValues + ");";
                cmd.CommandText = strCmd;
                cmd.ExecuteNonQuery();
            }
            catch(Exception e)
            {
                ErrorLogger.log("importCsvFileToDatabase", ErrorLogger.LogType.Exception, e.Message + " -- " + fileName);
                if (trans != null) trans.Rollback();
                con.Close();
                return false;
            }

            // ActivityId is declared INTEGER PRIMARY KEY, so the connection's last inserted row id
            // is the new activity's key.
            activityId = con.LastInsertRowId;

            try
            {
                foreach (IseriesFileLine l in f.lines)
                {
                    strFields = "ActivityId, LogDate";
                    // LogDate uses the same yyyy-MM-dd HH:mm:ss pattern that the report methods
                    // apply to their bounds, so the range comparisons there match text of the same
                    // layout.
                    strValues = string.Format("{0},{1}", activityId, quoted(l.logDateTime.ToString("yyyy-MM-dd HH:mm:ss")));
                    strCmd = "INSERT INTO Logs (" + strFields + ") VALUES (" + strValues + ");";
                    cmd.CommandText = strCmd;
                    cmd.ExecuteNonQuery();
                    // The new LogId links the detail rows that follow for this line.
                    logId = con.LastInsertRowId;

                    strFields = "LogId, CalDue, Est, Battery, Mode, Hazard, Unit, LineSonde";
                    // Hazard goes into the BIT column as 1 or 0.
                    strValues = string.Format("{0},{1},{2},{3},{4},{5},{6},{7}",
                        logId,
                        l.calDueMonths,
                        quoted(l.estPerformed),
                        l.batteryLevel,
                        quoted(l.mode),
                        l.hazard ? 1 : 0,
                        quoted(l.unit),
                        quoted(l.lineOrSonde));
                    strCmd = "INSERT INTO DeviceStates (" + strFields + ") VALUES (" + strValues + ");";
                    cmd.CommandText = strCmd;
                    cmd.ExecuteNonQuery();

                    strFields = "LogId, Signal, Depth";
                    // nullable writes a literal null for a missing depth. Otherwise the value is
                    // written with a point as the decimal mark, whatever the current culture.
                    strValues = string.Format("{0},{1},{2}", logId, l.signal,nullable(l.depth));
                    strCmd = "INSERT INTO Measurements (" + strFields + ") VALUES (" + strValues + ");";
                    cmd.CommandText = strCmd;
                    cmd.ExecuteNonQuery();

                    // A Locations row is written only when at least one coordinate exists, and
                    // Altitude is always stored as null.
                    if(l.latitude != null || l.longitude != null)
                    {
                        strFields = "LogId, Latitude, Longitude, Altitude";
                        strValues = string.Format("{0},{1},{2},{3}", logId, nullable(l.latitude), nullable(l.longitude), "null");
                        strCmd = "INSERT INTO Locations (" + strFields + ") VALUES (" + strValues + ");";
                        cmd.CommandText = strCmd;
                        cmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
                ErrorLogger.log("importCsvFileToDatabase", ErrorLogger.LogType.Information, "Imported " + fileName);
            }
            catch(Exception e)
            {
                ErrorLogger.log("importCsvFileToDatabase", ErrorLogger.LogType.Exception, e.Message + " -- " + fileName);
                // Rolls back the activity row and every log insert for this file.
                trans.Rollback();
                con.Close();
                return false;
            }
            con.Close();
            return true;
        }

        /// <summary>
        /// Returns every log line for one serial number whose LogDate lies in the inclusive range,
        /// with activity, device-state, measurement and location columns. If the query fails, the
        /// table is empty.
        /// </summary>
        public static DataTable getReportLogs(string serialNumber, DateTime startTime, DateTime endTime)
        {
            SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
            DataTable dt = new DataTable();
            string startDate = startTime.ToString("yyyy-MM-dd HH:mm:ss");
            string endDate = endTime.ToString("yyyy-MM-dd HH:mm:ss");

            try
            {
                string cmd = string.Format("SELECT LogId, ActivityId, SerialNumber, Model, UserId, LocatorDateTime, TransferDateTime, LogDate, CalDue, Est, Battery, Mode, Hazard, Unit, " +
                    "LineSonde, Signal, Depth, Latitude, Longitude, Altitude " +
                    "FROM Activities LEFT JOIN Logs USING(ActivityId) LEFT JOIN DeviceStates USING(LogId) LEFT JOIN Measurements USING(LogId) " +
                    "LEFT JOIN Locations USING(LogId) " +
                    "WHERE SerialNumber='{0}' and LogDate>='{1}' and LogDate<='{2}'", escaped(serialNumber), startDate, endDate);
                dt = sq.GetDataTable(cmd);
            }
            catch
            {
            }
            return dt;
        }

        /// <summary>
        /// Counts files, not lines: DISTINCT ActivityId keeps one row per activity that has at
        /// least one line in range whose Est starts with Yes. A failed query leaves dt empty, so
        /// the result is 0.
        /// </summary>
        public static int getReportESTFileCount(string serialNumber, DateTime startTime, DateTime endTime)
        {
            // reports number of files in the period that contain a performed EST
            SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
            DataTable dt = new DataTable();
            string startDate = startTime.ToString("yyyy-MM-dd HH:mm:ss");
            string endDate = endTime.ToString("yyyy-MM-dd HH:mm:ss");

            try
            {
                string cmd = string.Format("SELECT DISTINCT ActivityId " +
                    "FROM Activities LEFT JOIN Logs USING(ActivityId) LEFT JOIN DeviceStates USING(LogId) " +
                    "WHERE SerialNumber='{0}' and LogDate>='{1}' and LogDate<='{2}' and EST LIKE 'Yes%'", escaped(serialNumber), startDate, endDate);
                dt = sq.GetDataTable(cmd);
            }
            catch
            {
            }
            return dt.Rows.Count;
        }

        public static DataTable getIncidentReportTimeline(string serialNumber, DateTime incidentTime, int minutesAround)
        {
            SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
            DataTable dt = new DataTable();
            string startDate, endDate;
            // minutesAround is applied on each side, so the window spans twice that. For example,
            // 15 around 10:30:00 gives 10:15:00 to 10:45:00 inclusive.
            TimeSpan halfWindow =  new TimeSpan(0, minutesAround, 0);
            DateTime startDateTime = incidentTime - halfWindow;
            startDate = startDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            endDate = (incidentTime + halfWindow).ToString("yyyy-MM-dd HH:mm:ss");

            try
            {
                // There is no ORDER BY, so rows come back in whatever order SQLite returns them.
                string cmd = string.Format("SELECT LogDate, Mode " +
                    "FROM Activities LEFT JOIN Logs USING(ActivityId) LEFT JOIN DeviceStates USING(LogId) " +
                    "WHERE SerialNumber='{0}' and LogDate>='{1}' and LogDate<='{2}'", escaped(serialNumber), startDate, endDate);
                dt = sq.GetDataTable(cmd);
            }
            catch
            {
            }
            return dt;
        }

        /// <summary>
        /// Rows are sorted by FileIndex, then LogDate. Because the join starts from Activities, an
        /// activity with no logs still appears, as one row with null log columns.
        /// </summary>
        public static DataTable getSummaryReportLogs(string serialNumber)
        {
            SQLiteDatabase sq = new SQLiteDatabase(dbFileName);
            DataTable dt = new DataTable();

            try
            {
                string cmd = string.Format("SELECT FileIndex, LogDate, CalDue, Est, Battery, Latitude, Longitude, Model, SerialNumber " +
                    "FROM Activities LEFT JOIN Logs USING(ActivityId) LEFT JOIN DeviceStates USING(LogId) LEFT JOIN Measurements USING(LogId) " +
                    "LEFT JOIN Locations USING(LogId) " +
                    "WHERE SerialNumber='{0}' " + 
                    "ORDER BY FileIndex, LogDate", escaped(serialNumber));
                dt = sq.GetDataTable(cmd);
            }
            catch
            {
            }
            return dt;
        }

        /// <summary>
        /// On OK, fileName is replaced with the chosen file path. On cancel it is left unchanged.
        /// </summary>
        public static bool getOpenFileName(ref string fileName, string extension, string filter)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.FileName = fileName;
            dlg.DefaultExt = extension;
            dlg.Filter = filter;

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == false || result == null)
            {
                // A null result from ShowDialog is treated like cancel.
                return false;
            }

            fileName = dlg.FileName;
            return true;
        }

        /// <summary>
        /// Builds a SQL string literal by doubling embedded single quotes and wrapping the result
        /// in quotes, so it's becomes 'it''s'. A null text gives '', because concatenating null
        /// adds nothing.
        /// </summary>
        static public string quoted(string text)
        {
            string s = "'" + escaped(text) + "'";
            return s;
        }

        /// <summary>
        /// Returns null for null. It is used alone where the query text already supplies the
        /// surrounding quotes.
        /// </summary>
        static string escaped(string text)
        {
            if (text == null) return null;
            return text.Replace("'", "''");
        }

        /// <summary>
        /// Returns the SQL keyword null for a missing value. A double? holding 2.5 is boxed and
        /// written as 2.5, while an empty double? arrives here as null.
        /// </summary>
        static public string nullable(object item)
        {
            if (item == null) return "null";
            return Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for null, for DBNull, and for anything Convert cannot turn into a double,
        /// so the text abc gives null rather than an exception.
        /// </summary>
        static public double? convertToDoubleNullable(object item)
        {
            double? d = null;
            try
            {
                if (item == null) return null;
                if (item == Convert.DBNull) return null;
                d = Convert.ToDouble(item);
            }
            catch
            {
            }
            return d;
        }

        /// <summary>
        /// Returns DateTime's default value, instead of throwing, for null, DBNull or input that
        /// will not convert.
        /// </summary>
        static public DateTime convertToDateTime(object item)
        {
            DateTime d;
            d = new DateTime();
            try
            {
                if (item == null) return d;
                if (item == Convert.DBNull) return d;
                d = Convert.ToDateTime(item);
            }
            catch
            {
            }
            return d;
        }

        /// <summary>
        /// Reads the first six characters as two-digit day, month and year and adds 2000 to the
        /// year, so years fall between 2000 and 2099. Characters after the sixth are ignored.
        /// Strings shorter than six, non-numeric parts and impossible day or month values all
        /// return DateTime's default.
        /// </summary>
        static public DateTime convertIseriesDate(string strDate)
        {
            DateTime dt;
            dt = new DateTime();

            if (strDate == null) return dt;
            if ((object)strDate == Convert.DBNull) return dt;
            if (strDate.Length < 6) return dt;

            try
            {
                int day = int.Parse(strDate.Substring(0, 2));
                int month = int.Parse(strDate.Substring(2, 2));
                int year = int.Parse(strDate.Substring(4, 2)) + 2000;
                dt = new DateTime(year, month, day);
            }
            catch
            {

            }
            return dt;
        }

        /// <summary>
        /// Deletes the file if it is present. Errors are swallowed, so the caller is not told
        /// whether the file was removed.
        /// </summary>
        public static void deleteTempFile(string fileName)
        {
            try
            {
                if(File.Exists(fileName) == true)
                {
                    File.Delete(fileName);
                }
            }
            catch
            {

            }
        }
    }
}
