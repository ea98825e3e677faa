/*
 * Checks the program's file formats without a database, each by writing a file and reading it
 * back. AppFileTests builds GPX the same way the export does: ExportObjects makes the object list,
 * WriteGpx turns it into bytes, and ReadMeta decodes the device info from the metadata. Those
 * bytes then go through GpxReader, the GW1 zip archive or the attribute file. Each test instance
 * gets its own temporary folder, which is created in the constructor and removed in Dispose.
 * AppProfileTests points XDG_CONFIG_HOME at such a folder and restores the old value afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ObreLin.Data;
using ObreLin.Device;
using pelveVel.Model;
using Xunit;

namespace pelveVel.Tests
{
    /// <summary>
    /// The program's file jobs that need no database: GPX export and read-back, the GW1 archive,
    /// and the settings files.
    /// </summary>
    public class AppFileTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no hyphens. xUnit builds a new instance for
        /// each test, so every test works in its own folder and no two tests share files.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "pelvevel-tests", Guid.NewGuid().ToString("N"));

        public AppFileTests()
        {
            // The folder must exist before a test writes into it, so it is created here rather
            // than inside each test.
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            // The delete is recursive. An IOException, such as a file still held open, is
            // swallowed so that cleanup cannot fail a test that passed.
            try { Directory.Delete(mFolder, true); } catch (IOException) { }
        }

        /// <summary>
        /// The device info has a known value in every field, so the round trips can compare the
        /// whole object with the one read back.
        /// </summary>
        private static GtDeviceMetaInfo MetaInfo(string deviceId) => new GtDeviceMetaInfo
        {
            Manufacturer = "Maker",
            Model = GtModel.G2S,
            DeviceID = deviceId,
            Name = "Logger",
            Alias = "Bike",
            SerialNumber = "SN9",
            FWVersion = "2.0.1",
        };

        /// <summary> The object list as ExportGPSViewModel shapes it: metadata holding the device, then one track </summary>
        internal static List<GpxObject> ExportObjects(GtDeviceMetaInfo meta, params GtWaypoint[][] routes)
        {
            // The device info goes into the metadata Description as its ToString text, UTF-8
            // encoded and then base64. ReadMeta reverses these steps, so the tests also check that
            // this text is JSON that CreateFromJson accepts.
            var metadata = new GpxMetadata { Description = Convert.ToBase64String(Encoding.UTF8.GetBytes(meta.ToString())) };
            var track = new GpxTrack();
            // All routes go into one track, one segment per route. For example, routes of 2 and 1
            // points give segments holding 2 and 1 track points.
            foreach (var route in routes)
            {
                var segment = new GpxTrackSegment();
                foreach (var wp in route)
                {
                    var pt = new GpxTrackPoint { Latitude = wp.Latitude, Longitude = wp.Longitude, Time = wp.Time };
                    // A Type is written only for flagged points. A normal point has no Type and
                    // still reads back as NORMAL.
                    if (wp.Flags != GtWaypointFlag.NORMAL)
                        pt.Type = AppDataModel.GetGtWaypointFlagType(wp).Item1;
                    // Elevation, speed and course are set only when the waypoint carries them. A
                    // negative Battery leaves pt.Battery unset, and the read-back still expects -1
                    // for such a point.
                    if (wp.HasAltitude) pt.Elevation = wp.Altitude;
                    if (wp.HasSpeed) pt.Speed = wp.Speed;
                    if (wp.HasCourse) pt.Course = wp.Course;
                    pt.Satellites = wp.Satellites;
                    // Satelites takes the qualified count and Satellites the total. The values 9
                    // and 6 from Point let the tests tell the two apart.
                    pt.Satelites = wp.QualifiedSatellites;
                    pt.Hdop = wp.Accuracy;
                    if (wp.Battery >= 0) pt.Battery = wp.Battery;
                    segment.TrackPoints.Add(pt);
                }
                track.Segments.Add(segment);
            }
            return new List<GpxObject> { metadata, track };
        }

        internal static byte[] WriteGpx(List<GpxObject> objects)
        {
            var stream = new MemoryStream();
            // The writer is disposed before ToArray so all of its output is in the stream.
            // MemoryStream.ToArray still works even if disposing the writer closed the stream.
            using (var writer = new GpxWriter(stream))
            {
                writer.WriteBody(objects);
            }
            return stream.ToArray();
        }

        private static GtDeviceMetaInfo ReadMeta(List<GpxObject> objects)
        {
            // Single throws when there is no metadata or more than one, so a lost or doubled
            // metadata entry fails the test.
            var metadata = objects.OfType<GpxMetadata>().Single();
            return GtDeviceMetaInfo.CreateFromJson(Encoding.UTF8.GetString(Convert.FromBase64String(metadata.Description)));
        }

        /// <summary>
        /// Each point has a UTC time with 250 ms, which checks that fractions of a second and the
        /// kind survive. Altitude is 35.5 plus the minute, so minute 1 gives 36.5 and the points
        /// differ.
        /// </summary>
        internal static GtWaypoint Point(int minute, double lat, GtWaypointFlag flags = GtWaypointFlag.NORMAL) =>
            new GtWaypoint(new DateTime(2026, 5, 2, 8, minute, 30, 250, DateTimeKind.Utc), lat, 13.4, 35.5 + minute)
            {
                Flags = flags, Speed = 2.5f, Course = 90, Satellites = 9, QualifiedSatellites = 6, Accuracy = 1.5f, Battery = -1,
            };

        [Fact]
        public void ExportedGpx_ReadsBackWithPointsTimesElevationAndDevice()
        {
            // The second point carries LANDMARK so that the flag has to travel through the track
            // point Type.
            var points = new[] { Point(0, 52.5), Point(1, 52.501, GtWaypointFlag.LANDMARK) };
            var meta = MetaInfo("0103-00188C123456");

            List<GpxObject> read;
            GpxAttributes attributes;
            // Attributes is read before ReadBody, which gives the header of the file.
            using (var reader = new GpxReader(new MemoryStream(WriteGpx(ExportObjects(meta, points)))))
            {
                attributes = reader.Attributes;
                read = reader.ReadBody();
            }

            Assert.Equal("1.1", attributes.Version);
            // the importers take speeds in km/h from files of this creator
            Assert.Equal("DorveTo http://www.dorveto.com/", attributes.Creator);
            Assert.Equal(meta, ReadMeta(read));
            var trkpts = read.OfType<GpxTrack>().Single().Segments.Single().TrackPoints;
            Assert.Equal(2, trkpts.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(points[i].Time, trkpts[i].Time);
                Assert.Equal(DateTimeKind.Utc, trkpts[i].Time.Value.Kind);
                Assert.Equal(points[i].Latitude, trkpts[i].Latitude);
                Assert.Equal(points[i].Longitude, trkpts[i].Longitude);
                Assert.Equal(points[i].Altitude, trkpts[i].Elevation);
                // The 2.5 that was written reads back as 9 (2.5 × 3.6). The comparison uses 6
                // decimal places to absorb floating-point rounding.
                Assert.Equal(2.5 * 3.6, trkpts[i].Speed.Value, 6);
                Assert.Equal(90, trkpts[i].Course);
                Assert.Equal(9, trkpts[i].Satellites);
                Assert.Equal(6, trkpts[i].Satelites);
                Assert.Equal(1.5, trkpts[i].Hdop);
                Assert.Equal(-1, trkpts[i].Battery);
            }
            // The flag is recovered from the point's Type: LANDMARK for the flagged point and
            // NORMAL for the plain one, with false as the second value in both cases.
            Assert.Equal((GtWaypointFlag.LANDMARK, false), AppDataModel.GetGtWaypointFlagValue(trkpts[1]));
            Assert.Equal((GtWaypointFlag.NORMAL, false), AppDataModel.GetGtWaypointFlagValue(trkpts[0]));
        }

        [Fact]
        public void GpxOfOtherWriters_GivesGpx10SpeedAndDropsUnknownElements()
        {
            // A GPX 1.0 file from another creator. Its wpt is kept and its rte is dropped, as the
            // assertion on object types shows. Its speed is taken as it stands, without the km/h
            // scaling.
            const string gpx = "<?xml version=\"1.0\"?><gpx version=\"1.0\" creator=\"x\" xmlns=\"http://www.topografix.com/GPX/1/0\">" +
                               "<wpt lat=\"1\" lon=\"2\"><name>home</name></wpt><rte><rtept lat=\"0\" lon=\"0\"/></rte>" +
                               "<trk><trkseg><trkpt lat=\"10.5\" lon=\"-3\"><time>2026-05-02T10:00:00+02:00</time><speed>4</speed></trkpt>" +
                               "</trkseg></trk></gpx>";
            using (var reader = new GpxReader(new MemoryStream(Encoding.UTF8.GetBytes(gpx))))
            {
                var read = reader.ReadBody();
                Assert.Equal(new[] { GpxObjectType.WayPoint, GpxObjectType.Track }, read.Select(o => o.ObjectType).ToArray());
                var pt = ((GpxTrack)read[1]).Segments[0].TrackPoints.Single();
                // 10:00 at +02:00 becomes 08:00 UTC, so times are normalised to UTC on read.
                Assert.Equal(new DateTime(2026, 5, 2, 8, 0, 0, DateTimeKind.Utc), pt.Time);
                Assert.Equal(4, pt.Speed);
                Assert.Null(pt.Elevation);
            }
        }

        /// <summary>
        /// A truncated document fails in the XML parser. A root other than gpx and a non-numeric
        /// latitude both come out as FormatException.
        /// </summary>
        [Theory]
        [InlineData("<gpx version=\"1.1\"><trk><trkseg><trkpt lat=\"1\" lon=\"2\">", typeof(XmlException))]  // cut short
        [InlineData("<kml><Document/></kml>", typeof(FormatException))]                                     // not GPX
        [InlineData("<gpx><trk><trkseg><trkpt lat=\"north\" lon=\"2\"/></trkseg></trk></gpx>", typeof(FormatException))]
        public void MalformedGpx_ThrowsForTheImportersToReport(string text, Type expected)
        {
            // Record.Exception returns null when nothing is thrown. IsType then fails, so the test
            // fails when no exception is thrown.
            var ex = Record.Exception(() =>
            {
                using (var reader = new GpxReader(new MemoryStream(Encoding.UTF8.GetBytes(text))))
                {
                    reader.ReadBody();
                }
            });
            // IsType demands the exact type, so a subclass of the expected exception would fail.
            Assert.IsType(expected, ex);
        }

        [Fact]
        public void Archive_WrittenAsExportGw1_ReadsBackAsImportGw1()
        {
            // as ExportGW1Status: a device list per group, a GPX per device, zipped
            var devList = new GW1DevListFile
            {
                DevBasInfoList = new List<DevBasInfo> { new DevBasInfo { AliasName = "Bike", BTAddress = "00:18:8C:12:34:56", IsPwdValid = true, PrivateToken = "t0k" } },
                DevDatInfoList = new List<DevDatInfo> { new DevDatInfo { AliasName = "Bike", BTAddress = "00:18:8C:12:34:56" } },
            };
            var meta = MetaInfo("0103-00188C123456");
            // The keys are entry paths in the zip. The same file name under "old/" checks that a
            // folder keeps its entry separate from the root one.
            var dic = new Dictionary<string, byte[]>
            {
                { "Group 1.dev", devList.WriteToMem().GetBuffer() },
                { $"{meta.DeviceID}_Bike.gpx", WriteGpx(ExportObjects(meta, new[] { Point(0, 1), Point(1, 2) }, new[] { Point(5, 3) })) },
                // a file of the same name in a folder of the archive
                { $"old/{meta.DeviceID}_Bike.gpx", WriteGpx(ExportObjects(meta, new[] { Point(9, 4) })) },
            };
            string file = Path.Combine(mFolder, "all.gw1");
            // ZipData writes every pair in the dictionary; UnzipData reads them back as a
            // dictionary keyed the same way.
            ZipHelper.ZipData(file, dic);

            // as the main window and ImportGW1Status read it
            var unzipped = ZipHelper.UnzipData(file);

            // Both key lists are sorted before comparing, because dictionary order is not
            // guaranteed.
            Assert.Equal(dic.Keys.OrderBy(k => k), unzipped.Keys.OrderBy(k => k));
            var readList = GW1DevListFile.ReadFmMem(unzipped["Group 1.dev"]);
            Assert.NotNull(readList);
            Assert.Equal("t0k", readList.DevBasInfoList.Single().PrivateToken);
            Assert.True(readList.DevBasInfoList.Single().IsPwdValid);
            Assert.Equal("00:18:8C:12:34:56", readList.DevDatInfoList.Single().BTAddress);
            using (var reader = new GpxReader(new MemoryStream(unzipped[$"{meta.DeviceID}_Bike.gpx"])))
            {
                var objs = reader.ReadBody();
                Assert.Equal(meta, ReadMeta(objs));
                // {2, 1} is the root file's two routes. The single point from the "old/" file must
                // not be merged in.
                Assert.Equal(new[] { 2, 1 }, objs.OfType<GpxTrack>().Single().Segments.Select(s => s.TrackPoints.Count));
            }
        }

        [Fact]
        public void HWAttributeFile_SavesAndReadsBackTheDeviceSettings()
        {
            var settings = new GtSettings();
            // Values are set in both features so that the round trip proves they are stored.
            settings.Feature0.LogInterval = 15;
            settings.Feature0.IsLedEnabled = true;
            settings.Feature1.SmartTracking.Velocity = 12;
            var file = new HWAttributeFile
            {
                DeviceModel = GtModel.G2S, DeviceName = "Bike", DeviceID = "0103-00188C123456",
                IsEnableDevicePwd = true, DevicePrivateToken = "t0k", HWSettings = settings,
            };
            string path = Path.Combine(mFolder, "bike.atr");

            file.Save(path);
            var read = HWAttributeFile.Read(path);

            Assert.Equal(GtModel.G2S, read.DeviceModel);
            Assert.Equal("0103-00188C123456", read.DeviceID);
            Assert.True(read.IsEnableDevicePwd);
            Assert.Equal("t0k", read.DevicePrivateToken);
            // The settings are compared as JSON text rather than as objects, so every serialised
            // field is checked.
            Assert.Equal(settings.ToJson(false), HWAttributeFile.CreateFromJson(read.DeviceAttrJson).ToJson(false));
        }
    }

    /// <summary>
    /// The settings profile; it lives under the user's application data, which the tests of the
    /// "Profile" collection point, one at a time, at their own folder.
    /// </summary>
    [Collection("Profile")]
    public class AppProfileTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "pelvevel-tests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(mFolder, true); } catch (IOException) { }
        }

        [Fact]
        public void SettingProfile_SavedOnANewMachine_ReadsBack()
        {
            // the profile lives under the user's application data, which Mono takes from XDG_CONFIG_HOME
            string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The variable is changed before any profile read, and the finally restores it, which
            // removes it again if it was unset before.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mFolder);
            try
            {
                // This check stops the test if the runtime ignores the variable, before anything
                // could be written into the real profile.
                Assert.StartsWith(mFolder, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                // On the empty folder the read still returns a profile, which is the new-machine
                // case.
                var profile = new SettingProfile().Read();
                Assert.NotNull(profile);
                profile.IsMetric = false;
                profile.MaxMemUsagePercentageForCache = 80;
                // The entry returned for the device is changed in place and saved together with
                // the profile.
                profile.GetAppDeviceInfo("0103-00188C123456").AliasName = "Bike";
                profile.Save();

                var read = new SettingProfile().Read();

                Assert.False(read.IsMetricOrDefault);
                // The value is compared as 80u because the property is unsigned.
                Assert.Equal(80u, read.MaxMemUsagePercentageForCache);
                Assert.Equal("Bike", read.GetAppDeviceInfo("0103-00188C123456", false).AliasName);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            }
        }
    }
}
