/*
 * Runs a window that waits for an attached device that no other window in the shared list has
 * taken, asks for a password if the device is locked, downloads its waypoints, then optimizes them
 * and writes them back route by route to the database, and can clear the device afterwards. A
 * BackgroundWorker polls for devices and reports integer progress values that drive the status
 * text on the UI thread. Values 0–39 blink a waiting message, 45–49 show the connected device, and
 * 50 starts the password dialog or the download. Values 51–99 animate the transfer images, 100
 * shows the result and 101–106 blink it. The worker and the download code pass control through
 * shared flags: IsDevicePlugIn, IsNeedPassword, IsDownloadFinish and IsWinClose. The caller must
 * set download_dlg_list before the window loads, because the worker locks and walks it.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using pelveVel.Model;
using pelveVel.ViewModel;

using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using ObreLin.Utilities;

namespace pelveVel.View
{
    /// <summary>
    /// Interaction logic for DownloadWnd.xaml
    /// </summary>
    public partial class DownloadWnd : Window
    {
        /// <summary>
        /// Casts DataContext on each read, so the DataContext must be a DownloadViewModel before
        /// the download code or the Closing handler reads ClearDataAfterDownload or
        /// LaunchPlugInDevice.
        /// </summary>
        private DownloadViewModel ViewModel {
            get { return (DownloadViewModel)DataContext; }
        }

        /// <summary>
        /// Static, so it is read from the running App once, when the type is first used, and all
        /// windows share it.
        /// </summary>
        static private SettingProfile AppSettingProfile =
                        ((App)Application.Current).AppSettingProfile;

        /// <summary>
        /// Progress values passed from the worker to workProgressStatusChanged: below 40 means
        /// still waiting, 50 means ready and starts the download or password dialog, and 100 means
        /// the download has finished.
        /// </summary>
        const int WAIT_FOR_DEVICE_PLUGIN_VAL = 40;
        const int DEVICE_IS_READY_FOR_DOWNLOAD_VAL = 50;
        const int WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL = 100;

        /// <summary>
        /// Shared by every DownloadWnd and advanced each time a window takes a device, so
        /// successive windows pick different positions among the devices that are still free.
        /// </summary>
        private static int nNextIdx = 0;

        /// <summary>
        /// Every window whose device is set is skipped when a new device is picked, so two windows
        /// that hold the same list do not take the same device.
        /// </summary>
        public List<DownloadWnd> download_dlg_list;
        public static List<PasswordDlg> winPwdList = new List<PasswordDlg>();

        /// <summary>
        /// Title before the device name is appended; OnLoaded fills it only when it is still null,
        /// so a caller may preset it.
        /// </summary>
        public string org_title;
        public string comport_name;
        public GtDevice device;
        public bool IsDevicePlugIn;
        public bool IsNeedPassword;
        public GtDeviceInfo devInfo;
        /// <summary>
        /// Results that are public for the caller to read after the window closes: the number of
        /// waypoints received and the times of the first and last one.
        /// </summary>
        public int download_wpoints_count;
        public DateTime wp_bgnTime;
        public DateTime wp_endTime;

        /// <summary>
        /// Cursor captured in the constructor and put back when a download ends.
        /// </summary>
        private Cursor orgCursor;
        private PasswordDlg password_dlg;
        /// <summary>
        /// True from the start of StartDownloadAsync until it returns; while set, Closing is
        /// refused and the worker does not show the password prompt text.
        /// </summary>
        private bool IsDownloadingData;
        /// <summary>
        /// Set by StartDownloadAsync when it ends; the worker watches it to switch from the
        /// transfer animation to the finish sequence.
        /// </summary>
        private bool IsDownloadFinish;
        private bool IsDownloadOk;
        /// <summary>
        /// Set when the window has closed; both worker loops test it and stop.
        /// </summary>
        private bool IsWinClose;

        /// <summary>
        /// Stays Cancel unless the Closing handler sees a successful download, which sets it to OK.
        /// </summary>
        public MessageBoxResult exit_result = MessageBoxResult.Cancel;

        /// <summary>
        /// Only logs, builds the XAML tree and remembers the cursor; device polling starts from the
        /// Loaded handler.
        /// </summary>
        public DownloadWnd()
        {
            Log.D("SOLRENIA", $"DownloadWnd()");

            InitializeComponent();

            orgCursor = Cursor;

            Loaded += OnLoaded;
        }

        /// <summary>
        /// True while a password dialog opened by this window exists and has not closed;
        /// Password_dlg_Closed sets password_dlg back to null.
        /// </summary>
        public bool IsWaitPassword()
        {
            return (password_dlg != null && !password_dlg.IsWinClose);
        }

        /// <summary>
        /// Disables OK until a download succeeds, then starts polling through RestToInitialStatus.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.DebugFormat("SOLRENIA", "DownloadWnd::OnLoaded()");
            if (org_title == null)
                org_title = Title;
            OkBtn.IsEnabled = false;
            RestToInitialStatus();
        }

        /// <summary>
        /// Setting IsWinClose ends whichever worker loop is running, so no worker keeps polling
        /// after the window is gone.
        /// </summary>
        private void downloadDlg_Closed(object sender, EventArgs e)
        {
            Log.DebugFormat("SOLRENIA", "    DEVICE: {0}",
                                device == null ? "null" : device.ToString());
            IsWinClose = true;
        }

        /// <summary>
        /// Clears the port name, message, progress bar and transfer images, then starts a new
        /// worker; each call starts another worker, and every one of them runs until the window
        /// closes.
        /// </summary>
        public void RestToInitialStatus()
        {
            Log.DebugFormat("SOLRENIA", "%%%%%% >>>");
            Log.DebugFormat("SOLRENIA", "DownloadWnd::RestToInitialStatus()");
            if (device == null) {
                Log.DebugFormat("SOLRENIA", "    WAITTING FOR DEVICE PLUG IN...");
            }
            else {
                Log.DebugFormat("SOLRENIA", "    DEVICE: {0}", device.ToString());
            }

            comport_name = "";
            PlugInMsg.Content = "";
            PlugInMsg.Foreground = Brushes.DarkRed;
            ReadDataProgress.Value = 0;
            IsDownloadFinish = false;
            TransImg1.Visibility = Visibility.Hidden;
            TransImg2.Visibility = Visibility.Hidden;
            TransImg3.Visibility = Visibility.Hidden;

            ProcStatusMsgUsingBgWorker();

            Log.DebugFormat("SOLRENIA", "%%%%%% <<< ... {0}", Title);
        }

        /// <summary>
        /// The first message depends on whether a device was already assigned before the window
        /// loaded. With no device, OK is disabled and Cancel is enabled so the user can leave while
        /// waiting.
        /// </summary>
        private void ProcStatusMsgUsingBgWorker()
        {
            string  wait_msg;
            if (device == null) {
                wait_msg = App.L10String("dlgSWSettingDownloadEnable");
                PlugInMsg.Foreground = Brushes.Red;
                OkBtn.IsEnabled = false;
                CancelBtn.IsEnabled = true;
            }
            else {
                wait_msg = App.L10String("msgWaitDevConnected");
                PlugInMsg.Foreground = Brushes.DarkRed;
            }
            PlugInMsg.Content = wait_msg;

            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += workProcStatusMsgMain;
            worker.ProgressChanged += workProgressStatusChanged;
            Log.DebugFormat("SOLRENIA", "    ==> BackgroundWorker.RunWorkerAsync() ... WATCH DEVICE STATUS & SHOW MESSAGE");
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Has two phases. The first loops until a device is plugged in and reports 0–39 while
        /// waiting, or 45–49 once the device is found. The second starts at 50 and keeps reporting
        /// until the download ends or the device is null.
        /// </summary>
        private void workProcStatusMsgMain(object sender, DoWorkEventArgs e)
        {
            Log.DebugFormat("SOLRENIA", ">>> workProcStatusMsgMain() >>>");
            BackgroundWorker worker = sender as BackgroundWorker;
            int nIdx = 0;
            while (!IsWinClose)
            {
                if (IsDevicePlugIn) {
                    // A device with no port name yet is polled again after one second, and no
                    // progress is reported meanwhile.
                    if (device.PortName.Length == 0) {
                        Log.DebugFormat("SOLRENIA", "    ==> @@@ UNKNOW_PORT @@@");
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    Log.DebugFormat("SOLRENIA", "    DEVICE: {0}", device.ToString());

                    // A locked device skips the 45–49 display and goes straight to 50, so the
                    // password dialog opens first.
                    if (IsNeedPassword) {
                        nIdx = DEVICE_IS_READY_FOR_DOWNLOAD_VAL;
                        break;
                    }
                    else {
                        // Reports 45, 46, 47, 48 and 49, 300 ms apart, which shows the connected
                        // message for about 1.5 seconds before the download starts.
                        nIdx = DEVICE_IS_READY_FOR_DOWNLOAD_VAL - 5;
                        while (nIdx < DEVICE_IS_READY_FOR_DOWNLOAD_VAL)
                        {
                            worker.ReportProgress(nIdx, device);
                            ++nIdx;
                            System.Threading.Thread.Sleep(300);
                        }
                        break;
                    }
                }

                // While waiting, device is usually null, so the handler blinks the message; odd
                // values hide it and even values show it.
                worker.ReportProgress(nIdx, device);

                // Counts 0 to 39 and back to 0, so the value always stays below
                // WAIT_FOR_DEVICE_PLUGIN_VAL and falls in the waiting branch of the handler.
                nIdx = (nIdx + 1) % WAIT_FOR_DEVICE_PLUGIN_VAL;
                System.Threading.Thread.Sleep(500);

                // Copies the manager's devices into a local list, so claimed devices can be
                // removed here without touching the manager's collection.
                var tmp_attached_devs = GtDeviceManager.Instance.AttachedDevices;
                List<GtDevice> attached_devs = new List<GtDevice>();
                foreach (var dev in tmp_attached_devs)
                    attached_devs.Add(dev);

                // Workers of windows that share this list instance run this block one at a time,
                // so the claimed-device check and the assignment below happen together.
                lock (download_dlg_list)
                {
                    foreach (var dlg in download_dlg_list)
                    {
                        if (dlg.device != null) {
                            // Removes at most one matching entry per window, the first one whose
                            // DeviceID equals that window's device.
                            for (int i = 0; i < attached_devs.Count; i++) {
                                var dev = attached_devs[i];
                                if (dlg.device.DeviceInfo.DeviceID == dev.DeviceInfo.DeviceID) {
                                    attached_devs.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                    }

                    if (attached_devs.Count > 0) {
                        // Picks among the free devices in rotation; for example, with 3 free
                        // devices and nNextIdx 4, index 4 % 3 = 1 is chosen.
                        GtDevice dev = attached_devs[nNextIdx % attached_devs.Count];
                        Log.DebugFormat("SOLRENIA", ">>> $$$ FOUND DEVICE $$$ {0}", dev.ToString());
                        // A device that was already set is kept, and the plug-in flags are not
                        // changed here.
                        if (device == null) {
                            device = dev;

                            IsDevicePlugIn = true;
                            // A locked device sends the next phase through the password dialog
                            // instead of downloading at once.
                            IsNeedPassword = device.IsLocked;

                            ++nNextIdx;
                        }
                        Log.DebugFormat("SOLRENIA", "<<< $$$ FOUND DEVICE $$$ {0}", device.ToString());
                    }

                    foreach (var dlg in download_dlg_list)
                    {
                        if (dlg.device != null) {
                            Log.DebugFormat("SOLRENIA", "### DOWNLOAD WIN --> DEVICE: {0} ###",
                                dlg.device.ToString());
                        }
                    }
                }
            }

            // The second phase always reports 50 first, which makes the handler open the password
            // dialog or start the download once.
            nIdx = DEVICE_IS_READY_FOR_DOWNLOAD_VAL;

            // Clears the results of any earlier pass before the download for this device starts.
            devInfo = null;
            download_wpoints_count = 0;
            IsDownloadFinish = false;
            while (!IsWinClose)
            {
                if (device == null)
                    break;
                
                // After the download ends, reports 100 once and then 101 to 106, 500 ms apart, and
                // leaves the loop when the value goes past 106.
                if (IsDownloadFinish) {
                    if (nIdx < WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL)
                        nIdx = WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL;
                    else if (nIdx >(WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL + 6))
                        break;

                    worker.ReportProgress(nIdx, device);
                    System.Threading.Thread.Sleep(500);

                    ++nIdx;
                }
                else {
                    // While the download runs, the value goes from 51 to 99 and then restarts at
                    // 51, so it never reaches the finish value of 100 by itself.
                    if (nIdx >= WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL)
                        nIdx = DEVICE_IS_READY_FOR_DOWNLOAD_VAL + 1;

                    worker.ReportProgress(nIdx, device);

                    ++nIdx;
                    System.Threading.Thread.Sleep(500);
                }
            }

            Log.DebugFormat("SOLRENIA", "<<< workProcStatusMsgMain() <<<");
        }

        /// <summary>
        /// Runs on the UI thread and picks its branch by the reported value: waiting or connected
        /// below 50, result at 100, blink above 100, start at 50, and the transfer animation for
        /// 51–99.
        /// </summary>
        private void workProgressStatusChanged(object sender, ProgressChangedEventArgs e)
        {
            var tmp = e.UserState as GtDevice;
            if (e.ProgressPercentage < DEVICE_IS_READY_FOR_DOWNLOAD_VAL)
            {
                if (tmp == null) {
                    // Odd values hide the waiting message and even values show it, which with the
                    // 500 ms steps makes it blink.
                    var flag = (e.ProgressPercentage % 2) != 0;
                    PlugInMsg.Foreground = Brushes.DarkRed;
                    PlugInMsg.Visibility = flag ? Visibility.Hidden : Visibility.Visible;
                    return;
                }

                Log.DebugFormat("SOLRENIA", "    DEVICE IS PLUG IN... ({0}: {1} ... {2})",
                                tmp.PortName,
                                String.IsNullOrEmpty(tmp.DeviceInfo.Alias) ?
                                        tmp.DeviceInfo.Name : tmp.DeviceInfo.Alias,
                                tmp.DeviceInfo.DeviceID);
                // The localized text takes three arguments: the port, the alias (or the name when
                // the alias is empty) and the device ID.
                var msg_plugin = App.L10String("msgDevConnected");
                PlugInMsg.Content = string.Format(msg_plugin, tmp.PortName,
                    (string.IsNullOrEmpty(tmp.DeviceInfo.Alias) ?
                                tmp.DeviceInfo.Name : tmp.DeviceInfo.Alias), tmp.DeviceInfo.DeviceID);
                PlugInMsg.Foreground = Brushes.DarkGreen;
                PlugInMsg.Visibility = Visibility.Visible;
                DownloadResultMsg.Text = String.Empty;
            }
            else if (e.ProgressPercentage == WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL)
            {
                Log.DebugFormat("SOLRENIA", "    DEVICE DOWNLOAD IS FINISH...");
                // Depends on IsDownloadOk, which StartDownloadAsync sets only when the device
                // returned ERR_NONE.
                var msg = IsDownloadOk ?
                            App.L10String("msgDevDownloadSuccess")
                            : App.L10String("msgDownloadDevDataFail");
                PlugInMsg.Content = string.Format(msg, tmp.PortName,
                    (string.IsNullOrEmpty(tmp.DeviceInfo.Alias) ?
                        tmp.DeviceInfo.Name : tmp.DeviceInfo.Alias), tmp.DeviceInfo.DeviceID);
                PlugInMsg.Visibility = Visibility.Visible;
                PlugInMsg.Foreground = Brushes.Black;

                TransImg1.Visibility = Visibility.Hidden;
                TransImg2.Visibility = Visibility.Hidden;
                TransImg3.Visibility = Visibility.Hidden;
            }
            else if (e.ProgressPercentage > WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL)
            {
                // Blinks the final message from 101 to 106 with the same odd and even rule.
                var flag = (e.ProgressPercentage % 2) != 0;
                PlugInMsg.Foreground = Brushes.Black;
                PlugInMsg.Visibility = flag ? Visibility.Hidden : Visibility.Visible;
            }
            else if (e.ProgressPercentage == DEVICE_IS_READY_FOR_DOWNLOAD_VAL)
            {
                Log.DebugFormat("SOLRENIA", "    DEVICE READY FOR DOWNLOAD...");

                string device_name = string.IsNullOrEmpty(tmp.DeviceInfo.Alias) ?
                                        tmp.DeviceInfo.Name : tmp.DeviceInfo.Alias;
                // Appends the device name to the saved original title, so repeated calls do not
                // stack names.
                Title = this.org_title + ": " + device_name;

                if (IsNeedPassword) {
                    TransImg1.Visibility = Visibility.Hidden;
                    TransImg2.Visibility = Visibility.Hidden;
                    TransImg3.Visibility = Visibility.Hidden;

                    // Hides downloadDlg while the password dialog is shown; Password_dlg_Closed
                    // shows it again or closes the window.
                    downloadDlg.Visibility = Visibility.Hidden;
                    password_dlg = new PasswordDlg();
                    password_dlg.image_style = dialog_mode.DOWNLOAD_DATA;
                    password_dlg.Title = $"{App.L10String("btnDownloadTip")} - {App.L10String("dlgPassword")}";
                    password_dlg.Owner = this;
                    password_dlg.device = tmp;
                    password_dlg.Closed += Password_dlg_Closed;
                    password_dlg.Show();
                }
                else {
                    StartDownloadAsync(tmp);
                }
            }
            else
            {
                // While a locked device waits for its password, each tick of 51–99 shows the
                // unlock prompt instead of the animation.
                if (IsNeedPassword && !IsDownloadingData)
                {
                    var msg = App.L10String("msgEnterPwdUnlockDev");
                    PlugInMsg.Content = string.Format(msg, tmp.PortName,
                        (string.IsNullOrEmpty(tmp.DeviceInfo.Alias) ?
                            tmp.DeviceInfo.Name : tmp.DeviceInfo.Alias), tmp.DeviceInfo.DeviceID);
                    PlugInMsg.Visibility = Visibility.Visible;
                    PlugInMsg.Foreground = Brushes.DarkRed;
                }
                else
                {
                    if (tmp != null) {
                        var _msg = App.L10String("msgStartDownloadDevData");
                        PlugInMsg.Content = string.Format(_msg, tmp.PortName,
                            (string.IsNullOrEmpty(tmp.DeviceInfo.Alias) ?
                                tmp.DeviceInfo.Name : tmp.DeviceInfo.Alias), tmp.DeviceInfo.DeviceID);
                    }
                    PlugInMsg.Visibility = Visibility.Visible;
                    PlugInMsg.Foreground = Brushes.DarkBlue;

                    // Cycles the three transfer images; for example, 52 % 3 = 1 shows only
                    // TransImg2, and 53 shows only TransImg3.
                    var idx = e.ProgressPercentage % 3;
                    if (idx == 0) {
                        TransImg1.Visibility = Visibility.Visible;
                        TransImg2.Visibility = Visibility.Hidden;
                        TransImg3.Visibility = Visibility.Hidden;
                    }
                    else if (1 == idx) {
                        TransImg1.Visibility = Visibility.Hidden;
                        TransImg2.Visibility = Visibility.Visible;
                        TransImg3.Visibility = Visibility.Hidden;
                    }
                    else {
                        TransImg1.Visibility = Visibility.Hidden;
                        TransImg2.Visibility = Visibility.Hidden;
                        TransImg3.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Cancel closes the window with exit_result Cancel. OK shows the window again, places
        /// downloadDlg from the dialog's position minus its offsets, and starts the download with
        /// the device this window took.
        /// </summary>
        private void Password_dlg_Closed(object sender, EventArgs e)
        {
            Log.DebugFormat("SOLRENIA", ">>> DownloadWnd::Password_dlg_Closed() >>>");

            password_dlg = null;
            var dlg = sender as PasswordDlg;
            if (dlg.exit_result == MessageBoxResult.OK) {
                Log.DebugFormat("SOLRENIA", "[{0}] --> DownloadWnd::PasswordDlg() ... OK", device.PortName);
                Log.DebugFormat("SOLRENIA", "          Password entered");
                this.Visibility = Visibility.Visible;
            }
            else {
                exit_result = MessageBoxResult.Cancel;
                Close();
                return;
            }

            downloadDlg.Left = dlg.dLeftPos - dlg.dLeftOffsetPos;
            downloadDlg.Top = dlg.dTopPos - dlg.dTopOffsetPos;
            downloadDlg.Visibility = Visibility.Visible;

            StartDownloadAsync(device);

            Log.DebugFormat("SOLRENIA", "<<< DownloadWnd::Password_dlg_Closed() <<<");
        }

        /// <summary>
        /// Returns -1 when the list is empty without touching the database. Otherwise it optimizes
        /// the list in place and returns the result of writing it back with
        /// UpdateWaypointItemsAsync.
        /// </summary>
        private async Task<int> _OptimizeAndUpdateDB(GtDbContext dbContext,
                                                     List<GtWaypoint> wp_list)
        {
            int ret = -1;
            int nCount = wp_list.Count;
            if (nCount > 0)
            {
                int opt_count = 0;
                AppDataModel.OptimizeWaypoint(wp_list, true, ref opt_count);

                ret = await GtDbUtils.UpdateWaypointItemsAsync(dbContext, wp_list);

                Log.DebugFormat("SOLRENIA", "    WRITE DB --> wp_list: {0}~{1} ... count:{2}, ret:{3}",
                    wp_list[0].FixedLocalTime, wp_list[nCount - 1].FixedLocalTime, nCount, ret);
            }
            return ret;
        }

        /// <summary>
        /// async void, so callers cannot await it; it reports back only through the UI and the
        /// shared flags. It downloads, records the outcome in the profile, optimizes each affected
        /// route in the database, refreshes the traced points, and may clear the device. It always
        /// ends by setting IsDownloadFinish so the worker can show the result.
        /// </summary>
        private async void StartDownloadAsync(GtDevice device)
        {
            Log.DebugFormat("SOLRENIA", "");
            Log.DebugFormat("SOLRENIA", "*************************************");
            Log.DebugFormat("SOLRENIA", "DownloadWnd::StartDownloadAsync() >>>");

            if (device != null)
            {
                // Disabling both buttons, together with IsDownloadingData making Closing refuse,
                // keeps the window open until the download code returns.
                IsDownloadingData = true;
                OkBtn.IsEnabled = false;
                CancelBtn.IsEnabled = false;

                Progress<ProgItem<GtWaypoint>> progress = new Progress<ProgItem<GtWaypoint>>();

                // Set progress function.
                progress.ProgressChanged += (s, args) =>
                {
                    Log.DebugFormat("SOLRENIA", "{0} - Progress {1}", device.PortName, args.ToString());

                    // Converts the device's position into a percentage; for example, Position 30
                    // of Maximum 120 gives 25, and a Maximum of 0 shows 100.
                    ReadDataProgress.Value = args.Maximum == 0 ?
                        100 : (double)args.Position / args.Maximum * 100;

                    // Once the transfer is at least half done, the clear-after-download option can
                    // no longer be changed for this run.
                    if (ReadDataProgress.Value >= 50) {
                        ClearDataAfterDownload.IsEnabled = false;
                    }
                };

                this.Cursor = Cursors.Wait;

                try
                {
                    Log.DebugFormat("SOLRENIA", "--> call device.DownloadAsync()");

                    devInfo = device.DeviceInfo;

                    DateTime bgn_procTime = DateTime.Now;
                    // The start time in seconds, kept only to log the total elapsed time at the
                    // end.
                    double totalProcessSec = bgn_procTime.Ticks / (double)TimeSpan.TicksPerSecond;

                    Log.DebugFormat("SOLRENIA", ">>> ProcessDownloadDevice ... {0} >>>",
                                                        bgn_procTime.ToLocalTime().ToLongTimeString());
                    var (status, wp_db_list) = await device.DownloadAsync(progress);
                    Log.DebugFormat("SOLRENIA", "==> return fm device.DownloadAsync() ... RESULT: {0}", status);

                    if (wp_db_list != null)
                        download_wpoints_count = wp_db_list.Count;

                    if (status == GtStatus.ERR_NONE)
                    {
                        // The device is treated as having no data if no progress was ever reported
                        // or the returned list is empty.
                        if (ReadDataProgress.Value == 0 || wp_db_list.Count == 0) {
                            Log.DebugFormat("SOLRENIA", "--> no data need download");

                            ReadDataProgress.Value = 100;
                            var msg_info = App.L10String("msgNoDevData");
                            DownloadResultMsg.Text = msg_info;
                            DownloadResultMsg.Foreground = Brushes.Black;
                            if (ViewModel.ClearDataAfterDownload) {
                                ClearLogProgress.Value = 0;
                            }
                        }
                        else {
                            ReadDataProgress.Value = 100;
                            var msg_info = App.L10String("msgDevDataDownloadSuccess");
                            DownloadResultMsg.Text = string.Format(msg_info,
                                                                wp_db_list.Count());
                            DownloadResultMsg.Foreground = Brushes.DarkGreen;
                            Log.DebugFormat("SOLRENIA", "--> data download result ({0}):",
                                                                wp_db_list.Count());
                        }
                        // Only this ERR_NONE branch sets IsDownloadOk; it enables OK, picks the
                        // success message at 100, and makes Closing save the options.
                        IsDownloadOk = true;

                        // A successful download stores the last download time in the profile; a
                        // failed one below updates only the device style.
                        var appDev = AppSettingProfile.GetAppDeviceInfo(devInfo.DeviceID);
                        appDev.LastDownloadTime = DateTime.Now;
                        appDev.Style = device_style.DOWNLOAD_DEV;
                        AppSettingProfile.Save();
                    }
                    else {
                        Log.DebugFormat("SOLRENIA", "@@@ DownloadAsync FAIL ({0})... @@@", status);
                        // On failure, any waypoints that did come back are counted in the error
                        // message.
                        if (wp_db_list.Count() != 0) {
                            var msg_info = App.L10String("msgDownloadDevDataError");
                            DownloadResultMsg.Text = string.Format(msg_info, wp_db_list.Count());
                        }
                        else {
                            DownloadResultMsg.Text = App.L10String("msgDownloadDevDataFail");
                        }
                        DownloadResultMsg.Foreground = Brushes.DarkRed;

                        var appDev = AppSettingProfile.GetAppDeviceInfo(devInfo.DeviceID);
                        appDev.Style = device_style.DOWNLOAD_DEV;
                        AppSettingProfile.Save();
                    }

                    //===========
                    // Delay 1 second for UI updated DownloadResultMsg
                    //===========
                    await Task.Factory.StartNew(() => {
                        System.Threading.Thread.Sleep(1 * 1000);
                    });

                    // Load data from DB...
                    if (wp_db_list != null && wp_db_list.Count > 0)
                    {
                        // Assumes the list is in time order: the first and last entries give the
                        // range used for the database work below.
                        wp_bgnTime = wp_db_list[0].Time;
                        wp_endTime = wp_db_list[wp_db_list.Count - 1].Time;

                        Log.DebugFormat("SOLRENIA", ">>>>>>>>>>>>>>>>>>>");
                        int nCounter = 0;
                        int nCounterSum = 0;
                        // Logs the flags of each waypoint and the count between START or STOP
                        // markers; nothing here changes the data.
                        foreach (GtWaypoint wp in wp_db_list)
                        {
                            if ((wp.Flags & GtWaypointFlag.START) != 0 ||
                                (wp.Flags & GtWaypointFlag.STOP) != 0)
                            {
                                if (nCounter != 0)
                                {
                                    Log.DebugFormat("SOLRENIA", "    count: {0}", nCounter);
                                    nCounter = 0;
                                }
                            }
                            AppDataModel.DumpGtWaypointFlag(wp.Time, wp.Flags, wp.Trim);
                            ++nCounter;
                            ++nCounterSum;
                        }
                        Log.DebugFormat("SOLRENIA", "    count: {0}", nCounter);
                        Log.DebugFormat("SOLRENIA", "    ---");
                        Log.DebugFormat("SOLRENIA", "    ==> total wp count: {0}", nCounterSum);
                        Log.DebugFormat("SOLRENIA", "<<<<<<<<<<<<<<<<<<<");
                        Log.DebugFormat("SOLRENIA", "    --> total raw count: {0}", wp_db_list.Count);

                        // Opimize data...
                        if (status == GtStatus.ERR_NONE) {
                            var msg_info = App.L10String("msgOptimization");
                            DownloadResultMsg.Text = msg_info;
                            DownloadResultMsg.Foreground = Brushes.DarkGreen;

                            //===========
                            // Delay 0.5 second for UI updated DownloadResultMsg
                            //===========
                            await Task.Factory.StartNew(() => {
                                System.Threading.Thread.Sleep(500);
                            });
                        }

                        // Optimize and write to DB...
                        var dbContext = GtDbManager.Instance.NewDbContext;

                        DateTime bgn_localTime = this.wp_bgnTime.ToLocalTime();
                        // Seconds since local midnight of the first waypoint; for example,
                        // 14:30:15.250 gives 52215.25, so the next line moves bgn_time back to
                        // 00:00:00 local of that day before converting it to UTC.
                        double nCalcSecs = bgn_localTime.Hour * 3600 + bgn_localTime.Minute * 60 + bgn_localTime.Second + bgn_localTime.Millisecond / 1000.0;

                        var bgn_time = bgn_localTime.AddSeconds(-nCalcSecs).ToUniversalTime();
                        var end_time = this.wp_endTime;
                        Log.DebugFormat("SOLRENIA", "DOWNLOAD DATA's time_range:  {0}~{1}",
                            bgn_time.ToLocalTime(), end_time.ToLocalTime());

                        // 所有 routes...
                        var routes =
                            await GtDbUtils.GetRoutesAsync(dbContext, GtDbUtils.DateGroup.DAY,
                                                                    devInfo.RowID,
                                                                    new Range<DateTime>(bgn_time, end_time),
                                                                    new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL,
                                                                                   AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL),
                                                                    true, true);
                        foreach (GtRoute route in routes)
                        {
                            List<GtWaypoint> wp_list = new List<GtWaypoint>();

                            long rowid = 0;
                            // Reads waypoints in pages of 90000, continuing from the returned row
                            // ID; for example, 200000 points come back as 90000, 90000 and 20000,
                            // and the short page ends the loop.
                            var split_limit = 90000;
                            while (true)
                            {
                                var (nextRowid, _wp_list) =
                                    await GtDbUtils.GetRouteWaypointsAsync(dbContext, route,
                                                                        new Range<int>(
                                                                            AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL,
                                                                            AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL
                                                                        ),
                                                                        true, true, rowid, split_limit);
                                Log.DebugFormat("SOLRENIA", "");
                                Log.DebugFormat("SOLRENIA", "==> ROUTE's time_range:  {0}~{1} (wp_count: {2})",
                                                route.StartTime.ToLocalTime(), route.EndTime.ToLocalTime(), _wp_list.Count);

                                wp_list.AddRange(_wp_list);

                                rowid = nextRowid;

                                if (_wp_list.Count < split_limit)
                                    break;
                            }

                            if (wp_list.Count > 0) {
                                Log.DebugFormat("SOLRENIA", "===");
                                Log.DebugFormat("SOLRENIA", "##> Time Range: {0}~{1}",
                                    wp_list[0].FixedLocalTime, wp_list[wp_list.Count - 1].FixedLocalTime);

                                AppDataModel.GetGtWaypointFlagType(wp_list[0]);
                                AppDataModel.GetGtWaypointFlagType(wp_list[wp_list.Count - 1]);

                                Log.DebugFormat("SOLRENIA", "    - before opt count: {0}", wp_list.Count);
                                // Each route is optimized and written back on its own, using the
                                // one shared dbContext.
                                int ret = await _OptimizeAndUpdateDB(dbContext, wp_list);
                                Log.DebugFormat("SOLRENIA", "    --> _OptimizeAndUpdateDB() --> GtWaypointFlag: {0}... ret: {1}",
                                    wp_list[0].Flags, ret);
                                Log.DebugFormat("SOLRENIA", "    - after  opt count: {0}", wp_list.Count);

                                AppDataModel.GetGtWaypointFlagType(wp_list[0]);
                                AppDataModel.GetGtWaypointFlagType(wp_list[wp_list.Count - 1]);

                                Log.DebugFormat("SOLRENIA", "===");
                            }
                        }

                        // Update data...
                        if (status == GtStatus.ERR_NONE) {
                            // Only a successful download marks the range from midnight to the end
                            // time as recently imported for this device.
                            await AppSettingProfile.SetDataIsRecentlyImported(
                                                dbContext, devInfo, bgn_time, end_time);

                            var msg_info = App.L10String("msgDevDataUpdateSuccess");
                            DownloadResultMsg.Text = string.Format(msg_info, wp_db_list.Count());
                            DownloadResultMsg.Foreground = Brushes.DarkGreen;
                        }

                        // Uses the exact first and last waypoint times, not the midnight start
                        // used for the route query.
                        await AppDataModel.TraceWPointsFromDB(dbContext, device.DeviceInfo, this.wp_bgnTime, this.wp_endTime);
                        // The context is disposed only on this path, after every route and trace
                        // call that uses it.
                        dbContext.Dispose();

                        // Clear device data...
                        if (status == GtStatus.ERR_NONE &&
                                          ViewModel.ClearDataAfterDownload) {
                            await Task.Factory.StartNew(() => {
                                System.Threading.Thread.Sleep(1 * 1000);
                            });

                            await StartClearDataAsync(device);
                        }
                    }
                    else {
                        // With no waypoints returned, only GT600 and GT120 devices whose ID is in
                        // old_dev_NeedClearLogList are cleared, and still only after success with
                        // the option on.
                        if (IsDownloadOk) {
                            if (devInfo.Model == GtModel.GT600 ||
                                devInfo.Model == GtModel.GT120) {
                                if (status == GtStatus.ERR_NONE && ViewModel.ClearDataAfterDownload) {
                                    if (App.old_dev_NeedClearLogList.IndexOf(devInfo.DeviceID) != -1) {
                                        await Task.Factory.StartNew(() => {
                                            System.Threading.Thread.Sleep(1 * 1000);
                                        });

                                        await StartClearDataAsync(device);
                                    }
                                }
                            }
                        }
                    }

                    Log.DebugFormat("SOLRENIA", "<<< ProcessDownloadDevice ... total download time: {0} (sec) <<<",
                        (DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond) - totalProcessSec);
                }
                catch (Exception ex)
                {
                    // Any exception shows the failure text; IsDownloadOk keeps its value and the
                    // code after the catch still runs.
                    Log.DebugFormat("SOLRENIA", "@@@ DownloadAsync FAIL ({0}: {1})... @@@", ex.HResult, ex.Message);
                    DownloadResultMsg.Text = App.L10String("msgDownloadDevDataFail");
                    DownloadResultMsg.Foreground = Brushes.DarkRed;
                }

                this.Cursor = orgCursor;
            }

            // Runs even when device was null, so the worker always sees the download end and
            // buttons are always restored.
            IsDownloadFinish = true;
            IsDownloadingData = false;

            // After success only OK is enabled; after a failure only Cancel is.
            OkBtn.IsEnabled = IsDownloadOk;
            CancelBtn.IsEnabled = !IsDownloadOk;

            Log.DebugFormat("SOLRENIA", "DownloadWnd::StartDownloadAsync() <<<");
            Log.DebugFormat("SOLRENIA", "*************************************");
            Log.DebugFormat("SOLRENIA", "");
        }

        /// <summary>
        /// Keeps the download message and appends a wait line, then a result line, below it.
        /// ERR_DEVICE_IO is handled like ERR_NONE: both count as a cleared device.
        /// </summary>
        private async ValueTask StartClearDataAsync(GtDevice device)
        {
            Log.DebugFormat("SOLRENIA", "");
            Log.DebugFormat("SOLRENIA", "**********************************");
            Log.DebugFormat("SOLRENIA", "ClearLogWnd::StartClearDataAsync() >>>");

            if (device != null)
            {
                Progress<ProgItem> progress = new Progress<ProgItem>();

                // Set progress function.
                progress.ProgressChanged += (s, args) =>
                {
                    Log.DebugFormat("SOLRENIA", "{0} - Progress {1}", device.PortName, args.ToString());

                    // Same percentage rule as the download bar; a Maximum of 0 shows 100.
                    ClearLogProgress.Value = args.Maximum == 0 ?
                        100 : (double)args.Position / args.Maximum * 100;
                };

                var download_res_msg = DownloadResultMsg.Text;
                try
                {
                    var wait_msg = App.L10String("msgWaitClearDevData");

                    DownloadResultMsg.Text = string.Format("{0}\n{1}",
                                download_res_msg, wait_msg);

                    GtStatus status = await device.ClearRecordsAsync(progress);
                    if (status == GtStatus.ERR_NONE || status == GtStatus.ERR_DEVICE_IO)
                    {
                        Log.DebugFormat("SOLRENIA", "   ClearRecordsAsync() --> clear device's all data");
                        ClearLogProgress.Value = 100;

                        var clear_msg = App.L10String("msgClearDevDataSuccess");
                        DownloadResultMsg.Text = string.Format("{0}\n{1}",
                                download_res_msg, clear_msg);

                        // The device ID is added to the already-cleared list once and taken out of
                        // the need-clear list.
                        if (App.old_dev_AlreadyClearLogList.IndexOf(device.DeviceInfo.DeviceID) == -1) {
                            App.old_dev_AlreadyClearLogList.Add(device.DeviceInfo.DeviceID);
                        }
                        App.old_dev_NeedClearLogList.Remove(device.DeviceInfo.DeviceID);
                    }
                    else
                    {
                        // Only a failed clear turns the combined message red; the exception path
                        // below leaves the colour as it was.
                        DownloadResultMsg.Foreground = Brushes.DarkRed;
                        var clear_msg = App.L10String("msgClearDevDataError");
                        DownloadResultMsg.Text = string.Format("{0}\n{1}",
                                download_res_msg, clear_msg);
                    }
                    Log.DebugFormat("SOLRENIA", "   ... RESULT: {0} <<<", status);
                }
                catch (Exception ex)
                {
                    Log.DebugFormat("SOLRENIA", "@@@ ClearRecordsAsync FAIL ({0})... @@@", ex.Message);
                    var clear_msg = App.L10String("msgClearDevDataError");
                    DownloadResultMsg.Text = string.Format("{0}\n{1}",
                                    download_res_msg, clear_msg);
                }
            }
            Log.DebugFormat("SOLRENIA", "ClearLogWnd::StartClearDataAsync() <<<");
            Log.DebugFormat("SOLRENIA", "**********************************");
            Log.DebugFormat("SOLRENIA", "");
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("SOLRENIA", $"[ACTION] --> DownloadWnd::OnOkClick()");

            // exit_result is not set here; the Closing handler sets it to OK when the download
            // succeeded.
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("SOLRENIA", $"[ACTION] --> DownloadWnd::CancelBtn_Click()");

            exit_result = MessageBoxResult.Cancel;
            // If a download had succeeded, the Closing handler still changes exit_result to OK.
            Close();
        }

        /// <summary>
        /// Refuses to close while data is being downloaded. After a successful download it saves
        /// both view-model options to the profile and reports OK, whichever button closed the
        /// window.
        /// </summary>
        private void downloadDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IsDownloadingData)
            {
                exit_result = MessageBoxResult.Cancel;
                e.Cancel = true;
            }

            if (IsDownloadOk) {
                var app = (App)Application.Current;
                app.AppSettingProfile.LaunchPlugInDevice = this.ViewModel.LaunchPlugInDevice;
                app.AppSettingProfile.ClearDataAfterDownload = this.ViewModel.ClearDataAfterDownload;
                app.AppSettingProfile.Save();

                exit_result = MessageBoxResult.OK;
            }
        }
    }
}
