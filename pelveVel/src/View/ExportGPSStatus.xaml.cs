/*
 * Runs one export of recorded GPS data as soon as the window loads, writing either a GPX document
 * or a CSV table of waypoints. The caller must set exportRoutes, data_fmt and outFilePath before
 * the window is shown, because OnLoaded reads them straight away. The OK button stays disabled
 * while the asynchronous export runs, and Window_Closing uses that same button state to refuse
 * closing, so the window cannot be dismissed mid-export. A failure in either format ends in a
 * single error message box, after which the view model is told the task is finished and OK is
 * enabled again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using pelveVel.Model;
using pelveVel.Utils;
using pelveVel.ViewModel;

namespace pelveVel.View
{
    /// <summary>
    /// Export GPS data to file status.
    /// </summary>
    public partial class ExportGPSStatus : Window
    {
        /// <summary>
        /// Casts the DataContext set in the constructor; if DataContext were replaced with another
        /// type, every use of this property would throw InvalidCastException.
        /// </summary>
        private new ExportGPSViewModel ViewModel
        {
            get { return (ExportGPSViewModel)this.DataContext; }
        }

        /// <summary>
        /// The first entry is the reference route for GPX and supplies the device for CSV, so the
        /// list must be non-empty or the indexing in OnLoaded throws into its error handler.
        /// </summary>
        public List<RouteListViewDataItem> exportRoutes;

        /// <summary>
        /// Chooses the branch in OnLoaded: GPX_FMT writes GPX, and any other value writes CSV.
        /// </summary>
        public EXPORT_DATA_FMT data_fmt = EXPORT_DATA_FMT.GPX_FMT;
        /// <summary>
        /// Full destination path; the text after its last backslash is shown as the file name.
        /// </summary>
        public string outFilePath = "";

        /// <summary>
        /// Initializes a new instance of the ExportGPSStatus class.
        /// </summary>
        public ExportGPSStatus()
        {
            this.InitializeComponent();
            DataContext = new ExportGPSViewModel();
            // Export starts from Loaded rather than from the constructor, so the public fields
            // assigned after construction are already in place.
            Loaded += this.OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Cursor orgCursor = this.Cursor;
            this.Cursor = Cursors.Wait;

            this.ResizeMode = ResizeMode.NoResize;
            // Disabling OK also blocks closing through Window_Closing until the export ends.
            OkBtn.IsEnabled = false;

            // Takes the part after the last backslash by reversing, splitting and reversing back:
            // C:\data\trip.gpx reverses to xpg.pirt\atad\:C, the first piece is xpg.pirt, and that
            // reverses to trip.gpx; a path with no backslash is shown whole.
            char[] charArray = this.outFilePath.ToCharArray();
            Array.Reverse(charArray);
            string reverseStr = new string(charArray);
            char[] charArrayR = reverseStr.Split('\\')[0].ToCharArray();
            Array.Reverse(charArrayR);

            ExportFileName.Text = new string(charArrayR);
            string title = App.L10String("menuExportToFile");

            try
            {
                if (this.data_fmt == EXPORT_DATA_FMT.GPX_FMT)
                {
                    RouteListViewDataItem item = this.exportRoutes[0];
                    // A null result writes no file and is not reported as an error.
                    List<GpxObject> gpx_osb_list = await this.ViewModel.GetAllGpxObjListForRoutes(item, this.exportRoutes, 90.0);

                    if (gpx_osb_list != null)
                    {
                        try
                        {
                            // FileMode.Create truncates any existing file at this path.
                            System.IO.FileStream fileStream = new System.IO.FileStream(this.outFilePath, System.IO.FileMode.Create);
                            using (GpxWriter txt = new GpxWriter(fileStream))
                            {
                                txt.WriteBody(gpx_osb_list);
                            }
                            fileStream.Close();
                        }
                        catch (Exception evt)
                        {
                            Log.DebugFormat("MILO", "--> @@@ prepare GPX FileStream Error ... \"{0}\" @@@", evt.Message);
                            // Rethrowing hands the failure to the outer catch, which shows it to
                            // the user after it is logged here.
                            throw;
                        }
                    }
                }
                else
                {
                    //
                    // DATA: GPS device CSV file
                    //
                    RouteListViewDataItem item = this.exportRoutes[0];
                    // The column layout is decided once, from the first route's device; a null
                    // node makes the model checks below throw into the outer catch.
                    TreeDataNodeItem devNode = MainWndViewModel.GetDeviceNodeByDeviceID(item.DeviceID);
                    Log.DebugFormat("MILO", "device_id: {0}", item.DeviceID);

                    // GS01A, GS35A, GS31A and GS63StarMini get HDOP as the accuracy column, and
                    // all other models get EHPE.
                    bool isGPSTracker =
                        ((devNode.DevInfo.Model == GtModel.GS01A) ||
                         (devNode.DevInfo.Model == GtModel.GS35A) ||
                         (devNode.DevInfo.Model == GtModel.GS31A) ||
                         (devNode.DevInfo.Model == GtModel.GS63StarMini));

                    // Only GS31A and GS63StarMini add a Battery column, and each row below appends
                    // that field under the same flag so rows match the header.
                    bool IsG2S_G6S =
                        ((devNode.DevInfo.Model == GtModel.GS31A) ||
                         (devNode.DevInfo.Model == GtModel.GS63StarMini));

                    int nRouteCount = 0;
                    var csvLine = new System.Text.StringBuilder();
                    // UTF8Encoding(false) writes no byte-order mark, and append: false replaces
                    // any existing file.
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(this.outFilePath, append: false,
                               encoding: new System.Text.UTF8Encoding(false)))
                    {
                        // Selects metric or imperial unit labels in the header.
                        bool IsMetric = App.Current.AppSettingProfile.IsMetricOrDefault;
                        string CSVColumnHeader;

                        if (isGPSTracker)
                        {
                            if (IsG2S_G6S)
                            {
                                CSVColumnHeader = IsMetric
                                    ? "Time,Region,Local Time,Latitude,Longitude,Altitude(m),Speed(km/h),Course,Distance(m),Visible Satellites,Satellites(CN>22),HDOP,Battery(%)"
                                    : "Time,Region,Local Time,Latitude,Longitude,Altitude(ft),Speed(mph),Course,Distance(ft),Visible Satellites,Satellites(CN>22),HDOP,Battery(%)";
                            }
                            else
                            {
                                CSVColumnHeader = IsMetric
                                    ? "Time,Region,Local Time,Latitude,Longitude,Altitude(m),Speed(km/h),Course,Distance(m),Visible Satellites,Satellites(CN>22),HDOP"
                                    : "Time,Region,Local Time,Latitude,Longitude,Altitude(ft),Speed(mph),Course,Distance(ft),Visible Satellites,Satellites(CN>22),HDOP";
                            }
                        }
                        else
                        {
                            CSVColumnHeader = IsMetric
                                ? "Time,Region,Local Time,Latitude,Longitude,Altitude(m),Speed(km/h),Course,Distance(m),Visible Satellites,Satellites(CN>22),EHPE"
                                : "Time,Region,Local Time,Latitude,Longitude,Altitude(ft),Speed(mph),Course,Distance(ft),Visible Satellites,Satellites(CN>22),EHPE";
                        }
                        writer.WriteLine(CSVColumnHeader);

                        // A null list leaves a file that holds only the header line.
                        var waypoints = await this.ViewModel.GetAllWptListForRoutes(this.exportRoutes, 90.0);
                        if (waypoints != null)
                        {
                            // Seeding with the first waypoint means the first row's distance is
                            // measured from that waypoint to itself.
                            GtWaypoint prior_wpt = waypoints.Count > 0 ? waypoints.First() : null;
                            foreach (GtWaypoint wpt in waypoints)
                            {
                                if ((wpt.Flags != GtWaypointFlag.NORMAL) &&
                                    AppDataModel.GetGtWaypointFlagType(wpt).Item2)
                                {
                                    nRouteCount++;
                                }

                                // The format wraps the time so that the CSV field unquotes to
                                // ="<time>", which makes spreadsheets keep the ISO 8601 text
                                // instead of reformatting it.
                                csvLine.Append(string.Format("\"=\"\"{0}\"\"\"",
                                    AppUtils.ToTimeString(wpt.Time, AppUtils.TimeFormat.ISO8601))).Append(',');
                                // An empty zone still emits the separator below, so every row
                                // keeps the same column count.
                                if (!String.IsNullOrEmpty(wpt.TimezoneID))
                                {
                                    csvLine.Append(wpt.TimezoneID);
                                }
                                csvLine.Append(',');
                                csvLine.Append(string.Format("\"=\"\"{0}\"\"\"",
                                    AppUtils.ToTimeString(wpt.FixedLocalTime, AppUtils.TimeFormat.ISO8601_OFFSET))).Append(',');
                                // Invariant culture forces a '.' decimal point, because a comma
                                // decimal separator from the user's locale would split the value
                                // across two columns.
                                csvLine.Append(wpt.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                                csvLine.Append(wpt.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                                // A missing altitude, speed or course leaves an empty field
                                // between commas rather than dropping the column.
                                if (wpt.HasAltitude)
                                {
                                    csvLine.Append(AppUtils.ToDistanceString(wpt.Altitude.Value, AppUtils.UnitSuffix.NONE, "#0.##", true, "#0.## ", false));
                                }
                                csvLine.Append(',');
                                if (wpt.HasSpeed)
                                {
                                    csvLine.Append(AppUtils.ToSpeedString(wpt.Speed.Value, AppUtils.UnitSuffix.NONE, "#0.##", false));
                                }
                                csvLine.Append(',');
                                if (wpt.HasCourse)
                                {
                                    csvLine.Append(wpt.Course.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                }
                                csvLine.Append(',');
                                if (wpt.Distance.HasValue)
                                {
                                    // The value comes from the previous waypoint's coordinates,
                                    // not from wpt.Distance, whose presence only decides whether
                                    // the field is filled; the result is multiplied by 1000 before
                                    // formatting.
                                    double _m = GpxPoint.GetDistance(prior_wpt.Latitude, prior_wpt.Longitude, wpt.Latitude, wpt.Longitude) * 1000.0;
                                    csvLine.Append(AppUtils.ToDistanceString(_m, AppUtils.UnitSuffix.NONE, "#0.##", true, "#0.## ", false));
                                }
                                csvLine.Append(',');
                                csvLine.Append(wpt.Satellites).Append(',');
                                csvLine.Append(wpt.QualifiedSatellites).Append(',');
                                // This column holds HDOP or EHPE, matching the header chosen
                                // above.
                                csvLine.Append(wpt.Accuracy.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                if (IsG2S_G6S)
                                {
                                    csvLine.Append(',');
                                    // A negative battery value leaves the field empty.
                                    if (wpt.Battery >= 0) csvLine.Append(wpt.Battery);
                                }

                                writer.WriteLine(csvLine.ToString());
                                // The same builder is reused for every row, so it must be cleared
                                // after each write.
                                csvLine.Clear();
                                // Becomes the reference point for the next row's distance.
                                prior_wpt = wpt;
                            }
                        }
                    }
                }
            }
            catch (Exception evt)
            {
                // Shows the path and the exception's HResult, then execution continues to finish
                // the task and re-enable OK.
                MessageBox.Show(
                    string.Format(App.L10String("msgGPSFileProcessError"), this.outFilePath, evt.HResult),
                    title, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Runs after success and after a caught failure, so OK and the cursor return either
            // way.
            ViewModel.TaskFinish(true);
            OkBtn.IsEnabled = true;
            this.Cursor = orgCursor;
        }

        /// <summary>
        /// OnWindowClosing Event Handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Cancel Event Handler</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while OK is disabled, which is the whole time OnLoaded's export
            // is running.
            e.Cancel = !OkBtn.IsEnabled;
        }

        /// <summary>
        /// OnClick Event Handler: Ok button
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">RoutedEvent</param>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("MILO", "[ACTION] --> ExportGPXStatus::OnOkClick()");

            // Close passes Window_Closing, because OK is enabled by the time it can be clicked.
            this.Close();
        }
    }
}
