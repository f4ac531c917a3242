/*
 * Builds a usage report over a span of days for one device serial number and writes it as an XML
 * data set. createReport loads the table layout from an XSD file and reads log rows through
 * DataInterface, from the start of timeFrom's day to the end of timeTo's day. It then fills
 * labels, document details, usage figures, one per-mode usage chart with Good/Average/Poor
 * ratings, and the rating thresholds. The steps match IncidentReport, but there is no clock
 * comparison, no hour-based chart and no timeline.
 */
using System;
using System.Linq;
using System.Data;

namespace selrovel
{
    class LatReport
    {
        /// <summary>
        /// NoSchema and NoLogs return before the output file is written, so only Ok means a file
        /// exists.
        /// </summary>
        public enum ResultCode { Ok, NoSchema, NoLogs };
        public enum UsageCriteria { None, Good, Average, Poor, NotApplicable };
        
        public string serialNumber { get; set; }
        public string reportFor { get; set; }
        public DateTime timeFrom { get; set; }
        public DateTime timeTo { get; set; }
        /// <summary>
        /// Per-mode percentage thresholds for an Average rating; as auto-properties they start at
        /// 0.
        /// </summary>
        public int criteriaPowerAvg { get; set; }
        public int criteriaRadioAvg { get; set; }
        public int criteria8kHzAvg { get; set; }
        public int criteria33kHzAvg { get; set; }
        public int criteriaAutoAvg { get; set; }
        public int criteria512HzAvg { get; set; }
        public int criteria640HzAvg { get; set; }

        /// <summary>
        /// Per-mode thresholds for a Good rating. The Good test runs after the Average test, so a
        /// share meeting both rates Good, and a threshold of 0 makes every share rate Good.
        /// </summary>
        public int criteriaPowerGood { get; set; }
        public int criteriaRadioGood { get; set; }
        public int criteria8kHzGood { get; set; }
        public int criteria33kHzGood { get; set; }
        public int criteriaAutoGood { get; set; }
        public int criteria512HzGood { get; set; }
        public int criteria640HzGood { get; set; }

