using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using selrovel.StringTables;

namespace selrovel
{
    /// <summary>
    /// Builds the XML summary for one instrument. serialNumber selects the logs and reportFor fills
    /// the document info.
    /// </summary>
    class SummaryReport
    {
        public string serialNumber { get; set; }
        public string reportFor { get; set; }

        // Error codes when trying to create a report
        public enum ResultCode
        {
            Ok,          // Report created ok
            NoSchema,    // No XSD schema file
            NoLogs,      // No logs available to make a report with
        };

        // The summary report is created from the log
        // database, assuming onboard logging was used
        // Parameter is the name of the XML file to create
        public ResultCode createReport(string xmlFilename)
        {

            // Create a local log container of no more
            // than one measurement period per entry
            List<SummaryEntry> logEntries = new List<SummaryEntry>();

            // To create the XML file we use a dataset with
            // one table, then add rows to that table
            DataSet reportDataSet = new DataSet();

            // We need the schema file, otherwise can't do anything
            // no matter what...
            try
            {
                // The relative path resolves against the working directory. The schema also
                // defines the tables used below, and any failure to read it gives NoSchema.
                reportDataSet.ReadXmlSchema(@"Schema\SummaryReportDataSet.xsd");
            }
            catch
            {
                return ResultCode.NoSchema;
            }

            // Get any logs for this serial number
            DataTable logTable = DataInterface.getSummaryReportLogs(serialNumber);
            int count = logTable.Rows.Count;
            if (count <= 0)
            {
                return ResultCode.NoLogs;
            }

           
            // All strings in the master list table
            string[,] masterList = {
                                    {"Str01", UiStrings.SummaryReport},
                                    {"Str02", UiStrings.DocDetails},
                                    {"Str03", UiStrings.LogSummary},
                                    {"Str04", UiStrings.FileIndex},
                                    {"Str05", UiStrings.StartTime},
                                    {"Str06", UiStrings.EndTime},
                                    {"Str07", UiStrings.Period},
                                    {"Str08", UiStrings.CalDue},
                                    {"Str09", "EST"},
                                    {"Str10", UiStrings.BatteryLevel},
                                    {"Str11", UiStrings.GpsAvail},
                                        };

            // Insert the master list of translatable strings
            for (int i = 0; i < masterList.GetLength(0); i++)
            {
                // Add the key and the value
                DataRow row = reportDataSet.Tables["tableStringList"].NewRow();
                // Str09 is the literal text EST and is not translated.
                row["Name"] = masterList[i, 0];
                row["Value"] = masterList[i, 1];
                reportDataSet.Tables["tableStringList"].Rows.Add(row);
            }

            // Get model and serial number from the first row, assumed identical for all rows,
            // as should be
            DataRow firstRow = logTable.Rows[0];

            // All strings about the report/document
            string[,] docInfo = {
                                    {UiStrings.ReportFor, reportFor},
                                    {UiStrings.ReportDateAndTime, DateTime.Now.ToLongDateString() + ' ' + DateTime.Now.ToLongTimeString()},
                                    {UiStrings.Model, firstRow["Model"].ToString()}, 
                                    {UiStrings.SerialNumber, firstRow["SerialNumber"].ToString()},
                                };

            // Insert the document info
            for (int i = 0; i < docInfo.GetLength(0); i++)
            {
                // Model and serial number are taken from the first log row only.
                DataRow row = reportDataSet.Tables["tableDocumentInfo"].NewRow();
                row["Name"] = docInfo[i, 0];
                row["Value"] = docInfo[i, 1];
                reportDataSet.Tables["tableDocumentInfo"].Rows.Add(row);
            }

            // Loop over all logs for this
            // serial number, summarizing results for each measurement period
            SummaryEntry summaryEntry = null;
            // A new period starts only when FileIndex changes from the previous row, so rows must
            // arrive grouped by FileIndex. An index that comes back after another one starts a
            // second entry. No file has index -1, so the first row always starts a period.
            int previousLogIndex = -1;
            int currentLogIndex = 0;
            int estResult = 0;

            // loop over the table rows
            foreach (DataRow row in logTable.Rows)
            {
                // A row that throws, such as a cast of a DBNull column, is skipped from that point
                // on, and fields already assigned from it stay in the entry.
                try
                {
                    currentLogIndex = (int)row["FileIndex"];

                    // Do we have a new measurement period?
                    // This is defined by a new log index
                    if (previousLogIndex != currentLogIndex)
                    {
                        // Yes, so add a new section for that
                        summaryEntry = new SummaryEntry();
                        // StartTime is the first row's date. EndTime is overwritten on every row,
                        // so rows within a period must be in time order.
                        summaryEntry.startTime = DataInterface.convertToDateTime(row["LogDate"]);
                        summaryEntry.fileIndex = currentLogIndex;
                        previousLogIndex = currentLogIndex;
                        // The last row's result of the previous period does not carry over.
                        estResult = (int)SummaryEntry.ReportEst.No;
                        logEntries.Add(summaryEntry);
                    }

                    // The last data for the measurement period is
                    // the end time
                    summaryEntry.endTime = DataInterface.convertToDateTime(row["LogDate"]);

                    // Extract the data from the table in the database
                    summaryEntry.calDue = (int)row["CalDue"];

                    // The upper-cased prefix makes the match case-insensitive. Text matching none
                    // of the prefixes leaves estResult as the period's previous row set it.
                    if (row["EST"].ToString().ToUpper().StartsWith("NO"))
                    {
                        estResult = (int)SummaryEntry.ReportEst.No;  // 0
                    }

                    if (row["EST"].ToString().ToUpper().StartsWith("YES/ERR"))
                    {
                        estResult = (int)SummaryEntry.ReportEst.Fail; // 2
                    }

                    if (row["EST"].ToString().ToUpper().StartsWith("YES/PAS"))
                    {
                        estResult = (int)SummaryEntry.ReportEst.Pass; // 1
                    }

                    // The logged results is only an enum because we
                    // log EST test results as they happen, well only error
                    // and passed is logged...

                    // The returned enum values are such as to always
                    // be the greatest number, i.e. the worst result

                    if (estResult > summaryEntry.EST)
                    {
                        // The entry keeps the highest EST value seen in its period.
                        summaryEntry.EST = estResult;
                    }
 
                    // Battery, CalDue and GpsAvailable end up as the last row's values for the
                    // period.
                    summaryEntry.Battery = (int)row["Battery"];

                    // GPS data have no worst case counting
                    summaryEntry.GpsAvailable = false;
                    // Database nulls come back as DBNull, not null, so this test passes. Their
                    // empty text then fails TryParse and leaves the value at 0, which means no
                    // GPS.
                    if (row["Latitude"] != null && row["Longitude"] != null)
                    {
                        // A zero latitude or longitude counts as no fix, so a position exactly on
                        // the equator or prime meridian reports no GPS.
                        float latitude = 0;
                        float longitude = 0;
                        float.TryParse(row["Latitude"].ToString(), out latitude);
                        float.TryParse(row["Longitude"].ToString(), out longitude);
                        // Check for plausible values
                        if (latitude != 0 && longitude != 0)
                        {
                            summaryEntry.GpsAvailable = true;
                        }
                    }
                }
                catch { }
            };


            // Insert summaries.
            foreach (SummaryEntry summary in logEntries)
            {
                DataRow summaryRow = reportDataSet.Tables["tableSummaryInfo"].NewRow();
                summaryRow["FileIndex"] = summary.fileIndex;
                // The long date and time formats follow the current culture, so the text differs
                // between machines.
                summaryRow["StartTime"] = summary.startTime.ToLongDateString() + ' ' + summary.startTime.ToLongTimeString();
                summaryRow["EndTime"] = summary.endTime.ToLongDateString() + ' ' + summary.endTime.ToLongTimeString();
                // This stores a TimeSpan. For example, a start of 10:00:00 and an end of 12:30:15
                // give 02:30:15.
                summaryRow["Period"] = summary.endTime - summary.startTime;

                summaryRow["CalDue"] = summary.calDue;

                switch (summary.EST)
                {
                    case (int)SummaryEntry.ReportEst.No:
                        summaryRow["EST"] = "No";
                        break;

                    case (int)SummaryEntry.ReportEst.Fail:
                        summaryRow["EST"] = "Fail";
                        break;

                    case (int)SummaryEntry.ReportEst.Pass:
                        summaryRow["EST"] = "Pass";
                        break;

                    default:
                        // This covers any EST value outside the three enum values, including the
                        // entry's starting value if no row raised it.
                        summaryRow["EST"] = "?";
                        break;
                }                 
                
                summaryRow["Battery"] = summary.Battery;

                if (summary.GpsAvailable)
                {
                    summaryRow["GpsAvailable"] = "Yes";
                }
                else
                {
                    summaryRow["GpsAvailable"] = "No";
                }

                reportDataSet.Tables["tableSummaryInfo"].Rows.Add(summaryRow);
            }

            // The report has been created, write it to file
            reportDataSet.WriteXml(xmlFilename);
            return ResultCode.Ok;
        }
    }
}
