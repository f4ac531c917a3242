/*
 * Holds one device log, made of ten labelled header values and a list of timed readings, and
 * converts it between a fixed-layout CSV text and several export formats. readCsvFile and
 * readCsvFileHeader pass their lines to ExtractLogFileData, which fills the header properties and
 * appends IseriesFileLine objects to lines. writeCsvFile and getCsvFileString write that same
 * layout again, so a written file can be read back. The Google Maps HTML, KML and GPX exports each
 * first call getCentreLatLong, which both finds the map centre and decides whether NoGpsData is
 * returned. Readings whose latitude and longitude are both zero count as having no position, both
 * when parsing and when exporting.
 */
using System.Collections.Generic;
using System.Globalization;
using System;

using System.IO; 
using System.Net;
using System.Resources;
using System.Text;

using CalbeRel.LocatorUtils;

namespace CalbeRel.Locators
{
    /// <summary>
    /// Instances are mutable holders: the readers fill the properties and append to lines, and the
    /// writers only read them. lines is never cleared here, so reading a second file into the same
    /// instance adds its readings after the first file's.
    /// </summary>
    public class IseriesFile
    {
        // members
        public string transferredBy { get; set; }
        /// <summary>
        /// Parsed from header row 1 by joining its date and time cells and reading them with en-GB
        /// rules, so the date is day first.
        /// </summary>
        public DateTime transferDateTime { get; set; }
        /// <summary>
        /// Parsed from header row 2 the same way; writers print it with a two-digit year and only
        /// hours and minutes.
        /// </summary>
        public DateTime rtcDateTime { get; set; }
        /// <summary>
        /// Set from the date of the first reading as day, month and two-digit year with no
        /// separators, or to an empty string when that date cannot be parsed.
        /// </summary>
        public string fileDateString { get; set; }
        /// <summary>
        /// The three header integers are read with int.Parse; a non-numeric value makes the whole
        /// header extraction return false.
        /// </summary>
        public int fileIndex { get; set; }
        public int fileStartAddress { get; set; }
        public int fileLength { get; set; }
        /// <summary>
        /// Besides its CSV header row, the serial number is the first part of each Google Maps
        /// marker title.
        /// </summary>
        public string serialNumber { get; set; }
        public string userID { get; set; }
        public string firmwareVersion { get; set; }
        /// <summary>
        /// Stored exactly as read; the CSV writers print this text unchanged.
        /// </summary>
        public string model { get; set; }
        /// <summary>
        /// Readings in file order; every exporter walks this list in that order, and the GPX track
        /// name comes from its first entry.
        /// </summary>
        public List<IseriesFileLine> lines = new List<IseriesFileLine>();


        /// <summary>
        /// Formats a date day first with zero padding. With twoDigitYear the year is reduced by
        /// 2000, so 7 March 2024 gives "07/03/24"; otherwise it gives "07/03/2024".
        /// </summary>
        private string dateToUkDateString(DateTime dt, bool twoDigitYear)
        {
            // Returned only if the formatting below throws.
            string sRet = "01/01/0001";
            try
            {
                if (twoDigitYear)
                {
                    sRet = string.Format("{0:00}/{1:00}/{2:00}", dt.Day, dt.Month, dt.Year -2000);
                }
                else
                {
                    sRet = string.Format("{0:00}/{1:00}/{2:0000}", dt.Day, dt.Month, dt.Year);
                }
            }
            catch
            {
            }
            return sRet;
        }

