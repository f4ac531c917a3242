/*
 * Checks the export side. Imported logs are rebuilt from the database, as the View tab does, and
 * then written as Google Maps HTML, KML, GPX and custom CSV. Each output's text is searched for
 * expected fragments. Further tests read hand-edited logs with readCsvFile and check that files
 * without a usable position give NoGpsData and write nothing. The last test saves, lists, reads
 * back and deletes custom CSV format files in a chosen folder.
 */
using CalbeRel.Locators;
using CalbeRel.LocatorUtils;
using System;
using System.IO;
using Xunit;

namespace selrovel.Tests
{
    public class ExportTests
    {
        private static readonly DateTime start = new DateTime(2026, 12, 13, 10, 0, 0);

        /// <summary>
        /// The View tab's menu exports the file rebuilt from the database for the selected activity.
        /// </summary>
        private static IseriesFile importedFile(string folder, params string[] modes)
        {
            Assert.True(DataInterface.importCsvFileToDatabase(LogFiles.Write(folder, 7, start, modes)));
            long activityId;
            // The id goes through ToString and TryParse, as the grid does. Only the first activity
            // of the default serial is taken, and each test imports just one.
            long.TryParse(DataInterface.getLocatorActivtyList(LogFiles.Serial).Rows[0]["ActivityId"].ToString(), out activityId);
            return DataInterface.createIseriesFileFromDb(activityId);
        }

        [Fact]
        public void MapExportsCarryTheStoredPositions()
        {
            string folder = LogFiles.NewDatabase();
            // In this log Power is at 51.50 and the second reading has no position. The third
            // reading, Radio, is at 51.52; longitude is -0.25 throughout.
            IseriesFile file = importedFile(folder, "Power", "Radio", "Radio");

            string flags = Path.Combine(folder, "flags.html");
            Assert.Equal(ExportResult.Ok, file.writeGoogleHtmlFile(flags, IseriesFile.GooglePointType.Flag));
            string html = File.ReadAllText(flags);
            // 51.51 matches the midpoint (51.50 + 51.52) / 2 of the two positioned readings.
            // Coordinates are written with 10 decimal places.
            Assert.Contains("myCentreLatlng = new google.maps.LatLng(51.5100000000,-0.2500000000);", html);
            Assert.Contains("myLatlng = new google.maps.LatLng(51.5000000000,-0.2500000000);", html);
            Assert.Contains("myLatlng = new google.maps.LatLng(51.5200000000,-0.2500000000);", html);
            // The label joins the serial, the log time with a Z suffix, and the mode.
            Assert.Contains("myLabel = '123456, 2026-12-13 10:00:00Z, Power';", html);
            // Splitting on the marker text gives one more piece than there are occurrences. Two
            // markers show that the reading without a position is skipped.
            Assert.Equal(2, html.Split(new[] { "new google.maps.Marker({position: myLatlng, map: map, title: myLabel});" }, StringSplitOptions.None).Length - 1);

            string circles = Path.Combine(folder, "circles.html");
            Assert.Equal(ExportResult.Ok, file.writeGoogleHtmlFile(circles, IseriesFile.GooglePointType.Circle));
            // The circle export places icon markers, and its output contains this icon URL.
            Assert.Contains("icon: 'http://maps.google.com/mapfiles/kml/pal4/icon57.png'", File.ReadAllText(circles));

            string line = Path.Combine(folder, "line.html");
            Assert.Equal(ExportResult.Ok, file.writeGoogleHtmlFile(line, IseriesFile.GooglePointType.Line));
            // The polyline lists the positioned points in order, each followed by a comma.
            // Newlines are normalised so the match works under either line ending.
            Assert.Contains("new google.maps.LatLng(51.5000000000,-0.2500000000),\r\nnew google.maps.LatLng(51.5200000000,-0.2500000000),\r\n    ],", File.ReadAllText(line).Replace(Environment.NewLine, "\r\n"));

            string kmlFile = Path.Combine(folder, "map.kml");
            Assert.Equal(ExportResult.Ok, file.writeKmlFile(kmlFile));
            string kml = File.ReadAllText(kmlFile);
            // KML puts longitude before latitude.
            Assert.Contains("<coordinates>-0.2500000000,51.5000000000</coordinates>", kml);
            Assert.Contains("<coordinates>-0.2500000000,51.5200000000</coordinates>", kml);
            // Each mode present gets the colour string from LocatorModeColours, and the fixed
            // colour below appears as well.
            Assert.Contains("<color>" + LocatorModeColours.getKmlColourString(LocatorModeColours.Mode.Power) + "</color>", kml);
            Assert.Contains("<color>" + LocatorModeColours.getKmlColourString(LocatorModeColours.Mode.Radio) + "</color>", kml);
            Assert.Contains("<color>FF1400FF</color>", kml);

            string gpxFile = Path.Combine(folder, "track.gpx");
            Assert.Equal(ExportResult.Ok, file.writeGpxFile(gpxFile));
            string gpx = File.ReadAllText(gpxFile);
            // GPX times are UTC in the xsd:dateTime form; the log times are the PC's local time.
            Func<int, string> utc = second => start.AddSeconds(second).ToUniversalTime().ToString("s") + "Z";
            // GPX writes 8 decimal places and an elevation of 0 when no altitude is stored. utc(2)
            // is the third reading, since the second has no position.
            Assert.Contains("<trkpt lat=\"51.50000000\" lon=\"-0.25000000\"><ele>0</ele><time>" + utc(0) + "</time></trkpt>", gpx);
            Assert.Contains("<trkpt lat=\"51.52000000\" lon=\"-0.25000000\"><ele>0</ele><time>" + utc(2) + "</time></trkpt>", gpx);
        }

