/*
 * Tests for the library's device database. Each test works in its own temporary data folder and
 * calls `ObreLin.Init` on it. It then writes devices, waypoints or settings through `GtDbUtils`
 * and the context from `GtDbManager.Instance.NewDbContext`, and reads them back. Two tests build a
 * version-1 database by raw SQL to check the upgrade path. `ScalarOf` opens the database file
 * directly so that the schema version and row counts can be checked without going through the
 * library.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using ObreLin.Utilities;
using Xunit;

namespace pelveVel.Tests
{
    /// <summary>
    /// The library's database jobs, each on a fresh data folder, called as the program calls them.
    /// The library keeps its database state in statics, so these tests run one after another.
    /// </summary>
    [Collection("Library")]
    public class LibraryDatabaseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path. No test sees another test's database file.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "obrelin-tests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database file open and block the folder
            // delete. Clearing the pools first releases them. A delete that still fails is
            // ignored, so cleanup never fails a test.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(mFolder, true); } catch (IOException) { }
        }

        /// <summary>
        /// The year is fixed and the kind is UTC. This keeps the day, week and month groupings
        /// below the same on every machine.
        /// </summary>
        private static DateTime Utc(int month, int day, int hour) => new DateTime(2026, month, day, hour, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The default ID is the one the Init test later looks up by `GetDeviceItem`. The serial
        /// "SN1" is what that lookup checks.
        /// </summary>
        private static GtDeviceInfo AddDevice(string deviceId = "0103-00188C123456") =>
            GtDbUtils.AddDeviceItem(new GtDeviceInfo(GtModel.G2S) { DeviceID = deviceId, SerialNumber = "SN1", FirmwareVersion = "1.2.3" });

        /// <summary> One session from Monday 30 March to Wednesday 1 April 2026 (UTC, near Greenwich) </summary>
        private static List<GtWaypoint> AddSession(GtDeviceInfo dev)
        {
            // The four times are Monday 22:00, Monday 23:00, Tuesday 01:00 and Wednesday 02:00.
            // They give 2, 1 and 1 points by day, and all 4 in the one Monday-based week. They
            // give 3 points in March and 1 in April. Latitude steps by 0.01 per index (51.50 to
            // 51.53) at longitude -0.1, which reads back with timezone "Etc/GMT".
            var points = new[] { Utc(3, 30, 22), Utc(3, 30, 23), Utc(3, 31, 1), Utc(4, 1, 2) }
                .Select((t, i) => new GtWaypoint(t, 51.5 + i * 0.01, -0.1, 20) { DevRowID = dev.RowID, SessionID = 1, Speed = 1.5f })
                .ToList();
            using (var db = GtDbManager.Instance.NewDbContext)
            {
                // The insert returns how many of the four points it stored.
                Assert.Equal(4, db.AddWaypointItems(points, true));
                // as the downloader leaves the flags for the next download
                db.AddWaypointItem(new GtWaypoint { DevRowID = dev.RowID, Flags = GtWaypointFlag.START });
            }
            // The START-flag item is not in this list. The reads in the tests show it is not
            // returned among the session's points either.
            return points;
        }

        private static long ScalarOf(string dbFile, string sql)
        {
            using (var conn = new SQLiteConnection($"data source={dbFile}"))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                return (long)cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void Init_CreatesDatabaseAtVersion2_AndReopensIt()
        {
            ObreLin.ObreLin.Init(mFolder);

            var dbFile = Path.Combine(mFolder, "database", "gtdevice.db");
            Assert.True(File.Exists(dbFile));
            Assert.True(ObreLin.ObreLin.IsInit);
            Assert.Equal(GtCompatibility.NORMAL, GtDbManager.Instance.Compatibility);
            // The new database is created at schema version 2, read straight from the file's
            // user_version.
            Assert.Equal(2, ScalarOf(dbFile, "PRAGMA user_version"));
            Assert.Equal(3, ScalarOf(dbFile, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Devices','Waypoints','Events')"));
            AddDevice();

            // A second Init on the same folder must reopen the existing file. The device added
            // above is still found after it.
            ObreLin.ObreLin.Init(mFolder);

            Assert.Equal(2, GtDbManager.Instance.DbVersion);
            Assert.Equal("SN1", GtDbUtils.GetDeviceItem("0103-00188C123456").SerialNumber);
        }

        [Fact]
        public async Task DownloadedPoints_ReadBackAsRoutesByDayWeekAndMonth()
        {
            ObreLin.ObreLin.Init(mFolder);
            var dev = AddDevice();
            var points = AddSession(dev);

            using (var db = GtDbManager.Instance.NewDbContext)
            {
                // The START flag stored by `AddSession` is reported as pending for the device.
                Assert.Equal(GtWaypointFlag.START, db.GetDownloadPendingFlag(dev.RowID));

                var days = await GtDbUtils.GetRoutesAsync(db, GtDbUtils.DateGroup.DAY, dev.RowID, default, default);
                var weeks = await GtDbUtils.GetRoutesAsync(db, GtDbUtils.DateGroup.WEEK, dev.RowID, default, default);
                var months = await GtDbUtils.GetRoutesAsync(db, GtDbUtils.DateGroup.MONTH, dev.RowID, default, default);
                Assert.Equal(new[] { 2, 1, 1 }, days.Select(r => r.WaypointCount));
                Assert.Equal(new[] { 4 }, weeks.Select(r => r.WaypointCount));
                Assert.Equal(new[] { 3, 1 }, months.Select(r => r.WaypointCount));
                // The first day route spans only its own points, from Monday 22:00 to 23:00.
                Assert.Equal(Utc(3, 30, 22), days[0].StartTime);
                Assert.Equal(Utc(3, 30, 23), days[0].EndTime);

                var (_, dayPoints) = await GtDbUtils.GetRouteWaypointsAsync(db, days[0]);
                Assert.Equal(points.Take(2).Select(p => p.Timestamp), dayPoints.Select(p => p.Timestamp));
                // The point list returned is the very list stored on the route's `Waypoints`, not
                // a copy.
                Assert.Same(days[0].Waypoints, dayPoints);

                var (_, all) = await GtDbUtils.GetWaypointItemsAsync(db, dev.DeviceID, default);
                Assert.Equal(points.Select(p => p.Timestamp), all.Select(p => p.Timestamp));
                Assert.Equal(1.5f, all[0].Speed);
                Assert.Equal(dev.DeviceID, all[0].Owner.DeviceID);
                // The timezone comes from the point's position. Longitude -0.1 falls in the
                // zero-offset zone.
                Assert.Equal("Etc/GMT", all[0].TimezoneID);

                // The map's cursor finds each point of a route by a binary search of its time-ordered points
                await GtDbUtils.GetRouteWaypointsAsync(db, weeks[0]);
                var weekPoints = weeks[0].NormalStaticWaypoints;
                // Points from the separate device read are each found at index 0 to 3 of the
                // route's array. This shows the two reads compare equal and the array is in time
                // order.
                Assert.Equal(new[] { 0, 1, 2, 3 }, all.Select(p => Array.BinarySearch(weekPoints, p)));
            }
        }

        [Fact]
        public async Task Points_AreHiddenShownRemovedAndUpdated()
        {
            ObreLin.ObreLin.Init(mFolder);
            var dev = AddDevice();
            AddSession(dev);
            // Each range runs from 00:00 to 23:59 of its day. Monday's range covers the 22:00 and
            // 23:00 points, and Tuesday's covers the 01:00 point.
            var monday = new Range<DateTime>(Utc(3, 30, 0), Utc(3, 30, 23).AddMinutes(59));
            var tuesday = new Range<DateTime>(Utc(3, 31, 0), Utc(3, 31, 23).AddMinutes(59));

            using (var db = GtDbManager.Instance.NewDbContext)
            {
                // The helper reads the device's points, optionally with hidden ones included, and
                // keeps only the list from the returned tuple.
                async Task<List<GtWaypoint>> read(bool incHidden = false) =>
                    (await GtDbUtils.GetWaypointItemsAsync(db, dev.DeviceID, default, default, true, incHidden)).waypoints;

                // The day routes are read before anything is hidden. `days[0]` therefore still
                // names Monday's route when it is re-read below.
                var days = await GtDbUtils.GetRoutesAsync(db, GtDbUtils.DateGroup.DAY, dev.RowID, default, default);
                Assert.True(await GtDbUtils.SetHiddenWaypointItemsAsync(db, dev.DeviceID, monday, true));
                Assert.Equal(2, (await read()).Count);
                // a route whose points are all hidden reads back empty
                Assert.Empty((await GtDbUtils.GetRouteWaypointsAsync(db, days[0])).waypoints);
                // Hiding only sets a flag. With hidden points included all four come back, and
                // only Monday's two are marked.
                Assert.Equal(new[] { true, true, false, false }, (await read(true)).Select(p => p.IsHidden));

                Assert.True(await GtDbUtils.SetHiddenWaypointItemsAsync(db, dev.DeviceID, monday, false));
                Assert.Equal(4, (await read()).Count);

                // Removal, unlike hiding, deletes the Tuesday point. Three points are left even
                // with nothing hidden.
                Assert.True(await GtDbUtils.RemoveWaypointItemsAsync(db, dev.DeviceID, tuesday));
                var left = await read();
                Assert.Equal(new[] { Utc(3, 30, 22), Utc(3, 30, 23), Utc(4, 1, 2) }, left.Select(p => p.Time));

                left[0].Description = "first";
                left[1].Description = "second";
                left[1].Flags |= GtWaypointFlag.LANDMARK;
                left[1].UsersMarkType = 3;
                // Only the first two points are passed, and the count of updated rows is 2. The
                // third point keeps its null description.
                Assert.Equal(2, await GtDbUtils.UpdateWaypointItemsAsync(db, left.Take(2)));
                var updated = await read();
                Assert.Equal(new[] { "first", "second", null }, updated.Select(p => p.Description));
                // `IsLandmark` follows the LANDMARK flag that was set on the second point.
                Assert.Equal(new[] { false, true, false }, updated.Select(p => p.IsLandmark));
                Assert.Equal(3, updated[1].UsersMarkType);
            }
        }

        [Fact]
        public async Task DeviceSettings_AreStoredAndReadBack()
        {
            ObreLin.ObreLin.Init(mFolder);
            var dev = AddDevice();
            var settings = new GtSettings();
            settings.Feature0.LogInterval = 30;
            settings.Feature0.Security.IsEnabled = true;
            settings.Feature0.Security.Password = "pw";
            // The schedule start carries a +8 hour offset. The last assertion checks that this
            // offset survives storage.
            settings.Feature0.Schedule = new GtSettings.Schedule(true, new DateTimeOffset(2026, 3, 30, 0, 0, 0, TimeSpan.FromHours(8)));
            // The Monday period starts at 8:30 and lasts 90 minutes. It reads back as start 510 (8
            // × 60 + 30) and duration 90, with its variation interval of 60.
            settings.Feature0.Schedule.SetPeriod(DayOfWeek.Monday, 8, 30, 90, new GtSettings.SchVariation { Interval = 60 });
            settings.Feature4.AliasName = "bike";
            settings.Feature4.ChargingTemperatureLimit = new Range<float>(0, 45);

            using (var db = GtDbManager.Instance.NewDbContext)
            {
                await GtDbUtils.SetDeviceSettingsAsync(db, dev.DeviceID, new GtSettings());
                // After two saves only one Events row remains, so saving settings for a device
                // replaces the earlier row.
                await GtDbUtils.SetDeviceSettingsAsync(db, dev.DeviceID, settings);     // replaces the first
                var read = await GtDbUtils.GetDeviceSettingsAsync(db, dev.DeviceID);

                // Comparing the JSON of both objects checks every setting at once. The asserts
                // after it spot-check the password, a float range and the schedule.
                Assert.Equal(settings.ToJson(false), read.ToJson(false));
                Assert.Equal(1, ScalarOf(Path.Combine(mFolder, "database", "gtdevice.db"), "SELECT COUNT(*) FROM Events"));
                Assert.Equal("pw", read.Feature0.Security.Password);
                Assert.Equal(45f, read.Feature4.ChargingTemperatureLimit.Max);
                var period = Assert.Single(read.Feature0.Schedule.GetPeriods(DayOfWeek.Monday));
                Assert.Equal((510, 90, 60), (period.Start, period.Duration, period.Variation.Interval));
                Assert.Equal(TimeSpan.FromHours(8), read.Feature0.Schedule.StartTime.Offset);
            }
        }

        /// <summary> A version-1 database as the older program left it: Waypoints without the timezone columns </summary>
        private void CreateV1Database()
        {
            // The version-1 file is named gtlogger.db. After migration the library's file is
            // gtdevice.db.
            var dir = Path.Combine(mFolder, "database");
            Directory.CreateDirectory(dir);
            using (var conn = new SQLiteConnection($"data source={Path.Combine(dir, "gtlogger.db")}"))
            using (var cmd = new SQLiteCommand(conn))
            {
                conn.Open();
                foreach (var sql in new[]
                {
                    "CREATE TABLE Devices (RowID INTEGER PRIMARY KEY, Flags INTEGER NOT NULL, DeviceID TEXT NOT NULL UNIQUE, " +
                    "Model INTEGER NOT NULL, Name TEXT NOT NULL, Alias TEXT, Capacity INTEGER NOT NULL, SerialNumber TEXT NOT NULL, " +
                    "FirmwareVersion TEXT, HardwareVersion TEXT, Manufacturer TEXT, Description TEXT, ExtraInfo TEXT)",
                    "CREATE TABLE Waypoints (DevRowID INTEGER NOT NULL, Timestamp INTEGER NOT NULL, Session INTEGER NOT NULL, " +
                    "Flags INTEGER NOT NULL, Latitude REAL NOT NULL, Longitude REAL NOT NULL, Altitude REAL, Speed REAL, Course REAL, " +
                    "Distance REAL, Accuracy REAL NOT NULL, Satellites INTEGER NOT NULL, QualifiedSatellites INTEGER NOT NULL, " +
                    "Battery INTEGER NOT NULL, Trim INTEGER NOT NULL, Marker INTEGER NOT NULL, Description TEXT, Tags TEXT)",
                    "CREATE UNIQUE INDEX IDX_Waypoints ON Waypoints(DevRowID, Timestamp)",
                    "CREATE TABLE Events (ID INTEGER PRIMARY KEY, DevRowID INTEGER, Timestamp INTEGER, What INTEGER, Value INTEGER, Description TEXT)",
                    "INSERT INTO Devices VALUES (1, 0, '0103-00188C654321', 103, 'G2S', '', 0, 'SN9', '1.0', '', '', '', '')",
                    $"INSERT INTO Waypoints VALUES (1, {new DateTimeOffset(Utc(3, 30, 2)).ToUnixTimeMilliseconds()}, 1, 1, 25.03, 121.56, 10, 2.5, 90, 0, 5, 8, 6, 80, 0, 0, 'home', NULL)",
                    $"INSERT INTO Waypoints VALUES (1, {new DateTimeOffset(Utc(3, 30, 3)).ToUnixTimeMilliseconds()}, 1, 2, 25.04, 121.57, NULL, NULL, NULL, 1400, 5, 8, 6, 79, 0, 0, NULL, NULL)",
                    "PRAGMA user_version = 1",
                })
                {
                    // One command object is reused for each statement in order. The tables must
                    // exist before the inserts, and user_version is set last.
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public async Task Version1Database_IsMigratedToVersion2()
        {
            CreateV1Database();
            ObreLin.ObreLin.Init(mFolder);
            // An existing version-1 file is opened but reported as upgradable rather than normal.
            Assert.Equal(GtCompatibility.DATA_UPGRADABLE, GtDbManager.Instance.Compatibility);

            // The progress reporter is required by the call, and its reports are not checked here.
            Assert.Equal(GtStatus.ERR_NONE, await GtDbManager.Instance.MigrateDatabaseAsync(new Progress<float>()));

            Assert.Equal(GtCompatibility.NORMAL, GtDbManager.Instance.Compatibility);
            Assert.Equal(2, ScalarOf(Path.Combine(mFolder, "database", "gtdevice.db"), "PRAGMA user_version"));
            // The devices are read before the points are looked up by device ID.
            await GtDbUtils.GetDeviceItemsAsync();
            using (var db = GtDbManager.Instance.NewDbContext)
            {
                var (_, points) = await GtDbUtils.GetWaypointItemsAsync(db, "0103-00188C654321", default);
                Assert.Equal(new[] { Utc(3, 30, 2), Utc(3, 30, 3) }, points.Select(p => p.Time));
                // The migrated points get a timezone from their stored longitude of about 121.5.
                // In the "Etc" naming, GMT-8 means eight hours ahead of UTC.
                Assert.Equal(new[] { "Etc/GMT-8", "Etc/GMT-8" }, points.Select(p => p.TimezoneID));
                Assert.Equal("home", points[0].Description);
                Assert.Equal((10d, 2.5f, 90f), (points[0].Altitude.Value, points[0].Speed.Value, points[0].Course.Value));
                // NULL altitude in the old row reads back as no altitude. The old Flags value 2
                // reads back as STOP.
                Assert.False(points[1].HasAltitude);
                Assert.Equal(GtWaypointFlag.STOP, points[1].Flags);
            }
        }

        [Fact]
        public void Version1Database_RefusesNewDataBeforeMigration()
        {
            CreateV1Database();
            ObreLin.ObreLin.Init(mFolder);

            // Before migration, writing a device fails with `GtException` and the ERR_INCOMPATIBLE
            // status.
            var e = Assert.Throws<GtException>(() => AddDevice());
            Assert.Equal(GtStatus.ERR_INCOMPATIBLE, e.Status);
        }
    }
}
