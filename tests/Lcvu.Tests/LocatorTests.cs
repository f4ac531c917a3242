using CalbeRel.LocatorCommunications;
using CalbeRel.Locators;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace selrovel.Tests
{
    /// <summary>
    /// One BluetoothLocatorManager as the channel of an IseriesLocator, joined as
    /// MainWindow.SetUpBluetoothLocatorComms joins them. The wcl events and the clock() ticks run
    /// on the test thread, as they do on the window's dispatcher.
    /// </summary>
    class LocatorHarness : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Created first, so its port is known when the constructor writes the device list.
        /// </summary>
        public readonly FakeLocator device = new FakeLocator();
        public readonly BluetoothLocatorManager bluetoothManager;
        public readonly Locator currentLocator = new IseriesLocator();
        /// <summary>
        /// Ends with a backslash, so tests that build paths under it trim the backslash before
        /// Path.Combine.
        /// </summary>
        public readonly string destination = TestFolder.Create() + "\\";
        /// <summary>
        /// These lists are filled by the locator's event handlers, and RunUntil conditions poll
        /// their counts.
        /// </summary>
        public readonly List<LocatorIdentity> identities = new List<LocatorIdentity>();
        public readonly List<FileList> fileLists = new List<FileList>();
        public readonly List<string> files = new List<string>();
        /// <summary>
        /// Counts completed discoveries; it is public so that a test can set it to zero before
        /// discovering again.
        /// </summary>
        public int discoveries;

        /// <summary>
        /// Callbacks given to Post wait here and run only inside RunUntil, on the test thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the context that was
        /// current before the harness installed itself; Dispose restores it.
        /// </summary>
        private readonly SynchronizationContext previous = Current;

        public LocatorHarness(string devices = null)
        {
            // Devices are name=address pairs split by ';'. The default is one device,
            // ISERIES123456, at the fake's loopback port, which is the name Connect asks for.
            Environment.SetEnvironmentVariable("WCL_STANDIN_DEVICES", devices ?? "ISERIES" + FakeLocator.Serial + "=127.0.0.1:" + device.Port);
            // Installed before the manager is created, so that callbacks posted to the current
            // context go into the queue.
            SetSynchronizationContext(this);

            bluetoothManager = new BluetoothLocatorManager();
            bluetoothManager.NotifyDiscoveryComplete += (sender, e) => discoveries++;
            // Each data arrival makes the locator pull from its channel; the data argument is not
            // used.
            bluetoothManager.NotifyDataReceived += data => currentLocator.getReceiveDataFromChannel();

            currentLocator.setCommsChannel(bluetoothManager);
            currentLocator.addReceivedIdentityEventHandler(identity => identities.Add(identity));
            currentLocator.addReceivedFileListEventHandler(list => fileLists.Add(list));
            currentLocator.addReceivedFileEventHandler(file => files.Add(file));
            currentLocator.addCommsTimeoutEventHandler(() => { });
            currentLocator.addCommsStatusEventHandler(status => { });
            currentLocator.setReplyTimeout(3000);
            currentLocator.setFileDestination(destination);
            currentLocator.setListSeparator(",");
            currentLocator.setTransferredByName("Unknown");
        }

        /// <summary>
        /// Queues the callback instead of running it, so posted callbacks run in posting order when
        /// RunUntil drains them.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            posted.Enqueue(() => d(state));
        }

        /// <summary>
        /// Runs the posted events and the comms clock until the condition holds.
        /// </summary>
        public void RunUntil(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                // Fails the test instead of looping forever when the condition never becomes true.
                Assert.True(DateTime.Now < end, "timed out");
                Action action;
                while (posted.TryDequeue(out action)) action();
                // Ticks the locator after each drain, as the window's timer would. The 2 ms sleep
                // gives the fake's thread time to answer.
                currentLocator.clock();
                Thread.Sleep(2);
            }
        }

        public void Discover()
        {
            // Completion is seen only through the NotifyDiscoveryComplete counter.
            bluetoothManager.SearchForLocators(2);
            RunUntil(() => discoveries > 0);
        }

        public void Connect()
        {
            Discover();
            // The identity arrives after the connect call returns, so the wait follows the call.
            Assert.True(bluetoothManager.ConnectToLocatorByName("ISERIES" + FakeLocator.Serial));
            RunUntil(() => identities.Count > 0);
        }

        public void EnterDownloadMode()
        {
            Connect();
            // Success comes back at once; the mode changes only after the device's replies have
            // been handled.
            Assert.Equal(LocatorResult.Success, currentLocator.enterDownloadMode());
            RunUntil(() => currentLocator.status.mode == LocatorCommsMode.InDownloadMode);
        }

        public void Dispose()
        {
            // The channel is closed before the fake stops, and the previous context is restored
            // last.
            bluetoothManager.DisconnectFromLocator();
            device.Dispose();
            SetSynchronizationContext(previous);
        }
    }

    public class LocatorTests
    {
        [Fact]
        public void DiscoveryListsOnlyDevicesNamedIseriesInAnyCase()
        {
            // The second device's name cannot be read.
            using (var harness = new LocatorHarness("iSeries654321=127.0.0.1:1;=127.0.0.1:4;PHONE=127.0.0.1:2;ISER=127.0.0.1:3"))
            {
                // Of the four entries, only iSeries654321 is expected. The empty name, PHONE and
                // ISER are left out, and the prefix matches in either case.
                harness.Discover();
                var found = Assert.Single(harness.bluetoothManager.locatorList);
                Assert.Equal("iSeries654321", found.name);
                Assert.Equal("127.0.0.1:1", found.address);
            }
        }

        [Fact]
        public void ConnectReadsTheIdentityAndContactDetailsAndDisconnectSendsExit()
        {
            using (var harness = new LocatorHarness())
            {
                harness.Connect();

                // The first command on the link is rxyz, which the fake answers with user,
                // contact, telephone and a new identity string.
                Assert.StartsWith("rxyz", harness.device.Received);
                LocatorIdentity identity = harness.identities[0];
                Assert.Equal(FakeLocator.Serial, identity.serialNumber);
                Assert.Equal("650", identity.modelType);
                Assert.Equal(FakeLocator.Firmware, identity.firmwareVersion);
                // The identity string holds 13/12/26 at offset 47 and 14:30 at 57, read day first:
                // 13 December 2026, 14:30.
                Assert.Equal(new DateTime(2026, 12, 13, 14, 30, 0), identity.dateAndTime);
                Assert.Equal(FakeLocator.User, identity.userName);
                Assert.Equal(FakeLocator.Contact, identity.contactName);
                Assert.Equal(FakeLocator.Telephone, identity.contactTelephone);
                Assert.Equal(LocatorCommsMode.Connected, harness.currentLocator.status.mode);

                Assert.Equal(LocatorResult.Success, harness.currentLocator.disconnect());
                // Received keeps every byte across the test, so EndsWith checks that Exit was the
                // last command sent.
                harness.RunUntil(() => harness.device.Received.EndsWith("Exit"));
                Assert.Equal(LocatorCommsMode.NotConnected, harness.currentLocator.status.mode);
            }
        }

        [Fact]
        public void AnIdentityStringCutShortIsPassedOverUntilAWholeOneComes()
        {
            using (var harness = new LocatorHarness())
            {
                // The whole identity string is 62 characters. Cut to 60, its time ends at "14:"
                // and the minutes are lost, so the expected 14:30 shows that the whole string sent
                // after it was the one read.
                harness.device.CutIdentityLength = 60;
                harness.Connect();
                Assert.Equal(new DateTime(2026, 12, 13, 14, 30, 0), harness.identities[0].dateAndTime);
            }
        }

        [Fact]
        public void SettingsAreSentAsFramedCommandsOnlyWhenReady()
        {
            using (var harness = new LocatorHarness())
            {
                // Before any link exists, the setters refuse with Busy.
                Assert.Equal(LocatorResult.Busy, harness.currentLocator.setDate("131226"));
                Assert.Equal(LocatorResult.Busy, harness.currentLocator.setUserId("AB"));

                harness.Connect();
                Locator locator = harness.currentLocator;
                Assert.Equal(LocatorResult.Success, locator.setDate("131226"));
                Assert.Equal(LocatorResult.Success, locator.setTime("153045"));
                Assert.Equal(LocatorResult.Success, locator.setContactName("alice smith".ToUpper()));
                Assert.Equal(LocatorResult.Success, locator.setTelephone("01234"));
                Assert.Equal(LocatorResult.Success, locator.setUserId("ab".ToUpper()));

                // Each setting goes out as a letter and a fixed-width field. 153045 becomes t1530,
                // ALICE SMITH is cut to "ALICE ", the telephone is padded with spaces and AB
                // becomes AB plus four spaces. The rxyz from connecting comes first.
                string expected = "rxyz" + "d131226" + "t1530" + "mALICE " + "p01234         " + "iAB    ";
                // Waits until that many bytes have arrived, then compares them exactly, so any
                // extra command would fail the test.
                harness.RunUntil(() => harness.device.Received.Length >= expected.Length);
                Assert.Equal(expected, harness.device.Received);
            }
        }

        [Fact]
        public void EnterDownloadModeReportsTheFileListThenAsksCommon()
        {
            using (var harness = new LocatorHarness())
            {
                harness.EnterDownloadMode();

                // The fake answers ExitlogFile with File003 010012: new files end at 3, and old
                // files run from 10 to 12. The new start of 1 is not part of that reply.
                FileList list = Assert.Single(harness.fileLists);
                Assert.Equal(FileList.Source.LocatorFileList, list.source);
                Assert.Equal(1, list.newFileStart);
                Assert.Equal(3, list.newFileEnd);
                Assert.Equal(10, list.oldFileStart);
                Assert.Equal(12, list.oldFileEnd);
                // The command text ends with ExitlogFile then Common, so Common is sent after the
                // file list reply.
                Assert.EndsWith("ExitlogFileCommon", harness.device.Received);
                // While in download mode, setters are refused as Busy.
                Assert.Equal(LocatorResult.Busy, harness.currentLocator.setDate("131226"));
            }
        }

        [Fact]
        public void AFourDigitLocatorDisconnectedLeavesTheNextLocatorsFileListReadable()
        {
            using (var harness = new LocatorHarness())
            {
                harness.device.Model = "750";
                harness.Connect();
                Assert.Equal("750", harness.identities[0].modelType);

                // As MainWindow.disconnectLocator; the same IseriesLocator stays for the session.
                harness.currentLocator.disconnect();
                harness.RunUntil(() => harness.device.Received.EndsWith("Exit"));
                harness.bluetoothManager.DisconnectFromLocator();

                harness.device.Model = "650";
                // Cleared so that the next Discover and Connect wait for new events. fileLists is
                // left as it is, because the first connection never entered download mode, and
                // Assert.Single then checks that it holds only the new list.
                harness.identities.Clear();
                harness.discoveries = 0;
                // Reuses the same IseriesLocator and manager for the second connection.
                harness.EnterDownloadMode();

                Assert.Equal("650", harness.identities[0].modelType);
                FileList list = Assert.Single(harness.fileLists);
                Assert.Equal(new[] { 1, 3, 10, 12 }, new[] { list.newFileStart, list.newFileEnd, list.oldFileStart, list.oldFileEnd });
                // Received covers both connections, so only its end is checked.
                Assert.EndsWith("ExitlogFileCommon", harness.device.Received);
            }
        }

        [Fact]
        public void GetRangeOfFilesWritesOneCsvPerFileAndTheIdentityCompletesTheDownload()
        {
            using (var harness = new LocatorHarness())
            {
                harness.EnterDownloadMode();
                Locator locator = harness.currentLocator;
                // The fake answers the range request by queuing files 1 and 2 and sending file 1's
                // header. Each Main gets two content lines and the next header, and after file 2
                // it gets the identity string.
                Assert.Equal(LocatorResult.Success, locator.getRangeOfFiles(1, 2));
                harness.RunUntil(() => locator.status.downloadComplete);

                Assert.Equal(2, locator.status.filesDownloaded);
                Assert.Equal(2, harness.files.Count);
                // The CSV is written to a folder named by serial. Its name holds the serial, index
                // 2 as f002, and 131226, the date the fake gives file 2.
                string expectedFile = Path.Combine(harness.destination.TrimEnd('\\'), FakeLocator.Serial, "sn123456_f002_131226.CSV");
                Assert.True(File.Exists(expectedFile));

                IseriesFile file = new IseriesFile();
                Assert.True(file.readCsvFile(harness.files[1]));
                Assert.Equal(FakeLocator.Serial, file.serialNumber);
                Assert.Equal(2, file.fileIndex);
                // Each Main is answered with two content lines, so each file holds two readings.
                Assert.Equal(2, file.fileLength);
                Assert.Equal(FakeLocator.User, file.userID);
                Assert.Equal(FakeLocator.Firmware, file.firmwareVersion);
                Assert.Equal("650", file.model);
                Assert.Equal("Unknown", file.transferredBy);
                // rtcDateTime equals the identity string's time.
                Assert.Equal(new DateTime(2026, 12, 13, 14, 30, 0), file.rtcDateTime);
                Assert.Equal(2, file.lines.Count);

                IseriesFileLine first = file.lines[0];
                // ContentLine uses the file index as the second, so file 2's first line is at
                // 15:30:02.
                Assert.Equal(new DateTime(2026, 12, 13, 15, 30, 2), first.logDateTime);
                Assert.Equal(12, first.calDueMonths);
                Assert.Equal("Yes/PAS", first.estPerformed);
                Assert.Equal(8, first.batteryLevel);
                Assert.Equal("Radio", first.mode);
                Assert.Equal(45, first.signal);
                Assert.True(first.hazard);
                Assert.Equal("M", first.unit);
                Assert.Equal("L", first.lineOrSonde);
                Assert.Equal(123, first.depth);
                // The fake sends +5130.0000-00015.0000. The expected values match reading these as
                // degrees and minutes: 51 + 30/60 = 51.5, and -(0 + 15/60) = -0.25.
                Assert.Equal(51.5, first.latitude.Value, 6);
                Assert.Equal(-0.25, first.longitude.Value, 6);
                // The second content line has --- for depth and no position, so both come back
                // null.
                Assert.Null(file.lines[1].depth);
                Assert.Null(file.lines[1].latitude);
            }
        }

        [Fact]
        public void AFileThatCannotBeWrittenIsNotReportedAsReceived()
        {
            using (var harness = new LocatorHarness())
            {
                harness.EnterDownloadMode();
                // A directory sits at the path file 1 would be written to, so writing that file
                // fails.
                string taken = Path.Combine(harness.destination.TrimEnd('\\'), FakeLocator.Serial, "sn123456_f001_101226.CSV");
                Directory.CreateDirectory(taken);
                Assert.Equal(LocatorResult.Success, harness.currentLocator.getRangeOfFiles(1, 2));
                harness.RunUntil(() => harness.currentLocator.status.downloadComplete);

                // Only file 2, which could be written, is reported.
                Assert.EndsWith("sn123456_f002_131226.CSV", Assert.Single(harness.files));
            }
        }

        [Fact]
        public void DateSearchGivesTheFirstAndLastFileOfTheDate()
        {
            using (var harness = new LocatorHarness())
            {
                harness.EnterDownloadMode();
                // Files 2 and 3 carry 131226 in the fake's dates and files 10 to 12 do not, so the
                // expected old bounds are 0.
                Assert.Equal(LocatorResult.Success, harness.currentLocator.getFileRangeForDate(new DateTime(2026, 12, 13, 9, 0, 0)));
                harness.RunUntil(() => harness.fileLists.Count == 2);

                FileList list = harness.fileLists[1];
                Assert.Equal(FileList.Source.DateSearchFileList, list.source);
                Assert.Equal(2, list.newFileStart);
                Assert.Equal(3, list.newFileEnd);
                Assert.Equal(0, list.oldFileStart);
                Assert.Equal(0, list.oldFileEnd);
                Assert.Equal(LocatorCommsMode.InDownloadMode, harness.currentLocator.status.mode);

                // A date that no file holds leaves every bound at 0.
                Assert.Equal(LocatorResult.Success, harness.currentLocator.getFileRangeForDate(new DateTime(2026, 12, 20)));
                // No file in the fake's dates is from 20 December.
                harness.RunUntil(() => harness.fileLists.Count == 3);
                list = harness.fileLists[2];
                Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { list.newFileStart, list.newFileEnd, list.oldFileStart, list.oldFileEnd });
            }
        }

        [Fact]
        public void AbortDownloadSendsExitAndReturnsToReady()
        {
            using (var harness = new LocatorHarness())
            {
                harness.EnterDownloadMode();
                Locator locator = harness.currentLocator;
                Assert.Equal(LocatorResult.Success, locator.getRangeOfFiles(1, 3));
                Assert.Equal(LocatorResult.Success, locator.abortDownload());

                // Checked without RunUntil: abortDownload has already set downloadComplete and
                // Connected mode when it returns.
                Assert.True(locator.status.downloadComplete);
                Assert.Equal(LocatorCommsMode.Connected, locator.status.mode);
                // Index001003 is the request from getRangeOfFiles(1, 3), and Exit follows it.
                harness.RunUntil(() => harness.device.Received.EndsWith("Index001003Exit"));
                Assert.Equal(LocatorResult.Success, locator.setUserId("AB"));
            }
        }
    }
}
