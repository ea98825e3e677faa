/*
 * Runs a GPX import end to end against a fresh library data folder. A device row is added, the
 * import attribute dialog is checked not to change the picked device, and a two-segment GPX file
 * is built in memory with the AppFileTests helpers. The file is parsed with GpxReader and passed
 * to ImportGPXViewModel.ProcessImportGPX with a cut-off date. The stored routes and points are
 * then read back through the same GtDbUtils queries the program uses. The Library collection keeps
 * it from running in parallel with DeviceTests, which use the same library singletons.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using pelveVel.Model;
using pelveVel.ViewModel;
using Xunit;

namespace pelveVel.Tests
{
    /// <summary>
    /// Importing a GPX file into the database for a device, as the main window and ImportGPXStatus do.
    /// </summary>
    [Collection("Library")]
    public class AppImportTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance (xUnit builds one instance per test), so every run
        /// gets its own database files.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "pelvevel-tests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database file open, so the pools are cleared
            // before the folder is deleted. An IOException from a file still in use is ignored, so
            // cleanup never fails the test.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(mFolder, true); } catch (IOException) { }
        }

        [Fact]
        public async Task ImportedGpx_IsStoredForTheDevice_OneRoutePerSegment()
        {
            // Init comes before any database call, so the device row and the imported points go
            // into this test's folder.
            ObreLin.ObreLin.Init(mFolder);
            var dev = GtDbUtils.AddDeviceItem(new GtDeviceInfo(GtModel.G2S) { DeviceID = "0103-00188C123456" });
            // the attribute dialog: a stored ID picked, then a new one typed, gives a new device and leaves the stored one
            var attrDialog = new ImportGPXAttrViewModel { devInfoList = new[] { dev } };
            attrDialog.DeviceID = dev.DeviceID;
            attrDialog.DeviceID = "0103-00188C654321";
            attrDialog.AliasName = "Hike";
            // UpdateDeviceInfo must return a different object for the newly typed ID. The next
            // assertion confirms that the picked device kept its own ID.
            Assert.NotSame(dev, attrDialog.UpdateDeviceInfo());
            Assert.Equal("0103-00188C123456", dev.DeviceID);
            var meta = new GtDeviceMetaInfo { DeviceID = dev.DeviceID, Model = GtModel.G2S };
            // route1 holds two points, the second flagged LANDMARK, and route2 holds three. Each
            // route becomes one segment of the exported file, and the import is expected to turn
            // each segment into one route.
            var route1 = new[] { AppFileTests.Point(0, 52.5), AppFileTests.Point(1, 52.501, GtWaypointFlag.LANDMARK) };
            var route2 = new[] { AppFileTests.Point(20, 52.6), AppFileTests.Point(21, 52.601), AppFileTests.Point(22, 52.602) };
            // the last point lies after the date the main window validates against
            var validateEndDate = route2[1].Time.AddSeconds(1).ToLocalTime();
            byte[] file = AppFileTests.WriteGpx(AppFileTests.ExportObjects(meta, route1, route2));

            GpxAttributes attributes;
            System.Collections.Generic.List<GpxObject> objects;
            using (var reader = new GpxReader(new MemoryStream(file)))
            {
                attributes = reader.Attributes;
                objects = reader.ReadBody();
            }
            // The km/h flag is taken from the file's creator attribute, the same way the program
            // decides it. The stored speeds are checked in m/s further down.
            bool speedKmH = "DorveTo http://www.dorveto.com/".Equals(attributes.Creator);
            // Begin and end are seeded with MaxValue and MinValue, so the first imported time
            // replaces both and the returned pair is the earliest and latest imported time. Points
            // after validateEndDate are dropped, which removes route2[2].
            var (bgn, end, points) = await new ImportGPXViewModel().ProcessImportGPX(dev, speedKmH, objects,
                DateTime.MaxValue, DateTime.MinValue, validateEndDate);

            // Four points: route1's two plus route2's first two, because route2[2] lies after
            // validateEndDate.
            Assert.Equal(4, points.Count);
            Assert.Equal(route1[0].Time, bgn);
            Assert.Equal(route2[1].Time, end);
            // read as the program queries its routes and points
            var levels = new ObreLin.Utilities.Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL);
            using (var db = GtDbManager.Instance.NewDbContext)
            {
                var routes = await GtDbUtils.GetRoutesAsync(db, GtDbUtils.DateGroup.NONE, dev.RowID, default, levels);
                // Two routes of two points each, with different session IDs, show that each GPX
                // segment became its own route.
                Assert.Equal(new[] { 2, 2 }, routes.Select(r => r.WaypointCount));
                Assert.NotEqual(routes[0].SessionID, routes[1].SessionID);

                var (_, stored) = await GtDbUtils.GetWaypointItemsAsync(db, dev.DeviceID, default, levels);
                // Stored order follows the file: route1 first, then the two kept points of route2.
                Assert.Equal(route1.Concat(route2.Take(2)).Select(p => p.Timestamp), stored.Select(p => p.Timestamp));
                Assert.All(stored, p => Assert.Equal(2.5f, p.Speed.Value, 4));  // back in m/s
                Assert.All(stored, p => Assert.Equal(6, p.QualifiedSatellites));
                Assert.Equal(route1[1].Altitude, stored[1].Altitude);
                Assert.Equal(GtWaypointFlag.LANDMARK, stored[1].Flags);
                Assert.Equal(GtWaypointFlag.NORMAL, stored[0].Flags);
                // The second stored point's distance is measured from the first point and must
                // match DistanceTo to three decimal places.
                Assert.Equal(route1[0].DistanceTo(route1[1]), stored[1].Distance.Value, 3);
            }
        }
    }
}
