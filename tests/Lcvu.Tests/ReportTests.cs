/*
 * Imports generated log CSVs into a fresh database, runs the incident, locator analysis and
 * summary reports on them, and reads each XML result back through its schema. The tests then check
 * the name/value tables, pie shares, criteria ratings and timeline in that result. Each test calls
 * importLogs or writes its own logs first, because the reports query the database those imports
 * fill. readReport and the reports both look for the Schema folder under the current directory, so
 * the last test moves the working folder to get NoSchema and then restores it.
 */
using selrovel.StringTables;
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace selrovel.Tests
{
    /// <summary>
    /// The reports read their schema from Schema\ under the working folder, which the build
    /// copies next to the program and the tests.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Fixed day that every log start and report time is built from, so expected times are
        /// written as hour and day offsets from it.
        /// </summary>
        private static readonly DateTime day = new DateTime(2026, 12, 13);

        /// <summary>
        /// Two scans on the 13th (five readings, one scan with a passed EST), one on the 14th with
        /// a failed EST, and another locator's scan on the 13th.
        /// </summary>
        private static void importLogs()
        {
            string folder = LogFiles.NewDatabase();
            // Readings in a file are one second apart, as the summary test shows: three readings
            // starting at 9:50 end two seconds later. The last file reuses the first file's index
            // under another serial number, so reports for LogFiles.Serial must leave it out.
            foreach (string csv in new[] {
                LogFiles.Write(folder, 1, day.AddHours(9).AddMinutes(50), new[] { "Power", "Power", "Radio" }),
                LogFiles.Write(folder, 2, day.AddHours(10).AddMinutes(5), new[] { "8KHz", "Auto" }, "No"),
                LogFiles.Write(folder, 3, day.AddDays(1).AddHours(10), new[] { "Power" }, "Yes/ERR"),
                LogFiles.Write(folder, 1, day.AddHours(10), new[] { "Radio" }, serial: "222222") })
            {
                // A false return means the CSV was not imported, which would throw off every later
                // count, so the test fails here.
                Assert.True(DataInterface.importCsvFileToDatabase(csv));
            }
        }

        private static DataSet readReport(string schema, string xmlFile)
        {
            DataSet report = new DataSet();
            // The schema is read before the data so typed columns come back as TimeSpan, float or
            // int; without it DataSet.ReadXml infers every column as string and the typed asserts
            // would fail.
            report.ReadXmlSchema(Path.Combine("Schema", schema));
            report.ReadXml(xmlFile);
            return report;
        }

        private static string value(DataSet report, string table, string name)
        {
            // Looks up the Value of the row whose Name matches; Single throws if there is no such
            // row or more than one.
            return (string)report.Tables[table].Select("Name = '" + name + "'").Single()["Value"];
        }

        private static object[] column(DataSet report, string table, string name)
        {
            // Returns the cells as boxed objects in row order, so an expected array must use the
            // stored type, for example 40f rather than 40 for a float column.
            return report.Tables[table].AsEnumerable().Select(r => r[name]).ToArray();
        }

        [Fact]
        public void IncidentReportRatesTheDayOfTheIncidentAndMapsTheTimeline()
        {
            importLogs();
            IncidentReport incidentReport = new IncidentReport
            {
                serialNumber = LogFiles.Serial,
                incidentTime = day.AddHours(10),
                incidentMinutes = 15,
                reportFor = "Depot",
                criteriaPowerAvg = 30,
                criteriaPowerGood = 50,
                criteriaRadioAvg = 10,
                criteriaRadioGood = 15,
                criteria8kHzAvg = 30,
                criteria8kHzGood = 60
            };
            string xmlFile = Path.GetTempFileName();

            Assert.Equal(IncidentReport.ResultCode.Ok, incidentReport.createReport(xmlFile));

            DataSet report = readReport("IncidentReportDataSet.xsd", xmlFile);
            Assert.Equal(UiStrings.IncidentReport, value(report, "tableStringList", "Str01"));
            Assert.Equal("Depot", value(report, "tableDocumentInfo", UiStrings.ReportFor));
            Assert.Equal("JSMITH", value(report, "tableDocumentInfo", UiStrings.OperatorName));
            // The incident is at 10:00, and this locator's next scan starts at 10:05, five minutes
            // later; the 10:00 scan belongs to the other serial.
            Assert.Equal("00:05:00", value(report, "tableLocatorInfo", UiStrings.TimeDiff));
            // Five one-second readings across the two scans that day; the next day's scan and the
            // other locator's scan are not counted. 5 s over 2 scans shows as 00:00:02.
            Assert.Equal("00:00:05", value(report, "tableLocatorInfo", UiStrings.TotalUsage));
            Assert.Equal("2", value(report, "tableLocatorInfo", UiStrings.NumScans));
            Assert.Equal("00:00:02", value(report, "tableLocatorInfo", UiStrings.AvgScanTime));
            Assert.Equal("1", value(report, "tableLocatorInfo", UiStrings.ScansWithEst));

            // The seven modes appear in this fixed order, unused ones included. Power has 2 of the
            // 5 readings, so 40%, and each other used mode has 1, so 20%.
            Assert.Equal(new object[] { "Power", "Radio", "8kHz", "33kHz", "Auto", "512Hz", "640Hz" }, column(report, "tablePie01", "Name"));
            Assert.Equal(new object[] { 40f, 20f, 20f, 0f, 20f, 0f, 0f }, column(report, "tablePie01", "Percentage"));
            Assert.Equal(TimeSpan.FromSeconds(2), report.Tables["tablePie01"].Rows[0]["Period"]);
            // Power at 40% is at least 30 but under 50, so it rates Average. Radio at 20% reaches
            // 15, so it rates Good, and 8kHz at 20% is under 30, so it rates Poor. Modes whose
            // thresholds stay 0 rate Good, Auto at 20% included.
            var good = (int)IncidentReport.UsageCriteria.Good;
            Assert.Equal(new object[] { (int)IncidentReport.UsageCriteria.Average, good, (int)IncidentReport.UsageCriteria.Poor, good, good, good, good },
                column(report, "tablePie01", "Criteria"));
            // The Good column echoes each mode's good threshold in pie order, with 0 where none
            // was given.
            Assert.Equal(new object[] { 50, 15, 60, 0, 0, 0, 0 }, column(report, "tableCriteria", "Good"));

            DataRow none = report.Tables["tablePie02"].Rows[0];
            // Pie 2 spans 3600 s: its first row is the time without use, 3600 − 5 = 3595 s, and
            // Power's 2 s is 2/3600 of it.
            Assert.Equal(TimeSpan.FromSeconds(3595), none["Period"]);
            Assert.Equal(100f * 3595 / 3600, (float)none["Percentage"], 3);
            Assert.Equal(100f * 2 / 3600, (float)report.Tables["tablePie02"].Rows[1]["Percentage"], 3);

            DataTable timeline = report.Tables["tableTimeline"];
            // One row per second from 15 minutes before to 15 after the incident, both ends
            // included, gives 1801 rows. Time is in minutes, so row 300 is −10, the 9:50 start of
            // the first scan.
            Assert.Equal(15 * 2 * 60 + 1, timeline.Rows.Count);
            Assert.Equal(-15f, timeline.Rows[0]["Time"]);
            Assert.Equal(-10f, timeline.Rows[300]["Time"]);
            var marked = timeline.AsEnumerable().Select((r, i) => new { i, mode = (int)r["Mode"] }).Where(e => e.mode != 0);
            // Only seconds with a reading carry a nonzero Mode: Power, Power, Radio at 9:50 give
            // 1, 1, 2, and 8KHz, Auto at 10:05 (row 1200) give 3, 5. The other serial's reading
            // leaves row 900 at 0.
            Assert.Equal(new[] { "300:1", "301:1", "302:2", "1200:3", "1201:5" }, marked.Select(e => e.i + ":" + e.mode));
        }

        [Fact]
        public void LocatorAnalysisReportCountsOnlyTheLogsInItsRange()
        {
            importLogs();
            // The range starts at noon on the next day, yet the 10:00 scan that day is still
            // counted below.
            LatReport latReport = new LatReport
            {
                serialNumber = LogFiles.Serial,
                reportFor = "Depot",
                timeFrom = day.AddDays(1).AddHours(12),
                timeTo = day.AddDays(2)
            };
            string xmlFile = Path.GetTempFileName();

            Assert.Equal(LatReport.ResultCode.Ok, latReport.createReport(xmlFile));

            DataSet report = readReport("LocatorAnalysisDataSet.xsd", xmlFile);
            Assert.Equal(UiStrings.Lat, value(report, "tableStringList", "Str01"));
            Assert.Equal(latReport.timeFrom.ToLongDateString(), value(report, "tableDocumentInfo", UiStrings.StartDate));
            Assert.Equal("00:00:01", value(report, "tableLocatorInfo", UiStrings.TotalUsage));
            Assert.Equal("1", value(report, "tableLocatorInfo", UiStrings.NumScans));
            // The scan's Yes/ERR counts as a scan with EST even though it failed.
            Assert.Equal("1", value(report, "tableLocatorInfo", UiStrings.ScansWithEst));
            // Power is that scan's only reading, so it takes the whole share.
            Assert.Equal(new object[] { 100f, 0f, 0f, 0f, 0f, 0f, 0f }, column(report, "tablePie01", "Percentage"));
            // All seven criteria rows are written even though no thresholds were set.
            Assert.Equal(7, report.Tables["tableCriteria"].Rows.Count);
        }

        [Fact]
        public void SummaryReportHasOneRowPerFileWithItsWorstEstAndGps()
        {
            importLogs();
            SummaryReport sumReport = new SummaryReport { serialNumber = LogFiles.Serial, reportFor = "Depot" };
            string xmlFile = Path.GetTempFileName();

            Assert.Equal(SummaryReport.ResultCode.Ok, sumReport.createReport(xmlFile));

            DataSet report = readReport("SummaryReportDataSet.xsd", xmlFile);
            Assert.Equal(LogFiles.Serial, value(report, "tableDocumentInfo", UiStrings.SerialNumber));
            // There is one row per file of this serial; the other serial's file, also numbered 1,
            // adds no row.
            Assert.Equal(new object[] { 1, 2, 3 }, column(report, "tableSummaryInfo", "FileIndex"));
            DateTime start = day.AddHours(9).AddMinutes(50);
            // Start and end are written as long date and long time joined by a space; three
            // readings end 2 s after the start.
            Assert.Equal(start.ToLongDateString() + " " + start.ToLongTimeString(), report.Tables["tableSummaryInfo"].Rows[0]["StartTime"]);
            DateTime end = start.AddSeconds(2);
            Assert.Equal(end.ToLongDateString() + " " + end.ToLongTimeString(), report.Tables["tableSummaryInfo"].Rows[0]["EndTime"]);
            // A file with one reading spans zero time.
            Assert.Equal(new object[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), TimeSpan.Zero }, column(report, "tableSummaryInfo", "Period"));
            // The first file, written with no EST argument, gives Pass; No stays No; Yes/ERR gives
            // Fail.
            Assert.Equal(new object[] { "Pass", "No", "Fail" }, column(report, "tableSummaryInfo", "EST"));
            Assert.Equal(new object[] { 12, 12, 12 }, column(report, "tableSummaryInfo", "CalDue"));
            Assert.Equal(new object[] { 8, 8, 8 }, column(report, "tableSummaryInfo", "Battery"));
            Assert.Equal(new object[] { "Yes", "No", "Yes" }, column(report, "tableSummaryInfo", "GpsAvailable"));
        }

        [Fact]
        public void IncidentReportOfADayOverAnHourLongGivesTheSecondChartNoNegativeShare()
        {
            string folder = LogFiles.NewDatabase();
            // 3000 Power and 1000 Radio readings, one second apart, give 4000 s of use before the
            // incident, more than the chart's 3600 s.
            Assert.True(DataInterface.importCsvFileToDatabase(LogFiles.Write(folder, 1, day.AddHours(8),
                Enumerable.Repeat("Power", 3000).Concat(Enumerable.Repeat("Radio", 1000)).ToArray())));
            string xmlFile = Path.GetTempFileName();

            Assert.Equal(IncidentReport.ResultCode.Ok, new IncidentReport { serialNumber = LogFiles.Serial, incidentTime = day.AddHours(9) }.createReport(xmlFile));

            DataTable pie = readReport("IncidentReportDataSet.xsd", xmlFile).Tables["tablePie02"];
            // The unused row shows 0 rather than 3600 − 4000 = −400 s. Shares are then taken of
            // the 4000 s used: 3000/4000 = 75% and 1000/4000 = 25%.
            Assert.Equal(new object[] { TimeSpan.Zero, TimeSpan.FromSeconds(3000), TimeSpan.FromSeconds(1000) }, pie.AsEnumerable().Take(3).Select(r => r["Period"]));
            Assert.Equal(new[] { 0f, 75f, 25f }, pie.AsEnumerable().Take(3).Select(r => (float)r["Percentage"]));
        }

        [Fact]
        public void SummaryReportKeepsAFailOverALaterPassAndStartsEachFileWithNoEst()
        {
            string folder = LogFiles.NewDatabase();
            string first = LogFiles.Write(folder, 0, day.AddHours(9), new[] { "Power", "Radio", "Auto" });
            string[] lines = File.ReadAllLines(first);
            // Turns one reading's No EST in the first file into Yes/ERR, a failed EST.
            lines[11] = lines[11].Replace(",12,No,", ",12,Yes/ERR,");
            File.WriteAllLines(first, lines);
            Assert.True(DataInterface.importCsvFileToDatabase(first));
            // "Yes/" is what a download writes for an EST that neither failed nor passed.
            Assert.True(DataInterface.importCsvFileToDatabase(LogFiles.Write(folder, 1, day.AddHours(10), new[] { "Power" }, "Yes/")));
            string xmlFile = Path.GetTempFileName();

            Assert.Equal(SummaryReport.ResultCode.Ok, new SummaryReport { serialNumber = LogFiles.Serial }.createReport(xmlFile));

            DataSet report = readReport("SummaryReportDataSet.xsd", xmlFile);
            Assert.Equal(new object[] { 0, 1 }, column(report, "tableSummaryInfo", "FileIndex"));
            // File 0 reports Fail for its failed reading, and file 1, whose only EST is Yes/,
            // reports No, so no EST result carries over between files.
            Assert.Equal(new object[] { "Fail", "No" }, column(report, "tableSummaryInfo", "EST"));
        }

        [Fact]
        public void ReportsGiveNoLogsForAnUnknownSerialAndNoSchemaWithoutTheSchemaFolder()
        {
            importLogs();
            string xmlFile = Path.GetTempFileName();
            // An unknown serial, or a range with no logs, gives NoLogs rather than an empty
            // report.
            Assert.Equal(IncidentReport.ResultCode.NoLogs, new IncidentReport { serialNumber = "999999", incidentTime = day }.createReport(xmlFile));
            Assert.Equal(LatReport.ResultCode.NoLogs, new LatReport { serialNumber = LogFiles.Serial, timeFrom = day.AddDays(5), timeTo = day.AddDays(6) }.createReport(xmlFile));
            Assert.Equal(SummaryReport.ResultCode.NoLogs, new SummaryReport { serialNumber = "999999" }.createReport(xmlFile));

            string workingFolder = Environment.CurrentDirectory;
            // The current directory is process-wide; pointing it at an empty folder hides Schema
            // from the reports, so each returns NoSchema.
            Environment.CurrentDirectory = TestFolder.Create();
            try
            {
                Assert.Equal(IncidentReport.ResultCode.NoSchema, new IncidentReport { serialNumber = LogFiles.Serial, incidentTime = day }.createReport(xmlFile));
                Assert.Equal(LatReport.ResultCode.NoSchema, new LatReport { serialNumber = LogFiles.Serial }.createReport(xmlFile));
                Assert.Equal(SummaryReport.ResultCode.NoSchema, new SummaryReport { serialNumber = LogFiles.Serial }.createReport(xmlFile));
            }
            finally
            {
                // Restored in finally so a failed assert cannot leave later tests without the
                // Schema folder.
                Environment.CurrentDirectory = workingFolder;
            }
        }
    }
}