        [Fact]
        public void FileWithoutPositionGivesNoGpsDataAndWritesNothing()
        {
            IseriesFile file = new IseriesFile();
            file.lines.Add(new IseriesFileLine { logDateTime = start, mode = "Power" });
            // The first line has no position and the second has 0,0. Neither counts as GPS data.
            file.lines.Add(new IseriesFileLine { logDateTime = start, mode = "Power", latitude = 0, longitude = 0 });
            string folder = TestFolder.Create();

            Assert.Equal(ExportResult.NoGpsData, file.writeGoogleHtmlFile(Path.Combine(folder, "a.html"), IseriesFile.GooglePointType.Flag));
            Assert.Equal(ExportResult.NoGpsData, file.writeKmlFile(Path.Combine(folder, "a.kml")));
            Assert.Equal(ExportResult.NoGpsData, file.writeGpxFile(Path.Combine(folder, "a.gpx")));
            // None of the three exports creates a file when it returns NoGpsData.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void ReadCsvFileRefusesAForeignHeaderAndTakesAZeroPositionAsNone()
        {
            string folder = TestFolder.Create();
            string csv = LogFiles.Write(folder, 1, start, new[] { "Power" });
            string[] lines = File.ReadAllLines(csv);
            lines[11] = lines[11].Replace("+5130.0000,-00015.0000", "+0000.0000,+00000.0000").Replace(",Yes,", ",YES,");
            File.WriteAllLines(csv, lines);

            IseriesFile file = new IseriesFile();
            Assert.True(file.readCsvFile(csv));
            // A 0,0 position is read as no position, so both values stay null.
            Assert.Null(file.lines[0].latitude);
            Assert.Null(file.lines[0].longitude);
            // The upper-case YES is still read as true.
            Assert.True(file.lines[0].hazard);
            // This matches the date part of the log's file name.
            Assert.Equal("131226", file.fileDateString);

            // Reading stops at the first header label that is not the expected one.
            lines[6] = "Serial," + LogFiles.Serial;
            File.WriteAllLines(csv, lines);
            IseriesFile foreign = new IseriesFile();
            Assert.False(foreign.readCsvFile(csv));
            // Reading stops at the wrong label. Fields read before it are kept, but the serial and
            // every reading after it are not read.
            Assert.Equal("Tester", foreign.transferredBy);
            Assert.Null(foreign.serialNumber);
            Assert.Empty(foreign.lines);
            // A missing file gives false rather than an exception.
            Assert.False(new IseriesFile().readCsvFile(Path.Combine(folder, "missing.CSV")));
        }

        [Fact]
        public void CustomCsvWritesTheFormatsHeaderRowsAndColumnsInItsOrder()
        {
            string folder = LogFiles.NewDatabase();
            IseriesFile file = importedFile(folder, "Power", "Radio");
            CustomCsvFormat format = new CustomCsvFormat { separator = ";" };
            format.headerFields.Add(new CustomField("SerialNumber", "Serial"));
            format.headerFields.Add(new CustomField("FileIndex", "Index"));
            format.bodyFields.Add(new CustomField("Mode", "Mode"));
            format.bodyFields.Add(new CustomField("Depth", "Depth"));
            format.bodyFields.Add(new CustomField("Hazard", "Danger"));
            format.bodyFields.Add(new CustomField("Latitude", "Lat"));

            string csv = Path.Combine(folder, "custom.csv");
            Assert.Equal(ExportResult.Ok, file.writeCustomCsvFile(csv, format));
            // Header fields become label;value rows, followed by one column row and one row per
            // reading, in the order the fields were added. A missing depth or position is written
            // as an empty field, and Hazard as Yes or No.
            Assert.Equal(new[] { "Serial;123456", "Index;7", "Mode;Depth;Danger;Lat", "Power;1.5;Yes;51.5", "Radio;;No;" },
                File.ReadAllLines(csv));
        }

        [Fact]
        public void CsvFormatsAreWrittenListedReadBackAndDeleted()
        {
            string folder = TestFolder.Create();
            CustomCsv.setFormatPath(folder);
            CustomCsvFormat format = new CustomCsvFormat { separator = "\t" };
            format.headerFields.Add(new CustomField("SerialNumber", "Serial Number"));
            format.bodyFields.Add(new CustomField("DateTime", "Date/Time"));
            format.bodyFields.Add(new CustomField("Signal", "Signal"));

            Assert.Equal(CustomCsv.Result.Ok, CustomCsv.writeCustomCsvFormat("Survey", format));
            // A format with no fields can still be saved.
            Assert.Equal(CustomCsv.Result.Ok, CustomCsv.writeCustomCsvFormat("Empty", new CustomCsvFormat()));
            string[] names = CustomCsv.getCustomCsvFormats();
            // Sorted before comparing, because the test sets no listing order.
            Array.Sort(names);
            Assert.Equal(new[] { "Empty", "Survey" }, names);

            CustomCsvFormat read = new CustomCsvFormat();
            // The Old field shows that a successful read replaces the format's fields instead of
            // appending to them.
            read.bodyFields.Add(new CustomField("Old", "Old"));
            Assert.Equal(CustomCsv.Result.Ok, CustomCsv.readCustomCsvFormat("Survey", ref read));
            Assert.Equal("\t", read.separator);
            Assert.Equal(new[] { "SerialNumber|Serial Number" }, read.headerFields.ConvertAll(f => f.name + "|" + f.label));
            Assert.Equal(new[] { "DateTime|Date/Time", "Signal|Signal" }, read.bodyFields.ConvertAll(f => f.name + "|" + f.label));

            Assert.Equal(CustomCsv.Result.Ok, CustomCsv.deleteCustomCsvFormat("Survey"));
            Assert.Equal(new[] { "Empty" }, CustomCsv.getCustomCsvFormats());

            File.WriteAllText(Path.Combine(folder, "Foreign.lef"), "sep=;\nbdy=Mode, Mode\n");
            File.WriteAllText(Path.Combine(folder, "Blank.lef"), "");
            // A .lef file without the expected header gives IncorrectHeader, an empty one gives
            // EmptyFile, and a missing one gives Exception.
            Assert.Equal(CustomCsv.Result.IncorrectHeader, CustomCsv.readCustomCsvFormat("Foreign", ref read));
            Assert.Equal(CustomCsv.Result.EmptyFile, CustomCsv.readCustomCsvFormat("Blank", ref read));
            Assert.Equal(CustomCsv.Result.Exception, CustomCsv.readCustomCsvFormat("Missing", ref read));
            // The failed reads left read as the last successful read filled it.
            Assert.Equal(2, read.bodyFields.Count);
        }
    }
}