        /// <summary>
        /// Writes the layout ExtractLogFileData expects: ten labelled header rows, one
        /// column-heading row, then one row per reading, with sep between cells. A separator other
        /// than comma or semicolon gives a file the readers here cannot split. File errors are not
        /// caught, so they reach the caller; true is returned once the file is closed.
        /// </summary>
        public bool writeCsvFile(string filename,string sep=",")
        {
            // This StreamWriter constructor overwrites an existing file and writes UTF-8 without a
            // byte order mark.
            StreamWriter sw = new StreamWriter(filename);

            // Each header label is compared word for word by ExtractLogFileData, so renaming one
            // makes the file unreadable by this class.
            sw.WriteLine("Transferred By" + sep + this.transferredBy);
            // The transfer date keeps four year digits and the time keeps seconds; both halves are
            // joined again when read back.
            sw.WriteLine("Transfer Date" + sep + this.dateToUkDateString(this.transferDateTime, false) + sep + "Transfer Time" + sep + this.transferDateTime.ToString("HH:mm:ss"));
            // The RTC row uses a two-digit year and no seconds, so reading it back loses any
            // seconds.
            sw.WriteLine("RTC Date" + sep + this.dateToUkDateString(this.rtcDateTime, true) + sep + "RTC Time" + sep + this.rtcDateTime.ToString("HH:mm"));
            sw.WriteLine("FileIndex" + sep + this.fileIndex);
            sw.WriteLine("FileStartAddr" + sep + this.fileStartAddress);
            sw.WriteLine("FileLength" + sep + this.fileLength);
            sw.WriteLine("SerialNo" + sep + this.serialNumber);
            sw.WriteLine("UserID" + sep + this.userID);
            sw.WriteLine("Firmware Ver" + sep + this.firmwareVersion);
            sw.WriteLine("Model" + sep + this.model);
            // The column-heading row sits at index 10, which the reader skips by starting readings
            // at index 11.
            sw.WriteLine("Time" + sep + "Date" + sep + "Cal Due" + sep + "EST" + sep + "Battery(0-9)" + sep + "Mode" + sep + "Signal" + sep + "Hazard" + sep + "Unit" + sep + "Line/Sonde" + sep + "Depth" + sep + "Latitude" + sep + "Longitude");
            foreach (IseriesFileLine l in this.lines)
            {
                // Time comes before date here; the reader joins them again as date then time.
                sw.Write(l.logDateTime.ToString("HH:mm:ss") + sep);
                sw.Write(this.dateToUkDateString(l.logDateTime, true) + sep);
                // Padded to two digits: 3 becomes "03".
                sw.Write(l.calDueMonths.ToString("00") + sep);
                sw.Write(l.estPerformed + sep);
                sw.Write(l.batteryLevel + sep);
                // Mode is written as its long name, so "C" and "2" both become "8KHz". Reading it
                // back stores that name as the mode, and getModeName passes a name through
                // unchanged.
                sw.Write(this.getModeName(l.mode) + sep);
                sw.Write(l.signal.ToString("00") + sep);
                if (l.hazard)
                    sw.Write("Yes" + sep);
                else
                    sw.Write("No" + sep);
                sw.Write(l.unit + sep);
                sw.Write(l.lineOrSonde + sep);
                // A missing depth is written as "---", which fails double.Parse when read and so
                // becomes null again.
                if (l.depth != null)
                    sw.Write(l.depth.Value.ToString(CultureInfo.InvariantCulture) + sep);
                else
                    sw.Write("---" + sep);
                // Decimal degrees go through LocatorFunctions.degreesToNmea and are printed with a
                // forced sign and four decimals, latitude with four integer digits and longitude
                // with five, e.g. 5130.1234 becomes "+5130.1234". An absent latitude still writes
                // its separator, so longitude stays in the last column.
                if (l.latitude != null)
                    sw.Write(LocatorFunctions.degreesToNmea(l.latitude).ToString("+0000.0000;-0000.0000", CultureInfo.InvariantCulture.NumberFormat) + sep);
                else
                    sw.Write(sep);
                // Longitude is the last cell, so no separator follows it.
                if (l.longitude != null)
                    sw.Write(LocatorFunctions.degreesToNmea(l.longitude).ToString("+00000.0000;-00000.0000", CultureInfo.InvariantCulture.NumberFormat));
                else
                    sw.Write("");
                // Ends the row with the platform line end that WriteLine uses.
                sw.WriteLine(""); 
            }
            sw.Close();
            return true;
        }

        /// <summary>
        /// The line end is always CRLF, whatever the platform, unlike the WriteLine calls in
        /// writeCsvFile.
        /// </summary>
        private string addNewLine(string s)
        {
            string sRet = s + "\r\n";
            return sRet;
        }

