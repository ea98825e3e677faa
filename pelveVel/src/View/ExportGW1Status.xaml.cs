/*
 * Builds one zip archive as soon as the window loads. Group nodes add their device-list files and
 * device nodes add one GPX file each, built from routes between queryBgnTime and queryEndTime. All
 * entries collect in an in-memory dictionary from entry name to bytes, and ZipHelper.ZipData
 * writes that dictionary to exportFileName at the end. The caller sets the public fields before
 * showing the window. OK stays disabled during the run and Window_Closing refuses to close while
 * it is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using pelveVel.Model;
using pelveVel.ViewModel;

using ObreLin;
using ObreLin.Data;

namespace pelveVel.View
{
    /// <summary>
    /// Export GPX data to zip file status.
    /// </summary>
    public partial class ExportGW1Status : Window
    {
        /// <summary>
        /// Casts the DataContext assigned in the constructor.
        /// </summary>
        private new ExportGPSViewModel ViewModel
        {
            get { return (ExportGPSViewModel)this.DataContext; }
        }

        /// <summary>
        /// Time window for the database route query, and for the fallback route used when a device
        /// has no routes.
        /// </summary>
        public DateTime queryBgnTime;
        public DateTime queryEndTime;

        /// <summary>
        /// From group_list only GROUP nodes are exported, and from device_list only DEVICE nodes
        /// that have DevInfo.
        /// </summary>
        public List<TreeDataNodeItem> group_list = new List<TreeDataNodeItem>();
        public List<TreeDataNodeItem> device_list = new List<TreeDataNodeItem>();

        /// <summary>
        /// Full path of the zip to create; its last backslash-separated segment is displayed as the
        /// name.
        /// </summary>
        public string exportFileName;

        private static SettingProfile AppSettingProfile = ((App)Application.Current).AppSettingProfile;

        /// <summary>
        /// Initializes a new instance of the ExportGW1Status class.
        /// </summary>
        public ExportGW1Status()
        {
            this.InitializeComponent();
            DataContext = new ExportGPSViewModel();
            Loaded += this.OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Cursor orgCursor = this.Cursor;
            this.Cursor = Cursors.Wait;

            this.ResizeMode = ResizeMode.NoResize;
            OkBtn.IsEnabled = false;

            Log.DebugFormat("MILO", "##### >>>");

            // Same reverse, split and reverse step: D:\out\all.zip yields all.zip.
            char[] charArray = this.exportFileName.ToCharArray();
            Array.Reverse(charArray);
            string reverseStr = new string(charArray);
            char[] charArrayR = reverseStr.Split('\\')[0].ToCharArray();
            Array.Reverse(charArrayR);

            ExportGW1FileName.Text = new string(charArrayR);

            // Maps zip entry names to file contents; Add throws on a repeated name, so two groups
            // with the same NodeName cannot both be added.
            Dictionary<string, byte[]> dic = new Dictionary<string, byte[]>();

            // GPS device list
            foreach (TreeDataNodeItem dev_list in this.group_list) {
                if (dev_list.NodeType == NODE_TYPE.GROUP)
                {
                    string group_name = string.Format("{0}.dev", dev_list.NodeName);

                    #region >>> get device list (file stream) >>>

                        (var dtFile, string devFileMD5) = MainWindow._GetDevListFileInfo(dev_list);

                        // The device-list file is serialized to memory and copied out as bytes for
                        // the archive.
                        var fs = dtFile.WriteToMem();
                        dic.Add(group_name, fs.ToArray());

                    #endregion <<< get device list (file stream) <<<

                }
            }


            // One database context serves the route query of every device and is disposed in the
            // finally block.
            var _dbContext = GtDbManager.Instance.NewDbContext;
            try {

            // GPS device list
            string szMsgDev = "";
            int nTotalDev = device_list.Count;
            // i advances for every node in device_list, including skipped ones, so progress is
            // numbered against the full list count.
            int i = 0;
            foreach (TreeDataNodeItem dev_item in this.device_list)
            {
                if (dev_item.NodeType == NODE_TYPE.DEVICE && dev_item.DevInfo != null)
                {
                    string s1 = string.Format("{0}\n", dev_item.NodeName);

                    string szAliasName = String.IsNullOrEmpty(dev_item.DevInfo.Alias) ? dev_item.DevInfo.Name : dev_item.DevInfo.Alias;
                    Log.DebugFormat("MILO", ">>> EXPORT GPX: device name: {0} (ID: {1}) >>>", szAliasName, dev_item.DevInfo.DeviceID);
                    szMsgDev += s1;

                    // Fills the localized format with i + 1 and nTotalDev, for example 2 and 5 for
                    // the second of five nodes.
                    string szMsgTemp = string.Format(App.L10String("statusContentMsg"), i + 1, nTotalDev);
                    ExportFileName.Text = string.Format("{0}  {1}", szMsgTemp, dev_item.NodeName);

                    List<RouteListViewDataItem> exportRoutes;
                    // With no route groups in the main list view, routes come from the database
                    // for this device and time range; otherwise the routes already known to the
                    // main window are used.
                    if (MainWndViewModel.RouteListView_GroupItemList.Count == 0)
                    {
                        exportRoutes = new List<RouteListViewDataItem>();
                        var _listDbRoute = await GtDbUtils.GetRoutesAsync(
                            _dbContext, GtDbUtils.DateGroup.YEAR, dev_item.DevInfo.RowID, new ObreLin.Utilities.Range<DateTime>(queryBgnTime, queryEndTime), 
                            new ObreLin.Utilities.Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL), true, true);
                        foreach (GtRoute route in _listDbRoute)
                        {
                            var dataItem = new RouteListViewDataItem(dev_item.DevInfo.DeviceID, dev_item.NodeName,
                                route.StartTime, route.EndTime, (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ViewModelBase.mapRouteColorNames[0]));
                            exportRoutes.Add(dataItem);
                        }
                    }
                    else
                    {
                        exportRoutes = MainWindow._GetAllRoutes(dev_item);
                    }

                    Log.DebugFormat("MILO", "    --> export Routes count: {0}", exportRoutes.Count);

                    List<GpxObject> gpx_osb_list;
                    // A device without routes still gets an export, with a synthetic route
                    // spanning the whole query range as the reference item.
                    if (exportRoutes.Count == 0)
                    {
                        // no routes ...
                        var queryRoute = new RouteListViewDataItem(dev_item.DevInfo.DeviceID, dev_item.NodeName,
                            queryBgnTime, queryEndTime, (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ViewModelBase.mapRouteColorNames[0]));
                        gpx_osb_list = await this.ViewModel.GetAllGpxObjListForRoutes(queryRoute, exportRoutes, 95);
                    }
                    else
                    {
                        RouteListViewDataItem item = exportRoutes[0];
                        gpx_osb_list = await this.ViewModel.GetAllGpxObjListForRoutes(item, exportRoutes, 95);
                    }

                    if (gpx_osb_list != null)
                    {
                        try {
                            // MemoryStream.ToArray still works after Close, so the bytes can be
                            // taken once the writer has finished.
                            System.IO.MemoryStream fileStream = new System.IO.MemoryStream();
                            using (GpxWriter txt = new GpxWriter(fileStream)) {
                                txt.WriteBody(gpx_osb_list);
                            }
                            fileStream.Flush();
                            fileStream.Close();

                            // A duplicate entry name makes Add throw, and the catch below only
                            // logs it, so that device is left out of the archive.
                            string c = string.Format("{0}_{1}.gpx", dev_item.DevInfo.DeviceID, dev_item.NodeName);
                            byte[] gpxData = fileStream.ToArray();
                            dic.Add(c, gpxData);
                            Log.DebugFormat("MILO", "--> dic.Add \"{0}\" (length:{1})", c, gpxData.Length);
                        }
                        catch (Exception evt) {
                            Log.DebugFormat ("MILO","--> @@@ prepare GPX MemoryStream Error ... \"{0}\" @@@", evt.Message);
                        }

                        // Reports per-device progress without ending the task; TaskFinish(true)
                        // follows after the loop.
                        ViewModel.TaskFinish(false);
                    }

                    Log.DebugFormat("MILO", "<<< EXPORT GPX: device name: {0} (ID: {1}) <<<", szAliasName, dev_item.DevInfo.DeviceID);
                }

                i++;
            }

            ViewModel.TaskFinish(true);

            // The archive is written only after every node has been processed, from the collected
            // entries.
            ZipHelper.ZipData(exportFileName, dic);

            Log.DebugFormat("MILO", "##### <<<");
            }
            catch (Exception evt) {
                // Any failure in the device loop or in zipping ends here, and no archive write is
                // attempted after it.
                MessageBox.Show(
                    string.Format(App.L10String("msgGPSFileProcessError"), exportFileName, evt.HResult),
                    App.L10String("menuExportGW1"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally {
                // Cleanup runs whether or not the export failed, so OK is re-enabled and the
                // window can close again.
                _dbContext.Dispose();

                OkBtn.IsEnabled = true;
                this.Cursor = orgCursor;
            }
        }

        /// <summary>
        /// OnWindowClosing Event Handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Cancel Event Handler</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while OK is disabled, which is the whole time the export in
            // OnLoaded is running.
            e.Cancel = !OkBtn.IsEnabled;
        }

        /// <summary>
        /// OnClick Event Handler: Ok button
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">RoutedEvent</param>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("MILO", "[ACTION] --> ExportGW1Status::OnOkClick()");

            // Close passes Window_Closing, because OK is enabled by the time it can be clicked.
            this.Close();
        }
    }
}
