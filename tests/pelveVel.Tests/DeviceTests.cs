/*
 * Exercises the device layer against FakeLogger. It covers attach and detach through the device
 * manager, settings written and read for three protocols, lock, clear and reset, and error
 * statuses. It also covers downloads with their session and tag handling, and firmware offers and
 * upload. Each test gets its own data folder through ObreLin.Init, and Dispose closes the shared
 * device manager, drops its cached firmware checker and deletes the folder. Helpers either build a
 * recognised device directly or attach one through an installed TestUsbComMonitor, waiting for the
 * manager's event for at most 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using ObreLin.Device.Dfu;
using ObreLin.Device.g2s;
using ObreLin.Device.v1;
using ObreLin.Device.v2;
using ObreLin.Utilities;
using ObreLin.Utilities.Crypto;
using Xunit;
using Cmd = ObreLin.Device.GtXfAccessV1Raw.Cmd;
using Tag = ObreLin.Device.v2.SRecordData.TypeFlagL4;

namespace pelveVel.Tests
{
    using Utils = ObreLin.Utilities.Utils;

    /// <summary>
    /// The device layer over a logger emulated at the COM port's byte stream (<see cref="FakeLogger"/>).
    /// </summary>
    [Collection("Library")]
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// A folder for each test instance, holding that test's database and firmware manifest.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "obrelin-tests", Guid.NewGuid().ToString("N"));

        public DeviceTests()
        {
            ObreLin.ObreLin.Init(mFolder);
        }

        public void Dispose()
        {
            // The manager is a singleton that outlives each test, so it is closed after every
            // test.
            GtDeviceManager.Instance.Close();
            // the manager keeps its firmware checker, and with it the data folder of the first test that opened it
            typeof(GtDeviceManager).GetField("mFwAvilChecker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(GtDeviceManager.Instance, null);
            // Pooled SQLite connections could keep the database file open and block the delete; an
            // IOException from a file still in use is ignored.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(mFolder, true); } catch (IOException) { }
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            // Fails when the task has not finished within 10 seconds, instead of letting a missing
            // event hang the test.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
            return await task;
        }

        private class ListProgress<T> : IProgress<T>
        {
            public readonly List<T> Items = new List<T>();
            /// <summary>
            /// Locked because the device layer may report progress from other threads.
            /// </summary>
            public void Report(T value) { lock (Items) Items.Add(value); }
        }

        /// <summary> A device as the manager leaves it after recognition: info read, row in the database. </summary>
        private static async Task<TestDevice> RecognisedDevice(FakeLogger logger, Func<GtDevice, IGtAccess> createAccess)
        {
            var device = new TestDevice(logger.CreatePort(), createAccess);
            // The info is read from the logger with GetDeviceInfoAsync(true), and the device row
            // is then stored as the manager stores it after recognition.
            var (status, info) = await device.GetDeviceInfoAsync(true);
            Assert.Equal(GtStatus.ERR_NONE, status);
            GtDbUtils.AddDeviceItem(info, true);
            return device;
        }

        /// <summary> Attaches the logger's port through the device manager, as the OS monitor would. </summary>
        private static async Task<GtDevice> Attach(FakeLogger logger, TestUsbComMonitor monitor)
        {
            var manager = GtDeviceManager.Instance;
            monitor.Install(manager);
            // The port is listed only after Install, so the manager's scan after Open finds it
            // through this monitor.
            monitor.Ports = new[] { logger.CreatePort() };
            // RunContinuationsAsynchronously keeps the awaiting test from continuing on the thread
            // that raises the event.
            var attached = new TaskCompletionSource<GtDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<GtDeviceEventArgs> onAttached = (s, e) => attached.TrySetResult(e.Device);
            manager.OnDeviceAttached += onAttached;
            try
            {
                Assert.True(manager.Open());
                return await Within(attached.Task);
            }
            finally
            {
                // Unsubscribed in finally, because the manager outlives this test.
                manager.OnDeviceAttached -= onAttached;
            }
        }

        private static async Task<List<GtWaypoint>> StoredPoints(GtDevice device)
        {
            using (var db = GtDbManager.Instance.NewDbContext)
                return (await GtDbUtils.GetWaypointItemsAsync(db, device.DeviceID, default)).waypoints;
        }

        /// <summary>
        /// Unix milliseconds, the unit of GtWaypoint.Timestamp. The argument must have
        /// DateTimeKind.Utc; otherwise DateTimeOffset applies the local offset.
        /// </summary>
        private static long Ms(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeMilliseconds();

        /// <summary>
        /// Writes each image as fw&lt;i&gt;.bin, plus a firmwares.json that lists them, into the
        /// data folder's firmware directory, which is where the local firmware check looks.
        /// </summary>
        private void WriteManifest(params (GtModel model, string hardware, string version, byte[] image, string checksum)[] entries)
        {
            var dir = Path.Combine(mFolder, "firmware");
            Directory.CreateDirectory(dir);
            var json = entries.Select((e, i) =>
            {
                File.WriteAllBytes(Path.Combine(dir, $"fw{i}.bin"), e.image);
                return $"{{\"version\":\"{e.version}\",\"model\":\"{e.model}\",\"hardware\":\"{e.hardware}\",\"file\":\"fw{i}.bin\",\"checksum\":\"{e.checksum}\"}}";
            });
            File.WriteAllText(Path.Combine(dir, "firmwares.json"), "[" + string.Join(",", json) + "]");
        }

        private static string Sha1(byte[] data)
        {
            // Lowercase hex of the SHA-1, as written into the manifest entries.
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        [Fact]
        public async Task AttachedLogger_IsRecognisedAndStored_AndDetachRemovesIt()
        {
            var logger = new FakeLogger(GtModel.G2S, checksum: true);
            // The port is listed before Open, so recognition happens on the manager's first scan.
            var monitor = new TestUsbComMonitor { Ports = new[] { logger.CreatePort() } };
            var manager = GtDeviceManager.Instance;
            monitor.Install(manager);
            var attached = new TaskCompletionSource<GtDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
            var detached = new TaskCompletionSource<GtDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<GtDeviceEventArgs> onAttached = (s, e) => attached.TrySetResult(e.Device);
            EventHandler<GtDeviceEventArgs> onDetached = (s, e) => detached.TrySetResult(e.Device);
            manager.OnDeviceAttached += onAttached;
            manager.OnDeviceDetached += onDetached;
            try
            {
                Assert.True(manager.Open());

                var device = await Within(attached.Task);
                Assert.Equal(GtModel.G2S, device.Model);
                // The ID ends with FakeLogger's default address 00188C123456, and the formatted
                // Bluetooth address below comes from the same bytes.
                Assert.Equal("0103-00188C123456", device.DeviceID);
                Assert.Equal("1.2.230101", device.DeviceInfo.FirmwareVersion);
                Assert.Equal("A1", device.DeviceInfo.HardwareVersion);
                Assert.Equal("00:18:8C:12:34:56", device.DeviceInfo.BluetoothAddress);
                Assert.Equal(new[] { device }, manager.AttachedDevices);
                Assert.Equal(GtModel.G2S, GtDbUtils.GetDeviceItem("0103-00188C123456").Model);

                // Emptying the list and rescanning is how these tests unplug the logger.
                monitor.Ports = new UsbComPort[0];
                monitor.CheckUpdate();

                Assert.Same(device, await Within(detached.Task));
                Assert.Empty(manager.AttachedDevices);
            }
            finally
            {
                manager.OnDeviceAttached -= onAttached;
                manager.OnDeviceDetached -= onDetached;
            }
        }

        [Fact]
        public async Task G2sSettings_WrittenAsConfigAndScheduleTable_AndReadBack()
        {
            var logger = new FakeLogger(GtModel.G2S, checksum: true);
            var device = await RecognisedDevice(logger, d => new GtXfAccessG2S(d));
            // Interval 60, a password, and a Monday schedule from 08:00 for 120 minutes, in a
            // schedule anchored at UTC+1.
            var settings = MY_CONF_T.DefaultSettings;
            settings.Feature0.LogInterval = 60;
            settings.Feature0.Security.IsEnabled = true;
            settings.Feature0.Security.Password = "secret";
            settings.Feature0.Schedule = new GtSettings.Schedule(true, new DateTimeOffset(2026, 1, 5, 0, 0, 0, TimeSpan.FromHours(1)));
            settings.Feature0.Schedule.SetPeriod(DayOfWeek.Monday, 8, 0, 120, new GtSettings.SchVariation { Interval = 30 });
            settings.Feature4.AliasName = "Bike";

            Assert.Equal(GtStatus.ERR_NONE, await device.SetSettingsAsync(settings));

            // Config sits at 0 and the schedule table one sector later; both are read straight
            // from the fake flash.
            var conf = Utils.BytesToStruct<MY_CONF_T>(logger.Read(0, Marshal.SizeOf(typeof(MY_CONF_T))));
            Assert.Equal(CryptoUtils.CRC32(Encoding.UTF8.GetBytes("secret")), conf.u32PasswordCrc);
            var table = Utils.BytesToStruct<MY_SCH_TAB_T>(logger.Read(GtXfAccessV1Raw.SECTOR_SIZE, Marshal.SizeOf(typeof(MY_SCH_TAB_T))));
            Assert.Equal(MY_SCH_TAB_T.SCH_VALID_TAG, table.u32ValidTag);
            // The table has 96 quarter-hour slots per day, with days counted from Sunday as in
            // DayOfWeek. 08:00 at UTC+1 is 07:00 UTC, which is slot 7 * 4 = 28, so Monday's entry
            // is 96 + 28 = 124.
            Assert.Equal(30u, table.u16ScheduleParameter[1 * 96 + 7 * 4].u32LogInterval); // Monday 07:00 UTC
            // Writing the settings ends with a RESTART of the logger.
            Assert.Contains(Cmd.RESTART, logger.Commands);
            Assert.Equal("Bike", device.DeviceInfo.Alias);

            var (status, read) = await device.GetSettingsAsync();
            Assert.Equal(GtStatus.ERR_NONE, status);
            Assert.Equal(60, read.Feature0.LogInterval);
            Assert.True(read.Feature0.Security.IsEnabled);
            var monday = Assert.Single(read.Feature0.Schedule.GetPeriods(DayOfWeek.Monday));
            // Read back in the schedule's own offset: start 480 minutes (08:00), 120 minutes long,
            // interval 30.
            Assert.Equal((8 * 60, 120, 30), (monday.Start, monday.Duration, monday.Variation.Interval));
            using (var db = GtDbManager.Instance.NewDbContext)
                Assert.Equal(60, (await GtDbUtils.GetDeviceSettingsAsync(db, device.DeviceID)).Feature0.LogInterval);
        }

        [Fact]
        public void V2Settings_EncodeThePasswordCrcAndScheduleBitsInUtc()
        {
            var logger = new FakeLogger(GtModel.GT120B, checksum: true);
            // The V2 access object is used directly, without the device's async layer, and
            // DoGetDeviceInfo runs before the other calls.
            var device = new TestDevice(logger.CreatePort(), d => new GtXfAccessV2(d));
            var xfer = device.Access<GtXfAccessV2>();
            Assert.Equal(GtStatus.ERR_NONE, xfer.DoGetDeviceInfo(out _));
            var settings = SConfigData.DefaultSettings;
            settings.Feature0.Security.IsEnabled = true;
            settings.Feature0.Security.Password = "1234";
            settings.Feature0.Schedule = new GtSettings.Schedule(true, new DateTimeOffset(2026, 1, 5, 0, 0, 0, TimeSpan.FromHours(-2)));
            settings.Feature0.Schedule.SetPeriod(DayOfWeek.Sunday, 23, 0, 60, default);

            Assert.Equal(GtStatus.ERR_NONE, xfer.DoSetSettings(settings));

            var conf = Utils.BytesToStruct<SConfigData>(logger.Read(0, Marshal.SizeOf(typeof(SConfigData))));
            Assert.Equal(CryptoUtils.CRC32(Encoding.UTF8.GetBytes("1234")), conf.u32PasswordCrc);
            // Sunday 23:00 at UTC-2 is Monday 01:00 UTC: bits 4..7 of Monday's 12 bytes
            Assert.Equal(0xF0, conf.u8ScheduleBit[12]);
            // Every other byte is empty, so the period landed only on Monday in UTC.
            Assert.True(conf.u8ScheduleBit.Where((b, i) => i != 12).All(b => b == 0));

            Assert.Equal(GtStatus.ERR_NONE, xfer.DoGetSettings(out var read));
            var sunday = Assert.Single(read.Feature0.Schedule.GetPeriods(DayOfWeek.Sunday));
            // Converted back to the schedule's offset, the period is again Sunday 23:00 for 60
            // minutes.
            Assert.Equal((23 * 60, 60), (sunday.Start, sunday.Duration));
            Assert.True(read.Feature0.Security.IsEnabled);
        }

        [Fact]
        public void V1RawSettings_ErasedConfigGivesDefaults_WrittenCommandBlockReadsBack()
        {
            // Built without reply checksums, for the V1 raw protocol.
            var logger = new FakeLogger(GtModel.GT120B, checksum: false, fwVersion: "3.13");
            var device = new TestDevice(logger.CreatePort(), d => new GtXfAccessV1Raw(d));
            var xfer = device.Access<GtXfAccessV1Raw>();
            Assert.Equal(GtStatus.ERR_NONE, xfer.DoGetDeviceInfo(out _));
            // Flash is still all 0xFF, and reading it gives the defaults: interval 5, schedule
            // off.
            Assert.Equal(GtStatus.ERR_NONE, xfer.DoGetSettings(out var defaults));
            Assert.Equal(5, defaults.Feature0.LogInterval);
            Assert.False(defaults.Feature0.Schedule.IsEnabled);

            defaults.Feature0.LogInterval = 10;
            defaults.Feature0.Security.IsEnabled = true;
            defaults.Feature0.Security.Password = "pw1";
            defaults.Feature0.Schedule = new GtSettings.Schedule(true, DateTimeOffset.UtcNow);
            defaults.Feature0.Schedule.SetPeriod(DayOfWeek.Monday, 6, 30, 90, default);
            Assert.Equal(GtStatus.ERR_NONE, xfer.DoSetSettings(defaults));

            // The V1 command block is 2048 bytes long and sits at address 0.
            var block = Utils.BytesToStruct<SFlashCommand>(logger.Read(0, Marshal.SizeOf(typeof(SFlashCommand))));
            Assert.Equal(2048, Marshal.SizeOf(typeof(SFlashCommand)));
            Assert.Equal(0x80, block.Security.cSwitch);
            // The password is stored as UTF-16 with its length in bytes, so "pw1" takes 6 bytes.
            Assert.Equal("pw1", Encoding.Unicode.GetString(block.Security.cPassword, 0, block.Security.cPasswordLen));
            var segment = block.AlgorithmDescript[(int)DayOfWeek.Monday].TimeSegment[0];
            // The 90-minute period starting at 06:30 is stored as a segment from 06:30 to 08:00.
            Assert.Equal((6, 30, 8, 0), ((int)segment.cStartHour, (int)segment.cStartMinute, (int)segment.cStopHour, (int)segment.cStopMinute));

            Assert.Equal(GtStatus.ERR_NONE, xfer.DoGetSettings(out var read));
            Assert.Equal(10, read.Feature0.LogInterval);
            Assert.Equal("pw1", read.Feature0.Security.Password);
            var monday = Assert.Single(read.Feature0.Schedule.GetPeriods(DayOfWeek.Monday));
            Assert.Equal((6 * 60 + 30, 90), (monday.Start, monday.Duration));
        }

        [Fact]
        public async Task LockedDevice_UnlockWithPassword_ThenClearAndReset()
        {
            // 40 records and the CRC of "1234" as the password the logger accepts.
            var logger = new FakeLogger(GtModel.GT120B, checksum: true) { RecordCount = 40, PasswordCrc = CryptoUtils.CRC32(Encoding.UTF8.GetBytes("1234")) };
            logger.IsLocked = true;
            // The records are zeroed, so after CLEAR_RECORDS their erasure shows up as 0xFF.
            Array.Clear(logger.Flash, FakeLogger.RECORD_ADDR, 40 * FakeLogger.RECORD_SIZE);
            var monitor = new TestUsbComMonitor();
            var device = await Attach(logger, monitor);
            Assert.True(device.IsLocked);

            // A locked device refuses to clear, and a wrong password fails with its own status
            // while the lock stays.
            Assert.Equal(GtStatus.ERR_DENIED, await device.ClearRecordsAsync(null));
            Assert.Equal(GtStatus.ERR_AUTH_FAIL, await device.UnlockAsync("0000"));
            Assert.True(device.IsLocked);

            // a port closed under the unlock gives its own status, not a cancellation
            var portStream = typeof(UsbComPort).GetField("mPortStream", BindingFlags.NonPublic | BindingFlags.Instance);
            // A disposed FileStream set as the port stream makes the next write fail, like a port
            // closed underneath the call.
            var closed = File.Create(Path.Combine(mFolder, "closed"));
            closed.Dispose();
            portStream.SetValue(device.Port, closed);
            Assert.Equal(GtStatus.ERR_NOT_OPEN, await device.UnlockAsync("1234"));
            // The logger is put back before the real unlock.
            portStream.SetValue(device.Port, logger);
            Assert.Equal(GtStatus.ERR_NONE, await device.UnlockAsync("1234"));
            Assert.False(device.IsLocked);

            var progress = new ListProgress<ProgItem>();
            Assert.Equal(GtStatus.ERR_NONE, await device.ClearRecordsAsync(progress));
            Assert.Contains(Cmd.CLEAR_RECORDS, logger.Commands);
            // The bytes the test had zeroed are 0xFF again.
            Assert.True(logger.Read(FakeLogger.RECORD_ADDR, 40 * FakeLogger.RECORD_SIZE).All(b => b == 0xFF));
            Assert.Equal(0, device.MemoryUsage.UsedRecords);
            Assert.Equal(1, progress.Items.Last().Position);

            logger.Commands.Clear();
            Assert.Equal(GtStatus.ERR_NONE, await device.ResetAsync(null));
            // Reads and count queries are filtered out; the remaining commands must come in
            // exactly this order.
            Assert.Equal(new[] { Cmd.SET_MODE, Cmd.RESTORE_FACTORY, Cmd.CLEAR_RECORDS, Cmd.RESTART },
                logger.Commands.Where(c => c != Cmd.FLASH_READ && c != Cmd.RECORD_COUNT).ToArray());
            // After the reset, the device holds the default settings.
            Assert.Equal(SConfigData.DefaultSettings.Feature0.LogInterval, device.Settings.Feature0.LogInterval);

            // Watched by the manager, a restart (here after a password is set) takes lock and mode from the info read back
            device.Port.IsPresent = true;
            // On RESTART the logger comes back locked. The handler runs on the thread pool rather
            // than inside Write: it removes the port and rescans, then offers a fresh port and
            // rescans again, as a replug would.
            logger.Restarted = () => Task.Run(() =>
            {
                logger.IsLocked = true;
                monitor.Ports = new UsbComPort[0];
                monitor.CheckUpdate();
                monitor.Ports = new[] { logger.CreatePort() };
                monitor.CheckUpdate();
            });
            var settings = device.Settings.Copy();
            settings.Feature0.Security.IsEnabled = true;
            settings.Feature0.Security.Password = "1234";
            // Setting a password restarts the logger. Afterwards the device must report locked and
            // normal mode, taken from the info read after it returns.
            Assert.Equal(GtStatus.ERR_NONE, await Within(device.SetSettingsAsync(settings).AsTask()));
            Assert.True(device.IsLocked);
            Assert.Equal(GtMode.NORMAL, device.WorkingMode);
        }

        [Fact]
        public async Task BusyDevice_AndBadChecksum_AreReportedAsTheirStatus()
        {
            var logger = new FakeLogger(GtModel.GT120B, checksum: true);
            var device = await RecognisedDevice(logger, d => new GtXfAccessV2(d));

            // With Busy set, each command is answered BUSY.
            logger.Busy = true;
            logger.Commands.Clear();
            Assert.Equal(GtStatus.ERR_BUSY, await device.ClearRecordsAsync(null));
            Assert.Single(logger.Commands); // no retry on a busy answer

            logger.Busy = false;
            // From here on, every reply's checksum is wrong.
            logger.CorruptChecksum = true;
            logger.Commands.Clear();
            var (status, _) = await device.GetDeviceInfoAsync(true);
            Assert.Equal(GtStatus.ERR_BAD_ACK, status);
            Assert.Equal(3, logger.Commands.Count); // first try and two retries
        }
    
        [Fact]
        public async Task Download_SavesParsedRecords_AndTheNextDownloadFetchesOnlyAppendedOnes()
        {
            var logger = new FakeLogger(GtModel.G2S, checksum: true);
            var t0 = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            // Points 10 seconds apart, each 0.001 degree further north.
            DateTime T(int i) => t0.AddSeconds(10 * i);
            SRecordData.SPosition P(int i, Tag tag = Tag.REC_TAG_NONE) => FakeLogger.Fix(T(i), 51.5 + i * 0.001, -0.1, tag);
            // Record one: a START to STOP session with a PUSH2LOG point in it.
            logger.AppendRecord(P(0, Tag.REC_TAG_START), P(1), P(2, Tag.REC_TAG_PUSH2LOG), P(3, Tag.REC_TAG_STOP));
            // Record two: a scheduled session, then a START logged without a position in the last
            // slot.
            logger.AppendRecord(P(4, Tag.REC_TAG_SCHD_START), P(5), P(6, Tag.REC_TAG_SCHD_STOP), FakeLogger.NoFix(Tag.REC_TAG_START));
            var device = await RecognisedDevice(logger, d => new GtXfAccessG2S(d));
            var progress = new ListProgress<ProgItem<GtWaypoint>>();

            var (status, points) = await device.DownloadAsync(progress);

            Assert.Equal(GtStatus.ERR_NONE, status);
            // Seven points; the START logged without a position gives no point of its own.
            Assert.Equal(Enumerable.Range(0, 7).Select(i => Ms(T(i))), points.Select(p => p.Timestamp));
            // PUSH2LOG is stored as LANDMARK, and the schedule tags keep flags of their own.
            Assert.Equal(new[] { GtWaypointFlag.START, GtWaypointFlag.NORMAL, GtWaypointFlag.LANDMARK, GtWaypointFlag.STOP,
                GtWaypointFlag.SCHD_START, GtWaypointFlag.NORMAL, GtWaypointFlag.SCHD_STOP }, points.Select(p => p.Flags).ToArray());
            // Each start opens a new session: 1 for points 0 to 3, 2 for points 4 to 6.
            Assert.Equal(new long[] { 1, 1, 1, 1, 2, 2, 2 }, points.Select(p => p.SessionID));
            // 51.5 + 2 * 0.001 = 51.502.
            Assert.Equal(51.502, points[2].Latitude, 6);
            // The progress reports carry the points, seven in all.
            Assert.Equal(7, progress.Items.Sum(p => p.Items?.Count ?? 0));
            Assert.Equal(points.Select(p => p.Timestamp), (await StoredPoints(device)).Select(p => p.Timestamp));

            // A third record is appended after the first download.
            logger.AppendRecord(P(7), P(8));
            (status, points) = await device.DownloadAsync(null, removeAfter: true);

            Assert.Equal(GtStatus.ERR_NONE, status);
            // Only the new record's points are fetched.
            Assert.Equal(new[] { Ms(T(7)), Ms(T(8)) }, points.Select(p => p.Timestamp));
            // The pending START lands on point 7 and opens session 3.
            Assert.Equal((GtWaypointFlag.START, 3L), (points[0].Flags, points[0].SessionID)); // the start logged without a fix
            // 7 + 2 = 9 points in the database.
            Assert.Equal(9, (await StoredPoints(device)).Count);
            Assert.Contains(Cmd.CLEAR_RECORDS, logger.Commands);
            // With removeAfter set, all three records are erased.
            Assert.True(logger.Read(FakeLogger.RECORD_ADDR, 3 * FakeLogger.RECORD_SIZE).All(b => b == 0xFF));
        }

        [Fact]
        public async Task V2Download_PutsTagsLoggedWithoutFixOnTheirNeighbours()
        {
            var logger = new FakeLogger(GtModel.GT120B, checksum: true);
            // t0 is 23:59:50, so the second point falls at 00:00:00 of the next day.
            var t0 = new DateTime(2026, 3, 2, 23, 59, 50, DateTimeKind.Utc);
            SRecordData.SPosition P(int i, Tag tag = Tag.REC_TAG_NONE) => FakeLogger.Fix(t0.AddSeconds(10 * i), 48.1, 11.5 + i * 0.001, tag);
            // A STOP without a position ends record one, and a PUSH2LOG without a position opens
            // record two.
            logger.AppendRecord(P(0, Tag.REC_TAG_START), P(1), FakeLogger.NoFix(Tag.REC_TAG_STOP));
            logger.AppendRecord(FakeLogger.NoFix(Tag.REC_TAG_PUSH2LOG), P(2));
            var device = await RecognisedDevice(logger, d => new GtXfAccessV2(d));

            var (status, points) = await device.DownloadAsync(null);

            Assert.Equal(GtStatus.ERR_NONE, status);
            // The STOP goes to the point before it, and the PUSH2LOG, as LANDMARK, to the point
            // after it.
            Assert.Equal(new[] { GtWaypointFlag.START, GtWaypointFlag.STOP, GtWaypointFlag.LANDMARK }, points.Select(p => p.Flags).ToArray());
            Assert.Equal(new[] { t0, t0.AddSeconds(10), t0.AddSeconds(20) }.Select(Ms), points.Select(p => p.Timestamp));
            // The first point has distance 0.
            Assert.Equal(0, points[0].Distance);
            // About 111.3 km * cos(48.1°) * 0.001, roughly 74 m, between the first two points.
            Assert.InRange(points[1].Distance.Value, 70, 80); // 0.001 degree of longitude at 48.1 N
        }

        [Fact]
        public async Task Download_FromAnEmptyDevice_GivesNoPoints()
        {
            var logger = new FakeLogger(GtModel.G2S, checksum: true);
            var device = await RecognisedDevice(logger, d => new GtXfAccessG2S(d));

            var (status, points) = await device.DownloadAsync(null);

            Assert.Equal(GtStatus.ERR_NONE, status);
            // No records gives success, no points and nothing stored.
            Assert.Empty(points);
            Assert.Empty(await StoredPoints(device));
        }

        [Fact]
        public async Task NewerFirmwareInTheDataFolder_IsOffered_AndWrittenPatchedForTheDevice()
        {
            var image = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            StringUtils.BluetoothAddressBytes("00:18:8C:56:34:12").CopyTo(image, 10); // the image's own address
            // A G2S A1 image at version 1.3.0, newer than the logger's 1.2.230101, with a matching
            // checksum.
            WriteManifest((GtModel.G2S, "A1", "1.3.0", image, Sha1(image)));
            var logger = new FakeLogger(GtModel.G2S, checksum: true, fwVersion: "1.2.230101");
            var device = await Attach(logger, new TestUsbComMonitor());
            // Waits at most 100 * 20 ms = 2 seconds for the device to stop being busy after
            // attach.
            for (var i = 0; i < 100 && device.IsBusy; i++)
                await Task.Delay(20);
            var manager = GtDeviceManager.Instance;
            var offered = new TaskCompletionSource<GtNewFirmwareEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<GtNewFirmwareEventArgs> onNew = (s, e) => offered.TrySetResult(e);
            manager.OnNewFirmwareAvailable += onNew;
            try
            {
                // Checks the data folder for images; a match raises OnNewFirmwareAvailable for the
                // device.
                manager.CheckFirmwareUpdate(true);
                var offer = await Within(offered.Task);
                Assert.Same(device, offer.Device);
                Assert.Equal("1.3.0", offer.Info.Version);

                Assert.Equal(GtStatus.ERR_NONE, (await device.GetSettingsAsync()).status); // as after attach in the program
                var progress = new ListProgress<ProgItem>();
                Assert.Equal(GtStatus.ERR_NONE, await device.UpdateFirmwareAsync(new GtFirmware(offer.Info), progress));

                // The header's size field holds 112 for the 100-byte image, the next multiple of
                // 16; only the first 100 bytes of the image are compared.
                var written = logger.Read(FakeLogger.DFU_ADDR, 16 + 112);
                Assert.Equal(0x20170827u, BitConverter.ToUInt32(written, 0));
                Assert.Equal(112u, BitConverter.ToUInt32(written, 8));
                var patched = (byte[])image.Clone();
                // The address at offset 10 is replaced with the device's own, so the written image
                // differs from the file.
                StringUtils.BluetoothAddressBytes(device.DeviceInfo.BluetoothAddress).CopyTo(patched, 10);
                Assert.Equal(patched, written.Skip(16).Take(100));
                // Progress ends at 16 + 112 = 128 bytes, the header plus the image area.
                Assert.Equal(128, progress.Items.Last().Position);
                Assert.Contains(Cmd.RESTART, logger.Commands);
            }
            finally
            {
                manager.OnNewFirmwareAvailable -= onNew;
            }
        }

        [Fact]
        public async Task FirmwareCheck_OffersOnlyAVerifiedNewerImage()
        {
            var image = new byte[] { 1, 2, 3, 4 };
            // Three entries, of which only the last should be offered.
            WriteManifest((GtModel.G2S, "A1", "1.3.0", image, Sha1(new byte[] { 9 })), // checksum does not match
                          (GtModel.G6S, "A1", "1.3.0", image, Sha1(image)),             // not newer
                          (GtModel.G2S, "B2", "1.1.0", image, Sha1(image)));
            GtDevice Device(GtModel model, string hardware, string version)
            {
                var device = new TestDevice(new FakeLogger(model, true).CreatePort(), d => new GtXfAccessG2S(d));
                device.DeviceInfo = new GtDeviceInfo(model) { HardwareVersion = hardware, FirmwareVersion = version };
                return device;
            }
            // G2S B2 at 1.0.5 matches the third entry's 1.1.0, which is newer and verified.
            var updatable = Device(GtModel.G2S, "B2", "1.0.5");

            // The G2S A1 device matches only the bad-checksum entry, and the G6S device is already
            // on 1.3.0, so neither is offered anything.
            var offers = await new GtFirmwareChecker().CheckUpdateLocalAsync(new[]
            {
                Device(GtModel.G2S, "A1", "1.2.0"), Device(GtModel.G6S, "A1", "1.3.0"), updatable,
            });

            Assert.Same(updatable, Assert.Single(offers).Device);
        }
    }
}
