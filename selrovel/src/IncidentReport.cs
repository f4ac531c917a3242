/*
 * Builds a one-day incident report for one device serial number and writes it as an XML data set.
 * createReport loads a table layout from an XSD file and reads the day's log rows through
 * DataInterface. It then fills the named tables in order: labels, document details, clock and
 * usage figures, two per-mode usage charts with Good/Average/Poor ratings, the rating thresholds,
 * and a per-second timeline around the incident. The caller sets the properties and threshold
 * fields before calling createReport, which reads all of them.
 */
using System;
using System.Linq;
using System.Data;

namespace selrovel
{
    /// <summary>
    /// Class for compiling an incident report. 
    /// </summary>
    public class IncidentReport
    {
        /// <summary>
        /// Returned by createReport; NoSchema and NoLogs return before the output file is touched,
        /// so only Ok means a file was written.
        /// </summary>
        public enum ResultCode { Ok, NoSchema, NoLogs };
        public enum UsageCriteria { None, Good, Average, Poor, NotApplicable };
        
        public string serialNumber { get; set; }
        /// <summary>
        /// Its calendar day selects the logs, and the timeline is centred on it.
        /// </summary>
        public DateTime incidentTime { get; set; }
        /// <summary>
        /// Half-width of the timeline in minutes: the timeline covers this many minutes either side
        /// of incidentTime, one entry per second.
        /// </summary>
        public int incidentMinutes { get; set; }
        public string reportFor { get; set; }
        public string location { get; set; }
        public string incidentType { get; set; }

        /// <summary>
        /// Per-mode percentage at or above which a mode rates Average; each starts at 0.
        /// </summary>
        public int criteriaPowerAvg = 0;
        public int criteriaRadioAvg = 0;
        public int criteria8kHzAvg = 0;
        public int criteria33kHzAvg = 0;
        public int criteriaAutoAvg = 0;
        public int criteria512HzAvg = 0;
        public int criteria640HzAvg = 0;

        /// <summary>
        /// Per-mode percentage at or above which a mode rates Good; the Good test runs after the
        /// Average test, so a share meeting both rates Good, and a threshold left at 0 makes every
        /// share rate Good.
        /// </summary>
        public int criteriaPowerGood = 0;
        public int criteriaRadioGood = 0;
        public int criteria8kHzGood = 0;
        public int criteria33kHzGood = 0;
        public int criteriaAutoGood = 0;
        public int criteria512HzGood = 0;
        public int criteria640HzGood = 0;

