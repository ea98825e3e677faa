/*
 * The import counterpart of ExportGPSViewModel: turns the track points of parsed GPX objects into
 * waypoints of one device and stores them in the database, as a download does. Each track segment
 * becomes one new session (one stored route) after the device's last one; points without a time,
 * or later than the validation end date, are left out. Each segment is optimised as downloaded
 * routes are, so its points get their display levels (Trim), and is then written with
 * GtDbUtils.AddWaypointItems. While working it notifies ImportTrackMsgContent and ProgressValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ObreLin;
using ObreLin.Data;

using pelveVel.Model;

namespace pelveVel.ViewModel
{
    public class ImportGPXViewModel : ViewModelBase
    {
        public string ImportTrackMsgContent { get; set; }

        public double ProgressValue { get; set; }

        /// <summary>
        /// Returns the given time range widened to the stored points, and the stored points.
        /// Speeds are taken as km/h when speedKmH is set, otherwise as m/s (the GPX unit).
        /// </summary>
        public async Task<(DateTime bgn, DateTime end, List<GtWaypoint> points)> ProcessImportGPX(GtDeviceInfo devInfo,
            bool speedKmH, List<GpxObject> gpxObjList, DateTime wpBgnTime, DateTime wpEndTime, DateTime validateEndDate)
        {
            var segments = gpxObjList.OfType<GpxTrack>().SelectMany(t => t.Segments).Where(s => s.TrackPoints.Count > 0).ToList();
            var all_points = new List<GtWaypoint>();
            DateTime validateEndUtc = validateEndDate.ToUniversalTime();

            await Task.Run(() =>
            {
                using (GtDbContext dbContext = GtDbManager.Instance.NewDbContext)
                {
                    long session = GtDbUtils.GetMaxSessionID(dbContext, devInfo.RowID);
                    int idx = 0;
                    foreach (GpxTrackSegment segment in segments)
                    {
                        var wpoint_list = new List<GtWaypoint>();
                        GtWaypoint prev = null;
                        ++session;
                        foreach (GpxTrackPoint pt in segment.TrackPoints)
                        {
                            if (!pt.Time.HasValue || pt.Time.Value.ToUniversalTime() > validateEndUtc)
                                continue;

                            double? speed = speedKmH ? pt.Speed / 3.6 : pt.Speed;
                            var wp = new GtWaypoint(pt.Time.Value, pt.Latitude, pt.Longitude, 0)
                            {
                                DevRowID = devInfo.RowID,
                                SessionID = session,
                                Flags = AppDataModel.GetGtWaypointFlagValue(pt).Item1,
                                Altitude = pt.Elevation,
                                Speed = (float?)speed,
                                Course = (float?)pt.Course,
                                Distance = prev != null ? GtLocationUtils.Distance(prev.Latitude, prev.Longitude, pt.Latitude, pt.Longitude) : 0,
                                Accuracy = (float)pt.Hdop,
                                Satellites = (short)pt.Satellites,
                                QualifiedSatellites = (short)pt.Satelites,
                                Battery = (short)pt.Battery,
                            };
                            wpoint_list.Add(wp);
                            prev = wp;
                        }

                        if (wpoint_list.Count > 0)
                        {
                            // The optimisation may append a helper point to a one-point list: it
                            // works on a copy, and only the levels it sets reach the stored points.
                            int opt_count = 0;
                            AppDataModel.OptimizeWaypoint(new List<GtWaypoint>(wpoint_list), true, ref opt_count);
                            GtDbUtils.AddWaypointItems(dbContext, wpoint_list, true);
                            all_points.AddRange(wpoint_list);

                            ImportTrackMsgContent = string.Format("{0}~{1} ({2}/{3})",
                                wpoint_list[0].Time.ToLocalTime().ToString("yyyy MM/dd HH:mm"),
                                wpoint_list[wpoint_list.Count - 1].Time.ToLocalTime().ToString("HH:mm"), idx + 1, segments.Count);
                            InvokePropertyChanged("ImportTrackMsgContent");
                        }
                        ProgressValue = 100.0 * ++idx / segments.Count;
                        InvokePropertyChanged("ProgressValue");
                    }
                }
            });

            Log.DebugFormat(TAG, "ProcessImportGPX: {0} points of {1} segments for {2}", all_points.Count, segments.Count, devInfo.DeviceID);
            foreach (GtWaypoint wp in all_points)
            {
                if (wpBgnTime > wp.Time) wpBgnTime = wp.Time;
                if (wpEndTime < wp.Time) wpEndTime = wp.Time;
            }
            ProgressValue = 100;
            InvokePropertyChanged("ProgressValue");
            return (wpBgnTime, wpEndTime, all_points);
        }
    }
}