        /// <summary>
        /// Callers set serialNumber, timeFrom, timeTo, reportFor and the thresholds before calling.
        /// Exceptions from the queries, column casts or the file write reach the caller.
        /// </summary>
        public LatReport.ResultCode createReport(string xmlFilename)
        {
            DateTime logDate = timeFrom.Date;
            // The window runs from midnight of timeFrom's day to 23:59:59 of timeTo's day, so the
            // times of day are ignored; a span from Monday 14:00 to Wednesday 09:00 covers all
            // three days.
            DateTime logDateUpper = timeTo.Date + new TimeSpan(23, 59, 59);

            DataSet ds = new DataSet();
            try
            {
                // The relative path resolves against the working directory, and any read failure
                // returns NoSchema.
                ds.ReadXmlSchema("Schema\\LocatorAnalysisDataSet.xsd");
            }
            catch
            {
                return ResultCode.NoSchema;
            }

            DataTable logTable = DataInterface.getReportLogs(serialNumber, logDate, logDateUpper);
            // Each row counts as one second of use, so the row count is the total usage time.
            int count = logTable.Rows.Count;

            if (count <= 0)
            {
                return ResultCode.NoLogs;
            }

            int distinctUsage = (from r in logTable.AsEnumerable() 
                                 select r.Field<long>("ActivityId")).Distinct().Count();

            // Whole-second average per scan, truncated; for example, 125 rows over 3 distinct
            // ActivityId values gives 41.
            int Avg = count / distinctUsage; 

            // Only the first row supplies the model, serial number and operator shown in the
            // report.
            DataRow dataRow = logTable.Rows[0];
            int estCount = DataInterface.getReportESTFileCount(serialNumber, logDate, logDateUpper);

            string[,] list = new string[,]
            {
                {"Str01", selrovel.StringTables.UiStrings.Lat},
                {"Str02", selrovel.StringTables.UiStrings.DocDetails},
                {"Str03", selrovel.StringTables.UiStrings.LocDetails},
                {"Str04", selrovel.StringTables.UiStrings.LocUsage},
                {"Str05", selrovel.StringTables.UiStrings.Time},
                {"Str06", selrovel.StringTables.UiStrings.Percentage},
                {"Str07", selrovel.StringTables.UiStrings.Performance},
                {"Str08", selrovel.StringTables.UiStrings.GoodPc},
                {"Str09", selrovel.StringTables.UiStrings.AveragePc},
                {"Str10", selrovel.StringTables.UiStrings.Poor},
                {"Str11", selrovel.StringTables.UiStrings.NotApplic}
            };

            for (int i = 0; i < list.GetLength(0); i++)
            {
                DataRow r = ds.Tables["tableStringList"].NewRow();
                r["Name"] = list[i, 0];
                r["Value"] = list[i, 1];
                ds.Tables["tableStringList"].Rows.Add(r);
            }
            
            string[,] list2 = new string[,]
            {
                { selrovel.StringTables.UiStrings.ReportFor, reportFor},
                { selrovel.StringTables.UiStrings.ReportDateAndTime, DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString()},
                { selrovel.StringTables.UiStrings.Model, dataRow["Model"].ToString() },
                { selrovel.StringTables.UiStrings.SerialNumber, dataRow["SerialNumber"].ToString()},
                { selrovel.StringTables.UiStrings.OperatorName, dataRow["UserID"].ToString()},
                { selrovel.StringTables.UiStrings.StartDate, this.timeFrom.ToLongDateString()},
                { selrovel.StringTables.UiStrings.EndDate, this.timeTo.ToLongDateString()}
            };

            for (int i = 0; i < list2.GetLength(0); i++)
            {
                DataRow r = ds.Tables["tableDocumentInfo"].NewRow();
                r["Name"] = list2[i, 0];
                r["Value"] = list2[i, 1];
                ds.Tables["tableDocumentInfo"].Rows.Add(r);
            }

            list = new string[,]
            {
                { selrovel.StringTables.UiStrings.TotalUsage, new TimeSpan(0, 0, count).ToString() },
                { selrovel.StringTables.UiStrings.NumScans, distinctUsage.ToString()},
                { selrovel.StringTables.UiStrings.AvgScanTime, new TimeSpan(0, 0, Avg).ToString() },
                { selrovel.StringTables.UiStrings.ScansWithEst, estCount.ToString()}
            };

            for (int i = 0; i < list.GetLength(0); i++)
            {
                DataRow r = ds.Tables["tableLocatorInfo"].NewRow();
                r["Name"] = list[i, 0];
                r["Value"] = list[i, 1];
                ds.Tables["tableLocatorInfo"].Rows.Add(r);
            }

            // Per-mode seconds. Mode text is matched case-insensitively, and other modes are not
            // counted, so totalPeriod can be below count.
            int cPower = 0;
            int cRadio = 0;
            int c8kHz = 0;
            int c33kHz = 0;
            int cAuto = 0;
            int c512Hz = 0;
            int c640Hz = 0;

            foreach (DataRow dr in logTable.Rows)
            {
                switch (dr["Mode"].ToString().ToLower())
                {
                    case "power":
                        cPower++;
                        break;
                    case "radio":
                        cRadio++;
                        break;
                    case "8khz":
                        c8kHz++;
                        break;
                    case "33khz":
                        c33kHz++;
                        break;
                    case "auto":
                        cAuto++;
                        break;
                    case "512hz":
                        c512Hz++;
                        break;
                    case "640hz":
                        c640Hz++;
                        break;
                }
            }

            // Index order links modes with the threshold and value arrays and the Mode column;
            // both loops below start at 1, so slot 0 is never written.
            string[] modes = new string[] {  "None", "Power", "Radio", "8kHz", "33kHz", "Auto", "512Hz", "640Hz" };

            int[] criteriaGood = new int[8]
            {
                0,
                criteriaPowerGood,
                criteriaRadioGood,
                criteria8kHzGood,
                criteria33kHzGood,
                criteriaAutoGood,
                criteria512HzGood,
                criteria640HzGood
            };

            int[] criteriaAverage = new int[8]
            {
                0,
                criteriaPowerAvg,
                criteriaRadioAvg,
                criteria8kHzAvg,
                criteria33kHzAvg,
                criteriaAutoAvg,
                criteria512HzAvg,
                criteria640HzAvg
            };

            int[] values = new int[8]
            {
                0,
                cPower,
                cRadio,
                c8kHz,
                c33kHz,
                cAuto,
                c512Hz,
                c640Hz
            };

            int totalPeriod = cPower + cRadio + c8kHz + c33kHz + cAuto + c512Hz + c640Hz;

            for (int i = 1; i < modes.GetLength(0); i++)
            {
                DataRow dr = ds.Tables["tablePie01"].NewRow();
                dr["Name"] = modes[i];
                dr["Mode"] = i;
                dr["Period"] = new TimeSpan(0, 0, values[i]);
                // Percent of mode-tagged time. For example, 90 of 360 seconds gives 25. With no
                // mode-tagged time every share is 0.
                float fPerc = (totalPeriod == 0) ? 0 : 100.0f * ((float)values[i] / (float)totalPeriod);
                // The rating starts at Poor, rises to Average and then to Good as each threshold
                // is met. For example, with Average 20 and Good 50, a 60 percent share rates Good.
                int eval = (int)UsageCriteria.Poor;
                if (fPerc >= criteriaAverage[i])
                {
                    eval = (int)UsageCriteria.Average;
                }
                if (fPerc >= criteriaGood[i])
                {
                    eval = (int)UsageCriteria.Good;
                }
                // Stored as a rounded whole-number string.
                dr["Percentage"] = fPerc.ToString("0");
                dr["Criteria"] = eval;

                ds.Tables["tablePie01"].Rows.Add(dr);
            }

            for (int i = 1; i < modes.GetLength(0); i++)
            {
                DataRow dr = ds.Tables["tableCriteria"].NewRow();
                dr["Name"] = modes[i];
                dr["Mode"] = i;
                dr["Good"] = criteriaGood[i];
                dr["Average"] = criteriaAverage[i];
                // Poor has no threshold of its own: any share below Average rates Poor.
                dr["Poor"] = 0;
                ds.Tables["tableCriteria"].Rows.Add(dr);
            }

            // Writes only the data rows, without the schema.
            ds.WriteXml(xmlFilename);
            return LatReport.ResultCode.Ok;
        }    }
}