        /// <summary>
        /// Returns NoSchema if the XSD cannot be read and NoLogs if the day has no log rows;
        /// otherwise it writes xmlFilename and returns Ok. Exceptions from the data queries, column
        /// casts or the file write are not caught here and reach the caller.
        /// </summary>
        public IncidentReport.ResultCode createReport(string xmlFilename)
        {
            DateTime logDate = incidentTime.Date;
            // The log window is the whole calendar day of the incident, from midnight to 23:59:59,
            // whatever time the incident happened.
            DateTime logDateUpper = logDate + new TimeSpan(23, 59, 59);

            DataSet ds = new DataSet();
            try
            {
                // The relative path resolves against the process working directory, and any
                // failure gives NoSchema. Every table filled below must be defined by this schema.
                ds.ReadXmlSchema("Schema\\IncidentReportDataSet.xsd");
            }
            catch
            {
                return ResultCode.NoSchema;
            }
            DataTable logTable = DataInterface.getReportLogs(serialNumber, logDate, logDateUpper);
            // Each log row counts as one second of use, so the row count becomes the total usage
            // time below.
            int count = logTable.Rows.Count;

            if (count <= 0)
            {
                return ResultCode.NoLogs;
            }

            // The number of scans is the number of distinct ActivityId values; Field<long>
            // requires that column to hold 64-bit integers.
            int distinctUsage = (from r in logTable.AsEnumerable()
                select r.Field<long>("ActivityId")).Distinct().Count();

            // Average scan length in whole seconds, truncated; for example, 125 rows over 3 scans
            // gives 41.
            int Avg = count / distinctUsage; 

            DataRow dataRow = logTable.Rows[0];
            // Device clock minus PC clock at transfer, taken from the first row; it is positive
            // when the device clock is ahead. Both columns must hold DateTime values or the casts
            // throw.
            TimeSpan calculatedCorrectionFactor = (DateTime)dataRow["LocatorDateTime"] - (DateTime)dataRow["TransferDateTime"];
            int estCount = DataInterface.getReportESTFileCount(serialNumber, logDate, logDateUpper);

            string[,] list = new string[,]
            {
                {"Str01", selrovel.StringTables.UiStrings.IncidentReport},
                {"Str02", selrovel.StringTables.UiStrings.DocDetails},
                {"Str03", selrovel.StringTables.UiStrings.LocDetails},
                {"Str04", selrovel.StringTables.UiStrings.ReportInfo},
                {"Str05", selrovel.StringTables.UiStrings.ReportInfoPara1 },
                {"Str06", selrovel.StringTables.UiStrings.ReportInfoPara2 },
                {"Str07", selrovel.StringTables.UiStrings.LocUsageForDay },
                {"Str08", selrovel.StringTables.UiStrings.LocUsageForPeriod},
                {"Str09", selrovel.StringTables.UiStrings.Time},
                {"Str10", selrovel.StringTables.UiStrings.Percentage},
                {"Str11", selrovel.StringTables.UiStrings.Performance},
                {"Str12", selrovel.StringTables.UiStrings.GoodPc},
                {"Str13", selrovel.StringTables.UiStrings.AveragePc},
                {"Str14", selrovel.StringTables.UiStrings.Poor},
                {"Str15", selrovel.StringTables.UiStrings.NotApplic},
                {"Str16", selrovel.StringTables.UiStrings.Timeline},
                {"Str17", selrovel.StringTables.UiStrings.TimeLineAxis}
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
                { selrovel.StringTables.UiStrings.IncidentLocation, location },
                { selrovel.StringTables.UiStrings.IncidentType, incidentType},
                { selrovel.StringTables.UiStrings.IncidentDateTime, incidentTime.ToLongDateString() + " " + incidentTime.ToLongTimeString()},
                { selrovel.StringTables.UiStrings.OperatorName, dataRow["UserID"].ToString()}
            };

            for (int i = 0; i < list2.GetLength(0); i++)
            {
                DataRow r = ds.Tables["tableDocumentInfo"].NewRow();
                r["Name"] = list2[i, 0];
                r["Value"] = list2[i, 1];
                ds.Tables["tableDocumentInfo"].Rows.Add(r);
            }
                        
            DateTime locatorUTC;
            // The same columns pass through text and back; if parsing fails, the out value is
            // DateTime.MinValue and that is what the report shows.
            DateTime.TryParse(dataRow["LocatorDateTime"].ToString(), out locatorUTC);
            DateTime pcUTC;
            DateTime.TryParse(dataRow["TransferDateTime"].ToString(), out pcUTC);

            list = new string[,]
            {
                { selrovel.StringTables.UiStrings.LocatorDateAndTime, locatorUTC.ToLongDateString() + " " + locatorUTC.ToLongTimeString() },
                { selrovel.StringTables.UiStrings.PCDateAndTime, pcUTC.ToLongDateString() + " " + pcUTC.ToLongTimeString() },
                { selrovel.StringTables.UiStrings.TimeDiff, calculatedCorrectionFactor.ToString() },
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

            // Seconds of use per mode. Mode text is matched case-insensitively, and rows with any
            // other mode are not counted, so totalPeriod can be less than count.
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

            // Index order links modes, the three arrays below, the Mode column values and the
            // timeline mode codes 1 to 7; slot 0 stands for time without a mode.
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

            // Starting at 1 gives the first chart one row per mode and no None row.
            for (int i = 1; i < modes.GetLength(0); i++)
            {
                DataRow dr = ds.Tables["tablePie01"].NewRow();
                dr["Name"] = modes[i];
                dr["Mode"] = i;
                dr["Period"] = new TimeSpan(0, 0, values[i]);
                // Share of the mode-tagged time. For example, 90 of 360 seconds gives 25. With no
                // mode-tagged time every share is 0.
                float fPerc = (totalPeriod == 0) ? 0 : 100.0f * ((float)values[i] / (float)totalPeriod);
                int eval = (int)UsageCriteria.Poor;
                // The rating starts at Poor, rises to Average at the Average threshold, then to
                // Good at the Good threshold. For example, with Average 20 and Good 50, a 25
                // percent share rates Average.
                if (fPerc >= criteriaAverage[i])
                {
                    eval = (int)UsageCriteria.Average;
                }
                if (fPerc >= criteriaGood[i])
                {
                    eval = (int)UsageCriteria.Good;
                }
                // Stored here as a rounded whole-number string, while the second chart stores the
                // raw float.
                dr["Percentage"] = fPerc.ToString("0");
                dr["Criteria"] = eval;
                
                ds.Tables["tablePie01"].Rows.Add(dr);
            }

            // The second chart measures usage against one hour, or against the day's use when that
            // is longer. Slot 0 ("None") takes the remainder, for example 3600 - 900 = 2700 s.
            int periodDesired = Math.Max(3600, totalPeriod); 
            int[] values2 = new int[8]
            {
                periodDesired - totalPeriod,
                cPower,
                cRadio,
                c8kHz,
                c33kHz,
                cAuto,
                c512Hz,
                c640Hz
            };

            // This loop starts at 0, so the None slot is charted too; its thresholds are 0, so it
            // always rates Good.
            for (int i = 0; i < modes.GetLength(0); i++)
            {
                DataRow dr = ds.Tables["tablePie02"].NewRow();
                dr["Name"] = modes[i];
                dr["Mode"] = i;
                dr["Period"] = new TimeSpan(0, 0, values2[i]);
                // periodDesired is at least 3600, so no zero check is needed; for example, 900 s
                // of Power gives 25 percent.
                float fPerc = 100.0f * ((float)values2[i] / (float)periodDesired);
                int eval = (int)UsageCriteria.Poor;
                if (fPerc >= criteriaAverage[i])
                {
                    eval = (int)UsageCriteria.Average;
                }
                if (fPerc >= criteriaGood[i])
                {
                    eval = (int)UsageCriteria.Good;
                }
                dr["Percentage"] = fPerc;
                dr["Criteria"] = eval;
                ds.Tables["tablePie02"].Rows.Add(dr);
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

            // With no timeline rows, tableTimeline stays empty but the report is still written.
            DataTable timeLine = DataInterface.getIncidentReportTimeline(serialNumber, incidentTime, incidentMinutes);
            if (timeLine.Rows.Count > 0)
            {
                // One entry per second over the window, both ends included; for example,
                // incidentMinutes 5 gives 601 entries.
                TimelineEntry[] t = new TimelineEntry[incidentMinutes * 2 * 60 + 1];

                for (int i = 0; i < t.Length; i++)
                {
                    t[i] = new TimelineEntry();
                    // time is in minutes relative to the incident: with incidentMinutes 5, entry 0
                    // is -5, entry 300 is 0 and entry 600 is 5.
                    t[i].time = i/60.0f - incidentMinutes;
                }

                TimeSpan timeDiff = new TimeSpan();
                foreach (DataRow dr in timeLine.Rows)
                {
                    DateTime logTime = (DateTime)dr["LogDate"];
                    timeDiff = logTime - incidentTime;
                    // Seconds from the incident, truncated toward zero, then shifted by the
                    // half-width; for example, 30 s after the incident with incidentMinutes 5
                    // gives index 330. A later row for the same second overwrites the earlier one.
                    int index = (int)timeDiff.TotalSeconds + incidentMinutes * 60;
                    // If a row's index falls outside the array, the access throws and the empty
                    // catch skips that row, so logs outside the window are dropped.
                    try
                    {
                        switch (dr["Mode"].ToString().ToLower())
                        {
                            case "power":
                                t[index].mode = 1;
                                break;
                            case "radio":
                                t[index].mode = 2;
                                break;
                            case "8khz":
                                t[index].mode = 3;
                                break;
                            case "33khz":
                                t[index].mode = 4;
                                break;
                            case "auto":
                                t[index].mode = 5;
                                break;
                            case "512hz":
                                t[index].mode = 6;
                                break;
                            case "640hz":
                                t[index].mode = 7;
                                break;
                            default:
                                t[index].mode = 0;
                                break;
                        }
                    }
                    catch
                    {

                    }
                }

                foreach (TimelineEntry te in t)
                {
                    DataRow dr = ds.Tables["tableTimeline"].NewRow();
                    dr["Time"] = te.time;
                    dr["Mode"] = te.mode;
                    ds.Tables["tableTimeline"].Rows.Add(dr);
                }

            }
            
            // Writes only the data rows, without the schema.
            ds.WriteXml(xmlFilename);


            return IncidentReport.ResultCode.Ok;
        }
    }
}