        private string javaScriptStringEncode(string s)
        {
            if (s == null)
                return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // The c < 128 test limits char.IsLetterOrDigit to ASCII, so non-ASCII letters are
                // escaped too.
                if ((c < 128 && char.IsLetterOrDigit(c)) || c == ' ' || c == ',' || c == '.' || c == ':' || c == '-')
                    sb.Append(c);
                else
                    sb.AppendFormat("\\u{0:x4}", (int)c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the same text as writeCsvFile with a comma separator, but in memory and with CRLF
        /// line ends; a change to one layout needs the same change in the other.
        /// </summary>
        public string getCsvFileString()
        {
            string sRet = "";

            sRet += this.addNewLine("Transferred By" + "," + this.transferredBy);
            sRet += this.addNewLine("Transfer Date" + "," + this.dateToUkDateString(this.transferDateTime, false) + "," + "Transfer Time" + "," + this.transferDateTime.ToString("HH:mm:ss"));
            sRet += this.addNewLine("RTC Date" + "," + this.dateToUkDateString(this.rtcDateTime, true) + "," + "RTC Time" + "," + this.rtcDateTime.ToString("HH:mm"));
            sRet += this.addNewLine("FileIndex" + "," + this.fileIndex);
            sRet += this.addNewLine("FileStartAddr" + "," + this.fileStartAddress);
            sRet += this.addNewLine("FileLength" + "," + this.fileLength);
            sRet += this.addNewLine("SerialNo" + "," + this.serialNumber);
            sRet += this.addNewLine("UserID" + "," + this.userID);
            sRet += this.addNewLine("Firmware Ver" + "," + this.firmwareVersion);
            sRet += this.addNewLine("Model" + "," + this.model);
            sRet += this.addNewLine("Time" + "," + "Date" + "," + "Cal Due" + "," + "EST" + "," + "Battery(0-9)" + "," + "Mode" + "," + "Signal" + "," + "Hazard" + "," + "Unit" + "," + "Line/Sonde" + "," + "Depth" + "," + "Latitude" + "," + "Longitude");
            // Each reading row is built cell by cell and closed by addNewLine(""), which appends
            // only the CRLF.
            foreach (IseriesFileLine l in this.lines)
            {
                sRet += l.logDateTime.ToString("HH:mm:ss") + ",";
                sRet += this.dateToUkDateString(l.logDateTime, true) + ",";
                sRet += l.calDueMonths.ToString("00") + ",";
                sRet += l.estPerformed + ",";
                sRet += l.batteryLevel + ",";
                sRet += this.getModeName(l.mode) + ",";
                sRet += l.signal.ToString("00") + ",";
                if (l.hazard)
                    sRet += "Yes" + ",";
                else
                    sRet += "No" + ",";
                sRet += l.unit + ",";
                sRet += l.lineOrSonde + ",";
                if (l.depth != null)
                    sRet += l.depth.Value.ToString(CultureInfo.InvariantCulture) + ",";
                else
                    sRet += "---" + ",";
                // Same coordinate formatting as writeCsvFile; an empty latitude still adds its
                // comma, so every row keeps thirteen cells.
                if (l.latitude != null)
                    sRet += LocatorFunctions.degreesToNmea(l.latitude).ToString("+0000.0000;-0000.0000", CultureInfo.InvariantCulture.NumberFormat) + ",";
                else
                    sRet += ",";
                if (l.longitude != null)
                    sRet += LocatorFunctions.degreesToNmea(l.longitude).ToString("+00000.0000;-00000.0000", CultureInfo.InvariantCulture.NumberFormat);
                else
                    sRet += "";
                sRet += this.addNewLine("");
            }
            return sRet;
        }

        /// <summary>
        /// Gets the long description for the mode buffer value
        /// </summary>
        /// <param name="mode">3rd character of mode record</param>
        /// <returns></returns>
        private string getModeName(string mode)
        {
            string sRet = "";
            // Digit codes 0 to 6 and letter codes A to G map to the same seven names in the same
            // order. Any other value, including a name that is already expanded, is returned as
            // given.
            switch (mode)
            {
                case "0":
                    sRet = "Power";
                    break;
                case "1":
                    sRet = "Radio";
                    break;
                case "2":
                    sRet = "8KHz";
                    break;
                case "3":
                    sRet = "33KHz";
                    break;
                case "4":
                    sRet = "Auto";
                    break;
                case "5":
                    sRet = "512Hz";
                    break;
                case "6":
                    sRet = "640Hz";
                    break;

                case "A":
                    sRet = "Power";
                    break;
                case "B":
                    sRet = "Radio";
                    break;
                case "C":
                    sRet = "8KHz";
                    break;
                case "D":
                    sRet = "33KHz";
                    break;
                case "E":
                    sRet = "Auto";
                    break;
                case "F":
                    sRet = "512Hz";
                    break;
                case "G":
                    sRet = "640Hz";
                    break;

                default:
                    sRet = mode;
                    break;
            }
            return sRet;
        }
        private string getModelName(string modelId)
        {
            string sRet = "";
            // Maps digit codes 0 to 7 to model names, e.g. "2" gives "600xf"; any other value is
            // returned unchanged.
            switch (modelId)
            {
                case "0":
                    sRet = "600";
                    break;
                case "1":
                    sRet = "650";
                    break;
                case "2":
                    sRet = "600xf";
                    break;
                case "3":
                    sRet = "650xf";
                    break;
                case "4":
                    sRet = "700";
                    break;
                case "5":
                    sRet = "750";
                    break;
                case "6":
                    sRet = "700xf";
                    break;
                case "7":
                    sRet = "750xf";
                    break;
                default:
                    sRet = modelId;
                    break;
            }
            return sRet;
        }

        /// <summary>
        /// Reads the first 10 lines of the file into a string
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool readCsvFileHeader(string filename)
        {
            // Ten slots, one per header row; the column-heading row and the readings are never
            // read by this method.
            string[] csvLines = new string[10];

            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    for (int i = 0; i < 10; i++)
                    {
                        string s = sr.ReadLine();
                        // A file shorter than ten lines fails here, before any property is set.
                        if (s== null)
                            return false;
                        csvLines[i] = s;
                    }
                }
            }
            catch (Exception)
            {
                // Errors while opening or reading, such as a missing file, give false.
                return false;
            }
            // The extraction result is not checked. With only ten lines it sets the header
            // properties and then returns false at its row-count check, so true here means that
            // ten lines were read, not that the labels matched.
            this.ExtractLogFileData(csvLines);

            return true;
        }

        /// <summary>
        /// Reads the whole csv file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool readCsvFile(string filename)
        {
            string[] csvLines;

            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    String s = sr.ReadToEnd();
                    // Both CRLF and LF line ends are accepted. "\r\n" is listed first so a CRLF
                    // pair is not split into two breaks. A trailing line end leaves a final empty
                    // entry, which the reading loop skips because it has fewer than eleven cells.
                    csvLines = s.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                }
            }
            catch (Exception)
            {
                return false;
            }

