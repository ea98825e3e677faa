/*
 * Collects stored waypoints for a set of routes and shapes them in one of two ways: GPX objects (a
 * metadata block carrying Base64-encoded device details, then one track holding a segment per
 * stored route) or a single flat waypoint list in route start-time order. Both paths open a new
 * database context, ask for each selected route's stored routes within its time range, and page
 * through each route's waypoints in batches of 90000. While working they notify
 * ExportTrackMsgContent and ProgressValue so a bound view can show which route is being read, and
 * TaskFinish sets the final state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading.Tasks;
using System.Deployment.Application;
using System.ComponentModel;

using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using ObreLin.Utilities;

using pelveVel.Model;

namespace pelveVel.ViewModel
{
    /******************************************************************/
    /*                         ExportGPSViewModel                     */
    /******************************************************************/
    class ExportGPSViewModel : ViewModelBase
    {
        private static SettingProfile AppSettingProfile = ((App)App.Current).AppSettingProfile;

        /// <summary>
        /// Progress share spent per stored route: maxProgress divided by the selected route count,
        /// then by that selected route's stored route count.
        /// It is set by both Get methods and spread evenly over waypoints in _AddDataToSegment.
        /// Example: maxProgress 90 with 3 routes gives 30.
        /// </summary>
        private double dProgressVal;

        /// <summary>
        /// Starts with no progress and the completion flag cleared, so a newly bound view shows an
        /// empty, unfinished state.
        /// </summary>
        public ExportGPSViewModel() 
        {
            ProgressValue = 0;
            IsProcessComplete = false;
        }
        
        /// <summary>
        /// These auto-properties raise no notification themselves, so every setter site follows up
        /// with InvokePropertyChanged, as TaskFinish and the export loops do.
        /// </summary>
        public bool IsProcessComplete { get; set; }

        public string ExportTrackMsgContent { get; set; }
        
        public double ProgressValue { get; set; }

        /// <summary>
        /// Header width chosen by the current UI culture's LCID; any culture not listed, en_US
        /// included, gets 170.
        /// </summary>
        public double ExportGPSHeadWidth
        {
            get
            {
                switch (((App)App.Current).Culture.LCID)
                {
                    case 0x0000040c: return 270;    // fr_FR
                    case 0x00000407: return 210;    // de_DE
                    case 0x00000411: return 220;    // ja_JP
                    case 0x00000404: return 170;    // zh_TW
                    case 0x00000409:                // en_US
                    default: return 170;
                }
            }
        }
        /// <summary>
        /// Ends an export by forcing progress to 100, however far the per-point increments reached,
        /// and setting the outcome flag, announcing each change so the view updates.
        /// </summary>
        public void TaskFinish(bool bComplete)
        {
            ProgressValue = 100;
            InvokePropertyChanged("ProgressValue");

            IsProcessComplete = bComplete;
            InvokePropertyChanged("IsProcessComplete");
        }

        /// <summary>
        /// route_item only selects the device whose details fill the metadata; the routes read come
        /// from exportRoutes, and each looks up its own device. Returns null when route_item's
        /// device node is not found, otherwise a list with the metadata first and the track second.
        /// </summary>
        public async Task<List<GpxObject>> GetAllGpxObjListForRoutes(RouteListViewDataItem route_item,
            List<RouteListViewDataItem> exportRoutes, double maxProgress)
        {
            // Progress restarts at zero on each call, but no notification goes out until the first
            // waypoint is added.
            ProgressValue = 0;
            List<GpxObject> gpxExportObjList = null;
            var device_node = MainWndViewModel.GetDeviceNodeByDeviceID(route_item.DeviceID);
            if (device_node != null)
            {
                Log.DebugFormat("DEV", "device_id: {0}", route_item.DeviceID);
                gpxExportObjList = new List<GpxObject>();
                GpxMetadata gpx_metadata = new GpxMetadata();

                GtDeviceMetaInfo gpx_dev_info = new GtDeviceMetaInfo();
                gpx_dev_info.Manufacturer = device_node.DevInfo.Manufacturer;
                gpx_dev_info.Model = device_node.DevInfo.Model;
                gpx_dev_info.DeviceID = device_node.DevInfo.DeviceID;
                gpx_dev_info.Name = device_node.DevInfo.Name;
                gpx_dev_info.Alias = device_node.DevInfo.Alias;
                gpx_dev_info.SerialNumber = device_node.DevInfo.SerialNumber;
                gpx_dev_info.HWVersion = device_node.DevInfo.HardwareVersion;
                gpx_dev_info.FWVersion = device_node.DevInfo.FirmwareVersion;

                // ApplicationDeployment.CurrentDeployment throws InvalidDeploymentException when
                // the app is not running as a ClickOnce deployment, so the software version falls
                // back to fixed text.
                try
                {
                    gpx_dev_info.SWVersion = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
                }
                catch (InvalidDeploymentException deploy_ex)
                {
                    gpx_dev_info.SWVersion = "not installed";
                }

                gpx_dev_info.Description = device_node.DevInfo.Description;

                // describe the CLASS-OBJ as a string
                string s1 = gpx_dev_info.ToString();
                Log.DebugFormat("DEV", "dev_meta_info (JASON):\n###\n--> {0}\n---", s1);

                // encode the string with ENCODE_BASE64
                byte[] s1_bytes = System.Text.Encoding.UTF8.GetBytes(s1);
                // Stored as Base64 of the UTF-8 bytes, so any characters in the device-info text
                // travel through the GPX description as plain ASCII.
                string s1_enc = System.Convert.ToBase64String(s1_bytes, 0, s1_bytes.Length);
                Log.DebugFormat("DEV", "dev_meta_info (ENCODE):\n---\n--> {0}\n###", s1_enc);

                // decode the string with DECODE_BASE64
                try
                {
                    Log.DebugFormat("DEV", "dev_meta_info (DECODE):\n===\n--> {0}", s1_enc);
                        byte[] s2_bytes = System.Convert.FromBase64String(s1_enc);
                        string s2 = System.Text.Encoding.UTF8.GetString(s2_bytes);
                        Log.DebugFormat("DEV", "dev_meta_info (JASON):\n---\n--> {0}\n===", s2);

                        // revert the original class-object
                        GtDeviceMetaInfo info = GtDeviceMetaInfo.CreateFromJson(s2);
                    }
                    catch
                    {
                        Log.DebugFormat("DEV", "dev_meta_info (JASON):\n---\n--> ERROR\n===");
                    }

                // The metadata description carries the encoded form, not the plain string.
                gpx_metadata.Description = s1_enc;

                gpxExportObjList.Add(gpx_metadata);

                GpxTrack gpx_track = new GpxTrack();

                // One context serves every query in the loop below and is disposed once after it.
                GtDbContext _dbContext = GtDbManager.Instance.NewDbContext;

                int nRouteCount = 0;
                int nNewRouteCount = 0;
                // Zero routes give 100; otherwise maxProgress is split evenly. Example:
                // maxProgress 100 with 4 routes gives 25, shared among that route's stored route
                // rows passed to _AddDataToSegment.
                dProgressVal = (exportRoutes.Count == 0) ? 100 : maxProgress / exportRoutes.Count;

                // idx numbers the stored routes that produced points for the "n/total" message,
                // and szTimeTag keeps the last such route's span for the closing message.
                int idx = 1;
                string szTimeTag = "";
                try
                {
                foreach (RouteListViewDataItem route_item_tmp in exportRoutes)
                {
                    Log.DebugFormat("DEV", "EXPORT_GPX-route_item:  {0}~{1}", route_item_tmp.StartTime, route_item_tmp.EndTime);
                    Log.DebugFormat("DEV", "           cache_id:    {0}", RouteCacheDataItem.GetCacheID(route_item_tmp));

                    List<GtWaypoint> wpoint_list = null;
                    Log.DebugFormat("DEV", "DOWNLOAD DATA's time_range:  {0}~{1}", route_item_tmp.StartTime.ToLocalTime(), route_item_tmp.EndTime.ToLocalTime());
                    // The device is looked up per route, so routes from several devices can be
                    // mixed. A route whose device is not in the database is skipped without a
                    // message update.
                    GtDeviceInfo dev_info = GtDbUtils.GetDeviceItem(route_item_tmp.DeviceID);
                    if (dev_info != null)
                    {
                        Log.DebugFormat("DEV", "    >>> CALL GetRoutesAsync() {0} (RAW_ID:{1}) >>>", route_item_tmp.DeviceName, dev_info.RowID);
                        // Asks for that device's stored routes within the selected route's start
                        // and end times, limited to the app's waypoint level range.
                        List<GtRoute> route_rows = await GtDbUtils.GetRoutesAsync(_dbContext,
                            GtDbUtils.DateGroup.DAY, dev_info.RowID,
                            new Range<DateTime>(route_item_tmp.StartTime, route_item_tmp.EndTime),
                            new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL));
                        foreach (GtRoute row in route_rows)
                        {
                            wpoint_list = new List<GtWaypoint>();
                            dProgressVal = maxProgress / exportRoutes.Count / route_rows.Count;
                            // RowID is the paging cursor. It is 0 for the first page, then each
                            // call's returned value is passed back so the next page continues
                            // after it.
                            long RowID = 0;
                            (long, List<GtWaypoint>) result;
                            // A full page of 90000 means more may follow, so the loop stops at the
                            // first short page. Example: 200000 points arrive as 90000, 90000 and
                            // 20000, and exactly 180000 takes a third, empty request.
                            do
                            {
                                result = await GtDbUtils.GetRouteWaypointsAsync(_dbContext, row,
                                new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL),
                                true, true, RowID, 90000);
                                Log.DebugFormat("DEV", "");
                                Log.DebugFormat("DEV", "==> ROUTE's time_range:  {0}~{1} (wp_count: {2})", row.StartTime.ToLocalTime(), row.EndTime.ToLocalTime(), result.Item2.Count);
                                wpoint_list.AddRange(result.Item2);
                                RowID = result.Item1;

                            } while (result.Item2.Count >= 90000);

                            if (wpoint_list.Count > 0)
                            {
                                // Tag shows year, month/day and time of the first point, and only
                                // the time of the last point.
                                szTimeTag = string.Format("{0}~{1}",
                                    wpoint_list[0].FixedLocalTime.ToString("yyyy MM/dd HH:mm"),
                                    wpoint_list[wpoint_list.Count - 1].FixedLocalTime.ToString("HH:mm"));
                                // idx advances once per stored route that had points.
                                ExportTrackMsgContent = string.Format("{0} ({1}/{2})", szTimeTag, idx++, exportRoutes.Count);
                                InvokePropertyChanged("ExportTrackMsgContent");
                            }
                            // Also called for an empty list; _AddDataToSegment then adds no
                            // segment and spends no progress.
                            _AddDataToSegment(wpoint_list, ref gpx_track, ref nRouteCount, ref nNewRouteCount);
                        }
                        Log.DebugFormat("DEV", "    <<< CALL GetRoutesAsync() {0} (RAW_ID:{1}) <<<", route_item_tmp.DeviceName, dev_info.RowID);
                        wpoint_list = null;
                    }
                }
                Log.DebugFormat("DEV", "==> route_data.Count: {0}", nNewRouteCount);
                }
                finally
                {
                    _dbContext.Dispose();
                }

                // Closing message repeats the total on both sides ({1}/{1}) so it reads as
                // complete, with the last route's tag, which is empty if no route produced points.
                ExportTrackMsgContent = string.Format("{0} ({1}/{1})", szTimeTag, exportRoutes.Count);
                InvokePropertyChanged("ExportTrackMsgContent");

                // Added after the metadata, giving the order metadata then track.
                gpxExportObjList.Add(gpx_track);
            }
            return gpxExportObjList;
        }

        /// <summary>
        /// Returns null for an empty route list, otherwise every point of every stored route,
        /// ordered by the selected routes' start times. The caller's list is sorted in place, so
        /// the caller sees exportRoutes reordered.
        /// </summary>
        public async Task<List<GtWaypoint>> GetAllWptListForRoutes(
            List<RouteListViewDataItem> exportRoutes, double maxProgress)
        {
            ProgressValue = 0;
            List<GtWaypoint> wptExportObjList = null;
            // Returns before a context is opened, so nothing needs disposing.
            if (exportRoutes.Count == 0)
                return wptExportObjList;

            GtDbContext _dbContext = GtDbManager.Instance.NewDbContext;
            wptExportObjList = new List<GtWaypoint>();

            dProgressVal = (exportRoutes.Count == 0) ? 100 : maxProgress / exportRoutes.Count;

            int idx = 1;
            string szTimeTag = "";
            foreach (RouteListViewDataItem route_item_tmp in exportRoutes)
            {
                Log.DebugFormat("DEV", "ORG-route_item:  {0}~{1}", route_item_tmp.StartTime, route_item_tmp.EndTime);
            }
            // Sorting by StartTime puts the output in time order across routes. List.Sort is not
            // stable, so routes with equal start times may come out in either order.
            exportRoutes.Sort((x, y) => x.StartTime.CompareTo(y.StartTime));
            foreach (RouteListViewDataItem route_item_tmp in exportRoutes)
            {
                Log.DebugFormat("DEV", "RES-route_item:  {0}~{1}", route_item_tmp.StartTime, route_item_tmp.EndTime);
            }

            try
            {
            foreach (RouteListViewDataItem route_item_tmp in exportRoutes)
            {
                Log.DebugFormat("DEV", "EXPORT_CSV-route_item:  {0}~{1}", route_item_tmp.StartTime, route_item_tmp.EndTime);
                Log.DebugFormat("DEV", "           cache_id:    {0}", RouteCacheDataItem.GetCacheID(route_item_tmp));

                List<GtWaypoint> wpoint_list = null;
                Log.DebugFormat("DEV", "DOWNLOAD DATA's time_range:  {0}~{1}", route_item_tmp.StartTime.ToLocalTime(), route_item_tmp.EndTime.ToLocalTime());
                GtDeviceInfo dev_info = GtDbUtils.GetDeviceItem(route_item_tmp.DeviceID);
                if (dev_info != null)
                {
                    Log.DebugFormat("DEV", "    >>> CALL GetRoutesAsync() {0} (RAW_ID:{1}) >>>", route_item_tmp.DeviceName, dev_info.RowID);
                    List<GtRoute> route_rows = await GtDbUtils.GetRoutesAsync(_dbContext,
                        GtDbUtils.DateGroup.DAY, dev_info.RowID,
                        new Range<DateTime>(route_item_tmp.StartTime, route_item_tmp.EndTime),
                        new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL));
                    foreach (GtRoute row in route_rows)
                    {
                        wpoint_list = new List<GtWaypoint>();
                        long RowID = 0;
                        (long, List<GtWaypoint>) result;
                        do
                        {
                            result = await GtDbUtils.GetRouteWaypointsAsync(_dbContext, row,
                            new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL),
                            true, true, RowID, 90000);
                            Log.DebugFormat("DEV", "");
                            Log.DebugFormat("DEV", "==> ROUTE's time_range:  {0}~{1} (wp_count: {2})", row.StartTime.ToLocalTime(), row.EndTime.ToLocalTime(), result.Item2.Count);
                            wpoint_list.AddRange(result.Item2);
                            RowID = result.Item1;

                        } while (result.Item2.Count >= 90000);

                        if (wpoint_list.Count > 0)
                        {
                            szTimeTag = string.Format("{0}~{1}",
                                wpoint_list[0].FixedLocalTime.ToString("yyyy MM/dd HH:mm"),
                                wpoint_list[wpoint_list.Count - 1].FixedLocalTime.ToString("HH:mm"));

                            ExportTrackMsgContent = string.Format("{0} ({1}/{2})", szTimeTag, idx++, exportRoutes.Count);
                            InvokePropertyChanged("ExportTrackMsgContent");

                            // Only non-empty routes are appended, and nothing marks where one
                            // route's points end and the next begin.
                            wptExportObjList.AddRange(wpoint_list);
                        }
                    }

                    Log.DebugFormat("DEV", "    <<< CALL GetRoutesAsync() {0} (RAW_ID:{1}) <<<", route_item_tmp.DeviceName, dev_info.RowID);
                    wpoint_list = null;
                }
            }
            }
            finally
            {
                _dbContext.Dispose();
            }

            ExportTrackMsgContent = string.Format("{0} ({1}/{1})", szTimeTag, exportRoutes.Count);
            InvokePropertyChanged("ExportTrackMsgContent");
            return wptExportObjList;
        }

        /// <summary>
        /// Turns one stored route's waypoints into one GPX segment appended to gpxTrack, spending
        /// dProgressVal evenly over its points. nNewRouteCount counts segments added; nRouteCount
        /// counts points whose flag lookup reports true. An empty list changes nothing.
        /// </summary>
        private void _AddDataToSegment(List<GtWaypoint> wpoint_list,
            ref GpxTrack gpxTrack, ref int nRouteCount, ref int nNewRouteCount)
        {
            if (wpoint_list.Count > 0)
            {
                // Example: dProgressVal 25 over 500 points adds 0.05 per point, so the segment
                // adds 25 in total, up to floating-point rounding.
                double dProgressVal_perWp = dProgressVal / wpoint_list.Count;
                GpxTrackSegment gpxSegment = new GpxTrackSegment();
                nNewRouteCount++;
                foreach (var wp_tmp in wpoint_list)
                {
                    GpxTrackPoint gpxTrackPt = new GpxTrackPoint();

                    // Only flagged points get a Type, and the lookup's second value decides
                    // whether the point counts toward nRouteCount.
                    if (wp_tmp.Flags != GtWaypointFlag.NORMAL)
                    {
                        (string, bool) flagType = AppDataModel.GetGtWaypointFlagType(wp_tmp);
                        gpxTrackPt.Type = flagType.Item1;
                        if (flagType.Item2)
                            nRouteCount++;
                    }

                    gpxTrackPt.Latitude = wp_tmp.Latitude;
                    gpxTrackPt.Longitude = wp_tmp.Longitude;
                    gpxTrackPt.Time = wp_tmp.Time;
                    // Optional fields are set only when the waypoint reports having them, so
                    // missing values keep the GPX point's defaults.
                    if (wp_tmp.HasAltitude)
                        gpxTrackPt.Elevation = wp_tmp.Altitude;
                    if (wp_tmp.HasSpeed)
                        gpxTrackPt.Speed = wp_tmp.Speed;
                    if (wp_tmp.HasCourse)
                        gpxTrackPt.Course = wp_tmp.Course;
                    gpxTrackPt.Satellites = wp_tmp.Satellites;
                    // Satellites takes the total count, while the separate Satelites property
                    // takes the qualified count.
                    gpxTrackPt.Satelites = wp_tmp.QualifiedSatellites;
                    gpxTrackPt.Hdop = wp_tmp.Accuracy;
                    // A negative battery value is left out.
                    if (wp_tmp.Battery >= 0)
                        gpxTrackPt.Battery = wp_tmp.Battery;
                    gpxSegment.TrackPoints.Add(gpxTrackPt);

                    // Notifies once per waypoint, keeping a bound progress bar moving point by
                    // point.
                    ProgressValue += dProgressVal_perWp;
                    InvokePropertyChanged("ProgressValue");
                }
                gpxTrack.Segments.Add(gpxSegment);
                Log.DebugFormat("DEV", "gpxTrack.Segments.Count: {0} - {1}", gpxTrack.Segments.Count, gpxSegment.TrackPoints.Count);
            }
        }

    } // end of class ExportGPSViewModel


} // end of namespace pelveVel.ViewModel
