/*
 * Runs CableTracksComms calls against an in-process LsmService.Service loaded from accounts.json
 * and checks the replies. The constructor finds a free loopback port, starts the service on it and
 * sends every kind of reply into one BlockingCollection, so each call's answer is taken from the
 * same place. Helpers set the comms object's values, make the call and let reply<T> wait for the
 * answer and check its type. Log files come from LogFiles.Write, so the uploads carry CSV text in
 * the layout a download writes.
 */
using CalbeRel.CableTracks;
using CalbeRel.Locators;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace selrovel.Tests
{
    /// <summary>
    /// CableTracksComms against the LSM stand-in on a free local port, with the accounts file
    /// shipped beside it. Each call is made as MainWindow makes it: setters, the call, then the
    /// reply in the registered handler.
    /// </summary>
    public class LsmTests : IDisposable
    {
        /// <summary>
        /// The tests expect accounts.json to map this code to the account "Demo Utilities".
        /// </summary>
        private const string StartCode = "DEMO-1234";
        private readonly LsmService.Service service = new LsmService.Service("accounts.json");
        private readonly CableTracksComms cableTracksLink = new CableTracksComms();
        /// <summary>
        /// Every handler adds to this collection, and replies are taken in the order they arrive.
        /// </summary>
        private readonly BlockingCollection<object> replies = new BlockingCollection<object>();

        public LsmTests()
        {
            // Port 0 makes the system choose a free port. The probe is stopped at once so that the
            // service can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            service.Start(port);

            cableTracksLink.setUrl("http://127.0.0.1:" + port + "/");
            cableTracksLink.addAllSendersEventHandler(replies.Add);
            cableTracksLink.addSenderInformationEventHandler(replies.Add);
            cableTracksLink.addLocatorInformationEventHandler(replies.Add);
            cableTracksLink.addUploadLogFileEventHandler(replies.Add);
            cableTracksLink.addProcessStatusEventHandler(replies.Add);
        }

        public void Dispose()
        {
            service.Stop();
        }

        /// <summary>
        /// Waits for a single reply per call: a reply that never comes fails with "no reply" after
        /// 15000 ms instead of hanging, and a reply of the wrong type fails IsType.
        /// </summary>
        private T reply<T>(Action call)
        {
            call();
            object answer;
            Assert.True(replies.TryTake(out answer, 15000), "no reply");
            return Assert.IsType<T>(answer);
        }

        /// <summary>
        /// The defaults name a sender and department that the account lists.
        /// </summary>
        private void setSender(string senderName = "North Depot", string senderDepartment = "Street Works")
        {
            cableTracksLink.setStartCode(StartCode);
            cableTracksLink.setSenderName(senderName);
            cableTracksLink.setSenderDepartment(senderDepartment);
        }

        /// <summary>
        /// Sets every value an upload sends; it has to run before each upload, because the values
        /// stay on the shared comms object.
        /// </summary>
        private void setUpload(string fileName, string serial)
        {
            setSender();
            cableTracksLink.setUserName("Jo Smith");
            cableTracksLink.setUserDepartment("Gas Team");
            cableTracksLink.setSerialNumber(serial);
            cableTracksLink.setFileName(fileName);
        }

        private UploadReply uploadFile(string fileName, string serial)
        {
            setUpload(fileName, serial);
            return reply<UploadReply>(cableTracksLink.uploadLogFile);
        }

        /// <summary>
        /// A status query sends only the start code and the process id.
        /// </summary>
        private ProcessStatusReply processStatus(string processId)
        {
            cableTracksLink.setStartCode(StartCode);
            cableTracksLink.setProcessId(processId);
            return reply<ProcessStatusReply>(cableTracksLink.getProcessStatus);
        }

        [Fact]
        public void AllSendersListsTheAccountsSendersForItsStartCode()
        {
            cableTracksLink.setStartCode(StartCode);
            AllSenders senders = reply<AllSenders>(cableTracksLink.getAllSenders);
            Assert.Equal(ResponseCode.Ok, senders.ResponseCode);
            Assert.Equal("Demo Utilities", senders.Account);
            // Both of the account's senders are expected, in this order.
            Assert.Equal(new[] { "North Depot|Street Works", "South Depot|Excavation" }, senders.Senders.Select(s => s.Name + "|" + s.Department));

            cableTracksLink.setStartCode("NOPE-0000");
            // An unknown code and a blocked code get their own response codes instead of a sender
            // list.
            Assert.Equal(ResponseCode.StartCodeUnknown, reply<AllSenders>(cableTracksLink.getAllSenders).ResponseCode);
            cableTracksLink.setStartCode("CLOSED-0001");
            Assert.Equal(ResponseCode.StartCodeBlocked, reply<AllSenders>(cableTracksLink.getAllSenders).ResponseCode);
        }

        [Fact]
        public void SenderInformationGivesTheDepartmentThenItsChildrenWithTheUploadFrequency()
        {
            setSender();
            SenderInformation information = reply<SenderInformation>(cableTracksLink.getSenderInformation);
            Assert.Equal(ResponseCode.Ok, information.ResponseCode);
            Assert.Equal("North Depot", information.Name);
            // The sender's own department comes first, then the ones under it, and each has a
            // weekly upload frequency.
            Assert.Equal(new[] { "Street Works", "Gas Team", "Water Team" }, information.Departments.Select(d => d.Name));
            Assert.All(information.Departments, d => Assert.Equal(FrequencyCode.Weekly, d.UploadFrequency));

            setSender("North Depot", "Excavation");
            // Excavation belongs to South Depot, so pairing it with North Depot finds no sender.
            Assert.Equal(ResponseCode.SenderNotFound, reply<SenderInformation>(cableTracksLink.getSenderInformation).ResponseCode);
        }

        [Fact]
        public void UploadsGiveAProcessIdWhoseStatusCanBeAsked()
        {
            string folder = TestFolder.Create();
            // Two modes give two readings, which the status message counts.
            string csv = LogFiles.Write(folder, 1, new DateTime(2026, 12, 13, 10, 0, 0), new[] { "Power", "Radio" });

            UploadReply fromFile = uploadFile(csv, LogFiles.Serial);
            Assert.Equal(ResponseCode.Ok, fromFile.ResponseCode);
            ProcessStatusReply status = processStatus(fromFile.Process.ID.ToString());
            Assert.Equal(ResponseCode.Ok, status.ResponseCode);
            Assert.Equal(fromFile.Process.ID, status.Process.ID);
            Assert.Equal(1, status.Process.Status);
            // The message names the uploaded file and counts its readings.
            Assert.Equal("sn123456_f001_131226.CSV: 2 readings taken in", status.Process.Message);
            // Uploading the same file a second time is refused.
            Assert.Equal(ResponseCode.DataAlreadyUploaded, uploadFile(csv, LogFiles.Serial).ResponseCode);

            // The View tab sends the selected activity as the CSV text of the file rebuilt from the database.
            IseriesFile file = new IseriesFile();
            file.readCsvFile(LogFiles.Write(folder, 2, new DateTime(2026, 12, 14, 10, 0, 0), new[] { "Auto" }));
            // The message later reports this name with its lowercase extension, so the name comes
            // from setFileName and not from a file on disk.
            setUpload("sn123456_f002_141226.csv", file.serialNumber);
            cableTracksLink.setFileStream(new MemoryStream(Encoding.ASCII.GetBytes(file.getCsvFileString())));
            UploadReply fromStream = reply<UploadReply>(cableTracksLink.uploadLogFileStream);
            Assert.Equal(ResponseCode.Ok, fromStream.ResponseCode);
            // Each upload gets its own process id.
            Assert.NotEqual(fromFile.Process.ID, fromStream.Process.ID);
            Assert.Equal("sn123456_f002_141226.csv: 1 readings taken in", processStatus(fromStream.Process.ID.ToString()).Process.Message);

            // An id that no upload produced is rejected.
            Assert.Equal(ResponseCode.InvalidProcessID, processStatus("999").ResponseCode);

            // A file that cannot be read, or a service that cannot be reached, is answered as an
            // Exception.
            Assert.Equal(ResponseCode.Exception, uploadFile(Path.Combine(folder, "missing.CSV"), LogFiles.Serial).ResponseCode);
            // With the service stopped, the next upload cannot reach it.
            service.Stop();
            cableTracksLink.setFileStream(new MemoryStream(Encoding.ASCII.GetBytes(file.getCsvFileString())));
            Assert.Equal(ResponseCode.Exception, reply<UploadReply>(cableTracksLink.uploadLogFileStream).ResponseCode);
        }

        [Fact]
        public void FilesUploadedBackToBackAreEachSentOnceWithTheirOwnValues()
        {
            // As MainWindow.sendFilesToLsm: the values and the stream set, the upload started, and
            // on to the next file without waiting.
            string folder = TestFolder.Create();
            string[] serials = { "111111", "222222", "333333" };
            var expected = new List<string>();
            for (int i = 0; i < serials.Length; i++)
            {
                // File i + 1 holds i + 1 readings under its own serial, so every status message is
                // different.
                string csv = LogFiles.Write(folder, i + 1, new DateTime(2026, 12, 13, 10, 0, 0), Enumerable.Repeat("Power", i + 1).ToArray(), serial: serials[i]);
                expected.Add(Path.GetFileName(csv) + ": " + (i + 1) + " readings taken in");
                setUpload(csv, serials[i]);
                cableTracksLink.setFileStream(new FileStream(csv, FileMode.Open, FileAccess.Read));
                // Each upload starts without waiting, and the loop sets the next file's values at
                // once.
                cableTracksLink.uploadLogFileStream();
            }

            var uploads = new List<UploadReply>();
            object answer;
            // Replies can come in any order; the loop takes up to three, waiting at most 15 s for
            // each.
            while (uploads.Count < serials.Length && replies.TryTake(out answer, 15000))
                uploads.Add(Assert.IsType<UploadReply>(answer));
            Assert.Equal(serials.Length, uploads.Count(u => u.ResponseCode == ResponseCode.Ok));
            // The file names start sn111111, sn222222 and sn333333, so an ordinal sort of the
            // messages gives the order of expected.
            Assert.Equal(expected, uploads.Select(u => processStatus(u.Process.ID.ToString()).Process.Message).OrderBy(m => m, StringComparer.Ordinal));

            setSender();
            cableTracksLink.setSerialNumber("All");
            // Each serial appears once, so no upload was sent twice or lost.
            Assert.Equal(serials, reply<LocatorInformation>(cableTracksLink.getLocatorInformation).Devices.Select(d => d.Serial).OrderBy(s => s));
        }

        [Fact]
        public void LocatorInformationGivesTheUploadingUserAndTimeForOneOrAllDevices()
        {
            string folder = TestFolder.Create();
            // One second of slack on either side of the upload time allows for clock rounding.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            Assert.Equal(ResponseCode.Ok, uploadFile(LogFiles.Write(folder, 1, new DateTime(2026, 12, 13, 10, 0, 0), new[] { "Power" }), LogFiles.Serial).ResponseCode);
            Assert.Equal(ResponseCode.Ok, uploadFile(LogFiles.Write(folder, 1, new DateTime(2026, 12, 13, 11, 0, 0), new[] { "Radio" }, serial: "222222"), "222222").ResponseCode);

            setSender();
            cableTracksLink.setSerialNumber(LogFiles.Serial);
            LocatorInformation one = reply<LocatorInformation>(cableTracksLink.getLocatorInformation);
            Assert.Equal(ResponseCode.Ok, one.ResponseCode);
            Device device = Assert.Single(one.Devices);
            Assert.Equal(LogFiles.Serial, device.Serial);
            Assert.Equal("Jo Smith", device.User.Name);
            Assert.Equal("Gas Team", device.User.Department);
            DateTime uploaded;
            Assert.True(DateTime.TryParse(device.UTCLastUpload, out uploaded));
            // UTCLastUpload has to fall between the moment before the uploads and one second after
            // the query.
            Assert.InRange(uploaded, before, DateTime.UtcNow.AddSeconds(1));

            cableTracksLink.setSerialNumber("All");
            // All returns both devices, in the order the test expects.
            Assert.Equal(new[] { LogFiles.Serial, "222222" }, reply<LocatorInformation>(cableTracksLink.getLocatorInformation).Devices.Select(d => d.Serial));

            cableTracksLink.setSerialNumber("999999");
            // A serial with no uploads gets NoDeviceFound.
            Assert.Equal(ResponseCode.NoDeviceFound, reply<LocatorInformation>(cableTracksLink.getLocatorInformation).ResponseCode);
        }
    }
}