            // False when a header label does not match or a reading does not parse.
            return this.ExtractLogFileData(csvLines);
        }

        /// <summary>
        /// Takes the array of lines and gets the file header details and log lines
        /// </summary>
        /// <param name="csvLines"></param>
        /// <returns>True if coud extract all header lines OK</returns>
        private bool ExtractLogFileData(string[] csvLines)
        {
            // With en-GB, DateTime.Parse reads dates day first, matching dateToUkDateString, so
            // "07/03/2024" is 7 March and not 3 July.
            CultureInfo culture = new CultureInfo("en-GB");
            // Cells may be split by comma or semicolon, so files written by writeCsvFile with
            // either separator read back.
            char[] del = { ',', ';' };
            try
            {
                string[] fields;

                // Each of the first ten rows must have its exact label in the first cell, in this
                // fixed order. A mismatch, a short row or a parse failure returns false, and
                // properties set from earlier rows keep their new values.
                if (csvLines.Length < 10)
                    return false;
                fields = csvLines[0].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "Transferred By")
                    return false;
                this.transferredBy = fields[1];

                // Rows 1 and 2 need four cells: label, date, second label, time.
                fields = csvLines[1].Split(del);
                if (fields.Length < 4)
                    return false;
                if (fields[0] != "Transfer Date")
                    return false;
                if (fields[2] != "Transfer Time")
                    return false;
                // The date and time cells are joined with a space, e.g. "07/03/2024 14:05:09".
                this.transferDateTime = DateTime.Parse(fields[1] + " " + fields[3], culture.DateTimeFormat);

                fields = csvLines[2].Split(del);
                if (fields.Length < 4)
                    return false;
                if (fields[0] != "RTC Date")
                    return false;
                if (fields[2] != "RTC Time")
                    return false;
                this.rtcDateTime = DateTime.Parse(fields[1] + " " + fields[3], culture.DateTimeFormat);

                fields = csvLines[3].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "FileIndex")
                    return false;
                // A non-numeric value makes int.Parse throw, and the catch below turns that into
                // false.
                this.fileIndex = int.Parse(fields[1]);

                fields = csvLines[4].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "FileStartAddr")
                    return false;
                this.fileStartAddress = int.Parse(fields[1]);

                fields = csvLines[5].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "FileLength")
                    return false;
                this.fileLength = int.Parse(fields[1]);

                fields = csvLines[6].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "SerialNo")
                    return false;
                // Text header values take only the second cell; any text after a further comma or
                // semicolon is dropped.
                this.serialNumber = fields[1];

                fields = csvLines[7].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "UserID")
                    return false;
                this.userID = fields[1];

                fields = csvLines[8].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "Firmware Ver")
                    return false;
                this.firmwareVersion = fields[1];

                fields = csvLines[9].Split(del);
                if (fields.Length < 2)
                    return false;
                if (fields[0] != "Model")
                    return false;
                this.model = fields[1];
            }
            catch (Exception)
            {
                return false;
            }

            // Row 10 is the column-heading row and readings start at row 11, so a file with no
            // reading row returns false here even though its header was read.
            if (csvLines.Length < 12)
                return false;
            // get the date from the date of the first line
            try
            {
                string[] fields;
                DateTime dt1;

                // Cell 1 of the first reading is its date, so "07/03/24" gives fileDateString
                // "070324". Any failure here, including a missing cell, only leaves fileDateString
                // empty.
                fields = csvLines[11].Split(del);
                dt1 = DateTime.Parse(fields[1], culture.DateTimeFormat);
                this.fileDateString = string.Format("{0:00}{1:00}{2:00}", dt1.Day, dt1.Month, dt1.Year - 2000);
            }
            catch
            {
                this.fileDateString = "";
            }

            try
            {
                // Rows with fewer than eleven cells, such as blank lines, are skipped. A row with
                // eleven or more cells whose time, date or integer cells do not parse stops the
                // loop and returns false, and readings appended before it stay in lines.
                for (int i=11;i<csvLines.Length;i++)
                {
                    string[] fields = csvLines[i].Split(del);
                    if (fields.Length >= 11)
                    {
                        IseriesFileLine l = new IseriesFileLine();
                        // Cell 0 is the time and cell 1 the date; they are joined date first for
                        // the en-GB parse.
                        l.logDateTime = DateTime.Parse(fields[1] + " " + fields[0], culture.DateTimeFormat);
                        l.calDueMonths = int.Parse(fields[2]);
                        l.estPerformed = fields[3];
                        l.batteryLevel = int.Parse(fields[4]);
                        l.mode = fields[5];
                        l.signal = int.Parse(fields[6]);
                        // Any casing of "yes" sets the flag; every other text, including an empty
                        // cell, means no hazard.
                        if (fields[7].ToLower() == "yes")
                            l.hazard = true;
                        else
                            l.hazard = false;
                        l.unit = fields[8];
                        l.lineOrSonde = fields[9];
                        try
                        {
                            // Depth always uses a full stop as decimal point. "---" or any other
                            // text that does not parse leaves it null instead of failing the row.
                            l.depth = double.Parse(fields[10], CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            l.depth = null;
                        }
                        l.latitude = null;
                        l.longitude = null;
                        // Coordinates need both cells 11 and 12. Each is parsed as an
                        // invariant-culture number and passed through
                        // LocatorFunctions.nmeaTodegrees. If latitude parses but longitude fails,
                        // latitude stays set while longitude is null, and the exporters skip
                        // readings that lack either value.
                        if (fields.Length >= 13)
                        {
                            try
                            {
                                l.latitude = LocatorFunctions.nmeaTodegrees(double.Parse(fields[11], CultureInfo.InvariantCulture));
                                l.longitude = LocatorFunctions.nmeaTodegrees(double.Parse(fields[12], CultureInfo.InvariantCulture));
                            }
                            catch { }
                            // A pair that is exactly 0,0 after conversion counts as no position
                            // and is cleared; a single zero coordinate is kept.
                            if (l.latitude == 0 && l.latitude != null)
                                if (l.longitude == 0 && l.longitude != null)
                                {
                                    l.latitude = null;
                                    l.longitude = null;
                                }
                        }
                        this.lines.Add(l);
                    }
                }

            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the centre of the lat/long values of the data
        /// </summary>
        /// <param name="latitude"></param>
        /// <param name="longitude"></param>
        /// <returns></returns>
        private bool getCentreLatLong(ref double latitude, ref double longitude)
        {
            // These start values lie outside any degree range, so the first usable point replaces
            // both minimum and maximum.
            double latitude_min = 999;
            double latitude_max = -999;
            double longitude_min = 999;
            double longitude_max = -999;

            bool validGpsFound = false;
            foreach (IseriesFileLine l in this.lines)
            {
                // Readings missing either coordinate, and 0,0 pairs, are skipped; only the
                // remaining readings set validGpsFound.
                if (l.latitude != null && l.longitude != null)
                {
                    if (l.latitude == 0 && l.latitude != null)
                        if (l.longitude == 0 && l.longitude != null)
                            continue;
                    validGpsFound = true;

                    if (l.latitude < latitude_min && l.latitude != null)
                        latitude_min = (double)l.latitude;
                    if (l.latitude > latitude_max && l.latitude != null)
                        latitude_max = (double)l.latitude;
                    if (l.longitude < longitude_min && l.longitude != null)
                        longitude_min = (double)l.longitude;
                    if (l.longitude > longitude_max && l.longitude != null)
                        longitude_max = (double)l.longitude;
                }
            }
            if (validGpsFound)
            {
                // Centre of the bounding box, not the average: latitudes 51.0, 51.2 and 52.0 give
                // 51.5.
                latitude = (latitude_max + latitude_min) * 0.5;
                longitude = (longitude_max + longitude_min) * 0.5;
                return true;
            }
            // When no reading has a usable position, both ref values are left untouched.
            return false;
        }

        /// <summary>
        /// Chooses how writeGoogleHtmlFile draws readings: Flag uses the default marker, Circle a
        /// marker with a custom icon image, and Line one polyline through all points.
        /// </summary>
        public enum GooglePointType
        {
            Flag,
            Circle,
            Line
        };

        /// <summary>
        /// Builds an HTML page that loads the Google Maps JavaScript API and draws readings on a
        /// satellite map centred on the bounding-box midpoint. NoGpsData is returned before the
        /// file is created when no usable position exists, and any exception while writing gives
        /// Exception.
        /// </summary>
        public ExportResult writeGoogleHtmlFile(string filename, IseriesFile.GooglePointType pointType)
        {
            string mapTitle = "LOGiCAT Map";
            double centreLatitude = 0.0;
            double centreLongitude = 0.0;

            string markerInfo, markerLatLong;

            if (!this.getCentreLatLong(ref centreLatitude, ref centreLongitude))
                return ExportResult.NoGpsData;

            try
            {
                StreamWriter sw = new StreamWriter(filename);

                // Invariant culture keeps a full stop as decimal point; a comma would split the
                // LatLng arguments in the generated script.
                string mapCentreLatLong = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0000000000},{1:0.0000000000}", centreLatitude, centreLongitude);


                sw.WriteLine("<!DOCTYPE html>");
                sw.WriteLine("<html>");
                sw.WriteLine("  <head>");
                sw.WriteLine("    <meta name=\"viewport\" content=\"initial-scale=1.0, user-scalable=no\">");
                sw.WriteLine("    <meta charset=\"utf-8\">");
                sw.WriteLine("    <title>" + mapTitle + "</title>");
                sw.WriteLine("    <style>");
                sw.WriteLine("      html, body, #map-canvas {");
                sw.WriteLine("        height: 100%;");
                sw.WriteLine("        margin: 0px;");
                sw.WriteLine("        padding: 0px");
                sw.WriteLine("      }");
                sw.WriteLine("    </style>");
                sw.WriteLine("");
                sw.WriteLine("    <script src=\"https://maps.googleapis.com/maps/api/js?v=3.exp\"></script>");
                sw.WriteLine("    <script>");
                sw.WriteLine("function initialize() {");
                sw.WriteLine("");
                sw.WriteLine("  var myCentreLatlng, myLatlng, myLabel;");
                sw.WriteLine("  myCentreLatlng = new google.maps.LatLng(" + mapCentreLatLong + ");");
                // The zoom level is fixed and does not adjust to how far apart the points lie.
                sw.WriteLine("  var mapOptions = {zoom: 20, center: myCentreLatlng, mapTypeId: google.maps.MapTypeId.SATELLITE}");
                sw.WriteLine("  var map = new google.maps.Map(document.getElementById('map-canvas'), mapOptions);");
                sw.WriteLine("");
                // Flag and Circle both emit one Marker per usable reading; only the icon differs.
                if (pointType != GooglePointType.Line)
                {
                    foreach (IseriesFileLine l in this.lines)
                    {
                        if (l.latitude != null && l.longitude != null)
                        {
                            if (l.latitude == 0 && l.latitude != null)
                                if (l.longitude == 0 && l.longitude != null)
                                    continue;
                            // Hover text: serial number, the reading time in universal sortable
                            // form and the raw mode code; it is escaped before being placed in the
                            // quoted literal.
                            markerInfo = string.Format("{0}, {1}, {2}", this.serialNumber,l.logDateTime.ToString("u"),l.mode);
                            markerLatLong = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0000000000},{1:0.0000000000}", l.latitude, l.longitude);

                            sw.WriteLine("  myLabel = '" + this.javaScriptStringEncode(markerInfo) + "';");
                            sw.WriteLine("  myLatlng = new google.maps.LatLng(" + markerLatLong + ");");
                            if (pointType == GooglePointType.Circle)
                                sw.WriteLine("  var marker = new google.maps.Marker({position: myLatlng, map: map, title: myLabel, icon: 'http://maps.google.com/mapfiles/kml/pal4/icon57.png'});");
                            else
                                sw.WriteLine("  var marker = new google.maps.Marker({position: myLatlng, map: map, title: myLabel});");
                            sw.WriteLine("");
                        }
                    }
                }
                else
                {
                    // Each usable point becomes one element of the path array in reading order, so
                    // the polyline joins the points in the order they were logged.
                    sw.WriteLine("var line = new google.maps.Polyline({");
                    sw.WriteLine("    path: [");
                    foreach (IseriesFileLine l in this.lines)
                    {
                        // Same skip rules as the marker branch: both coordinates present and not a
                        // 0,0 pair.
                        if (l.latitude != null)
                            if (l.longitude != null)
                            {
                                if (l.latitude == 0 && l.latitude != null)
                                    if (l.longitude == 0 && l.longitude != null)
                                        continue;
                                markerLatLong = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0000000000},{1:0.0000000000}", l.latitude, l.longitude);
                                sw.WriteLine("new google.maps.LatLng(" + markerLatLong + "),");
                            }
                    }
                    sw.WriteLine("    ],");
                    sw.WriteLine("    strokeColor: \"#FF0000\",");
                    sw.WriteLine("    strokeOpacity: 1.0,");
                    sw.WriteLine("    strokeWeight: 5,");
                    sw.WriteLine("    map: map");
                    sw.WriteLine("});");
                }
                sw.WriteLine("}");
                sw.WriteLine("");
                sw.WriteLine("google.maps.event.addDomListener(window, 'load', initialize);");
                sw.WriteLine("");
                sw.WriteLine("    </script>");
                sw.WriteLine("  </head>");
                sw.WriteLine("  <body>");
                sw.WriteLine("    <div id=\"map-canvas\"></div>");
                sw.WriteLine("  </body>");
                sw.WriteLine("</html>");
                sw.Close();
            }
            catch
            {
                return ExportResult.Exception;
            }
            return ExportResult.Ok;
        }

        /// <summary>
        /// Writes a KML document with one Placemark per usable reading inside a single folder. Each
        /// Placemark is coloured by mode and carries the reading's details as HTML inside CDATA.
        /// Like the HTML export, it returns NoGpsData before creating the file when no usable
        /// position exists; the computed centre itself is not written.
        /// </summary>
        public ExportResult writeKmlFile(string filename)
        {
            string mapTitle = "LOGiCAT Map";
            double centreLatitude = 0.0;
            double centreLongitude = 0.0;

            // Placemarks are numbered from 0 in output order; skipped readings do not use up a
            // number.
            int counter = 0;
            string markerName,  markerLatLong, markerStyle, hazardString;

            if (!this.getCentreLatLong(ref centreLatitude, ref centreLongitude))
                return ExportResult.NoGpsData;

            try
            {
                StreamWriter sw = new StreamWriter(filename);

                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.WriteLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
                sw.WriteLine("<Document>");

                sw.WriteLine("<Folder>");
                sw.WriteLine("<name>" + mapTitle + "</name>");
                sw.WriteLine("");

                foreach (IseriesFileLine l in this.lines)
                {
                    if (l.latitude != null)
                    {
                        if (l.longitude != null)
                        {
                            if (l.latitude == 0 && l.latitude != null)
                                if (l.longitude == 0 && l.longitude != null)
                                    continue;
                            // KML coordinates put longitude first and then latitude, the reverse
                            // of the Google Maps strings.
                            markerLatLong = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:0.0000000000},{1:0.0000000000}", l.longitude, l.latitude);
                            // The colour text comes from LocatorModeColours for the raw mode code.
                            markerStyle = LocatorModeColours.getKmlColourString(l.mode);

                            if (l.hazard)
                                hazardString = "Yes";
                            else
                                hazardString = "No";
                            // Universal sortable time string, shown as the Date line in the
                            // description.
                            markerName = l.logDateTime.ToString("u");
                            sw.WriteLine("<Placemark>");
                            sw.WriteLine("<name>" + counter + "</name>");
                            sw.WriteLine("<Style id=\"normalPlacemark\">");
                            sw.WriteLine("<IconStyle>");
                            sw.WriteLine("<color>" + markerStyle + "</color>");
                            sw.WriteLine("<colorMode>normal</colorMode>");
                            sw.WriteLine("<Icon><href>http://maps.google.com/mapfiles/kml/pushpin/wht-pushpin.png</href></Icon>");
                            sw.WriteLine("</IconStyle>");
                            sw.WriteLine("</Style>");                            
                            sw.WriteLine("<description>");
                            sw.WriteLine("<![CDATA[");
                            sw.WriteLine("<p>");
                            sw.WriteLine("Date: " + markerName + "<br />");
                            sw.WriteLine("Calibration Due: " + l.calDueMonths.ToString("00") + "<br />");
                            // Free-text fields are HTML-encoded because the description is shown
                            // as HTML; the numeric fields need no encoding.
                            sw.WriteLine("EST: " + WebUtility.HtmlEncode(l.estPerformed) + "<br />");
                            sw.WriteLine("Battery(0-9): " + l.batteryLevel + "<br />");
                            sw.WriteLine("Mode: " + WebUtility.HtmlEncode(l.mode) + "<br />");
                            sw.WriteLine("Signal: " + l.signal.ToString("00") + "<br />");
                            sw.WriteLine("Hazard: " + hazardString + "<br />");
                            sw.WriteLine("Unit: " + WebUtility.HtmlEncode(l.unit) + "<br />"); 
                            sw.WriteLine("Line/Sonde: " + WebUtility.HtmlEncode(l.lineOrSonde) + "<br />"); 
                            // A null depth prints nothing after the label.
                            sw.WriteLine("Depth: " + l.depth + "<br />"); 
                            sw.WriteLine("</p>");
                            sw.WriteLine("]]>");
                            sw.WriteLine("</description>");
                            sw.WriteLine("<Point>");
                            sw.WriteLine("<coordinates>" + markerLatLong + "</coordinates>");
                            sw.WriteLine("</Point>");
                            sw.WriteLine("</Placemark>");
                            sw.WriteLine("");
                            counter++;
                        }
                    }
                }
                sw.WriteLine("</Folder>");
                sw.WriteLine("</Document>");
                sw.WriteLine("</kml>");
                sw.Close();
            }
            catch
            {
                return ExportResult.Exception;
            }
            return ExportResult.Ok;
        }

        /// <summary>
        /// Writes a GPX 1.1 file with one track and one segment holding a track point per usable
        /// reading, each with its UTC time and an elevation of 0.
        /// </summary>
        public ExportResult writeGpxFile(string filename)
        {
            double centreLatitude = 0.0;
            double centreLongitude = 0.0;

            // A successful centre check means lines has at least one entry before lines[0] is read
            // below.
            if (!this.getCentreLatLong(ref centreLatitude, ref centreLongitude))
                return ExportResult.NoGpsData;

            string trackName, gpxTimeString;
            // The track name and time come from the first reading even if that reading has no
            // position. DateTime.Parse gives an unspecified kind, which ToUniversalTime treats as
            // local time, so the result depends on the machine's time zone.
            gpxTimeString = this.lines[0].logDateTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            trackName = gpxTimeString;
            try
            {
                StreamWriter sw = new StreamWriter(filename);

                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.WriteLine("<gpx");
                sw.WriteLine("  version=\"1.1\"");
                sw.WriteLine("  creator=\"LOGiCAT\"");
                sw.WriteLine("  xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
                sw.WriteLine("  xmlns=\"http://www.topografix.com/GPX/1/1\"");
                sw.WriteLine("  xsi:schemaLocation=\"http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd\"");
                sw.WriteLine("  xmlns:gpxtpx=\"http://www.garmin.com/xmlschemas/TrackPointExtension/v1\">");
                sw.WriteLine("<trk>");
                // The name is wrapped in CDATA, and the time element reuses the same ISO string.
                sw.WriteLine("  <name><![CDATA[Walking " + trackName + "]]></name>");
                sw.WriteLine("  <time>" + trackName + "</time>");
                sw.WriteLine("<trkseg>");
                string gpxDescription;
                foreach (IseriesFileLine l in this.lines)
                {
                    if (l.latitude != null && l.longitude != null)
                    {
                        if (l.latitude == 0 && l.latitude != null)
                            if (l.longitude == 0 && l.longitude != null)
                                continue;
                        gpxTimeString = l.logDateTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                        // Coordinates use eight decimal places in invariant culture, and elevation
                        // is written as a constant 0.
                        gpxDescription = string.Format("<trkpt lat=\"{0}\" lon=\"{1}\"><ele>{2}</ele><time>{3}</time></trkpt>",
                                          l.latitude.Value.ToString("0.00000000", CultureInfo.InvariantCulture.NumberFormat),
                                          l.longitude.Value.ToString("0.00000000", CultureInfo.InvariantCulture.NumberFormat),
                                          0,
                                          gpxTimeString);
                        sw.WriteLine(gpxDescription);
                    }
                }
                sw.WriteLine("</trkseg>");
                sw.WriteLine("</trk>");
                sw.WriteLine("</gpx>");                
                sw.Close();
            }
            catch
            {
                return ExportResult.Exception;
            }
            return ExportResult.Ok;
        }

        /// <summary>
        /// Writes the header rows and body table chosen by format. Each recognised header field
        /// becomes one label, separator, value row; then comes a row of body labels, and then one
        /// row per reading with cells in bodyFields order. Values use default formatting in the
        /// current culture and do not follow the fixed layout the readers expect. No GPS check is
        /// made.
        /// </summary>
        public ExportResult writeCustomCsvFile(string fileName, CustomCsvFormat format)
        {
            try
            {
                StreamWriter sw = new StreamWriter(fileName);

                foreach (CustomField f in format.headerFields)
                {
                    // Header field names not listed here produce no row at all.
                    switch (f.name)
                    {
                        case "TransferredBy":
                            sw.WriteLine(f.label + format.separator + this.transferredBy);
                            break;
                        case "TransferDateTime":
                            sw.WriteLine(f.label + format.separator + this.transferDateTime);
                            break;
                        case "LocatorDateTime":
                            sw.WriteLine(f.label + format.separator + this.rtcDateTime);
                            break;
                        case "FileIndex":
                            sw.WriteLine(f.label + format.separator + this.fileIndex);
                            break;
                        case "FileStartAddress":
                            sw.WriteLine(f.label + format.separator + this.fileStartAddress);
                            break;
                        case "FileLength":
                            sw.WriteLine(f.label + format.separator + this.fileLength);
                            break;
                        case "SerialNumber":
                            sw.WriteLine(f.label + format.separator + this.serialNumber);
                            break;
                        case "User":
                            sw.WriteLine(f.label + format.separator + this.userID);
                            break;
                        case "FirmwareVersion":
                            sw.WriteLine(f.label + format.separator + this.firmwareVersion);
                            break;
                        case "Model":
                            sw.WriteLine(f.label + format.separator + this.model);
                            break;
                    }
                }
                int i;
                // Label row: separators go between labels and a line end after the last; with no
                // body fields nothing is written for it.
                for (i = 0; i < format.bodyFields.Count; i++) 
                {
                    sw.Write(format.bodyFields[i].label);
                    if (i == format.bodyFields.Count - 1)
                        sw.WriteLine("");
                    else
                        sw.Write(format.separator);
                }

                foreach (IseriesFileLine d in this.lines)
                {
                    for (i=0;i<format.bodyFields.Count;i++)
                    {
                        // An unrecognised body field name still writes an empty cell, so the later
                        // columns stay aligned.
                        switch (format.bodyFields[i].name)
                        {
                            case "DateTime":
                                sw.Write(d.logDateTime);
                                break;
                            case "CalDue":
                                sw.Write(d.calDueMonths);
                                break;
                            case "EST":
                                sw.Write(d.estPerformed);
                                break;
                            case "Battery":
                                sw.Write(d.batteryLevel);
                                break;
                            case "Mode":
                                sw.Write(d.mode);
                                break;
                            case "Signal":
                                sw.Write(d.signal);
                                break;
                            case "Hazard":
                                if (d.hazard)
                                    sw.Write("Yes");
                                else
                                    sw.Write("No");
                                break;
                            case "Unit":
                                sw.Write(d.unit);
                                break;
                            case "LineSonde":
                                sw.Write(d.lineOrSonde);
                                break;
                            case "Depth":
                                // A null depth, latitude or longitude is written as nothing,
                                // leaving an empty cell. Coordinates here are plain decimal
                                // degrees, not the converted form written by writeCsvFile.
                                sw.Write(d.depth);
                                break;
                            case "Latitude":
                                sw.Write(d.latitude);
                                break;
                            case "Longitude":
                                sw.Write(d.longitude);
                                break;
                            default:
                                sw.Write("");
                                break;
                        }
                        // A separator goes between cells and a line end after the last, matching
                        // the label row.
                        if (i == format.bodyFields.Count -1)
                            sw.WriteLine("");
                        else
                            sw.Write(format.separator);
                    }
                        
                }

                sw.Close();
            }
            catch
            {
                // Any failure while writing, including a path that cannot be opened, gives
                // Exception.
                return ExportResult.Exception;
            }
            return ExportResult.Ok;
        }

    } // end class
} // end namespace
