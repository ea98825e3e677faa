using ObreLin;
using pelveVel.Utils;
using pelveVel.ViewModel;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace pelveVel.View
{
    public partial class CheckForUpdateWnd : Window
    {
        /// <summary>
        /// When true, the check is preceded by about 1.75 seconds of blinking message; when false
        /// the check starts at once.
        /// </summary>
        public bool bWait_For_A_Moment = true;

        const int DEVICE_IS_READY_FOR_DOWNLOAD_VAL = 50;
        const int WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL = 100;

        private UpdateChecker checker;
        private UpdateChecker.UpdateInfo info;

        private CheckForUpdateViewModel ViewModel => (CheckForUpdateViewModel)DataContext;

        /// <summary>
        /// Set while a download or a launch is running; downloadSW_Dlg_Closing refuses any close
        /// request while it is true.
        /// </summary>
        public bool IsDisableClose;

        /// <summary>
        /// Chooses what OkBtn_Click does: DOWNLOAD_SW after the check, UPDATE_SW after a download
        /// attempt.
        /// </summary>
        private ProcessState state;

        /// <summary>
        /// Outcome of the dialog; it stays Cancel unless the downloaded executable starts.
        /// </summary>
        public MessageBoxResult exit_result = MessageBoxResult.Cancel;

        public CheckForUpdateWnd()
        {
            ObreLin.Log.D("TRACE", "CheckForUpdateWnd()");

            InitializeComponent();
            DataContext = new CheckForUpdateViewModel();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.DebugFormat("TRACE", "CheckForUpdateWnd::OnLoaded()");
            Company.Content = GetAssemblyAttribute<AssemblyCompanyAttribute>(a => a.Company);
            Product.Content = GetAssemblyAttribute<AssemblyProductAttribute>(a => a.Product);
            Copyright.Content = GetAssemblyAttribute<AssemblyCopyrightAttribute>(a => a.Copyright);
            CurSwVersion.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            DownloadResultMsg.Text = "";
            DownloadProgress.Value = 0;
            UpdateChecker();
        }

        private async void UpdateChecker()
        {
            checker = new UpdateChecker(App.Current.AppSettingProfile.CheckUpdateAltUrl);
            if (bWait_For_A_Moment)
            {
                // "msgCheckingSWUpdate"
                string szCheckingMsg = App.L10String("msgCheckingSWUpdate");
                ProcessMsg.Foreground = Brushes.DarkOrange;
                ProcessMsg.Content = szCheckingMsg;
                // Five 350 ms pauses run Thread.Sleep on pool threads so the UI stays responsive.
                // Each await resumes on the UI thread and toggles the text: shown, empty, shown,
                // empty, shown, so it ends visible after about 1.75 s.
                await Task.Factory.StartNew(() => { Thread.Sleep(350); }); ProcessMsg.Content = "";
                await Task.Factory.StartNew(() => { Thread.Sleep(350); }); ProcessMsg.Content = szCheckingMsg;
                await Task.Factory.StartNew(() => { Thread.Sleep(350); }); ProcessMsg.Content = "";
                await Task.Factory.StartNew(() => { Thread.Sleep(350); }); ProcessMsg.Content = szCheckingMsg;
                await Task.Factory.StartNew(() => { Thread.Sleep(350); });
            }


            // The tuple name shadows the field, hence this.info; the field keeps the info for the
            // download and launch steps.
            var (resultStatus, info) = await checker.CheckForUpdatesAsync();
            this.info = info;

            // The state is set whatever the outcome, but OkBtn is left enabled only when a newer
            // version was found, so a download can start only then.
            state = ProcessState.DOWNLOAD_SW;

            if (resultStatus == GtStatus.ERR_NONE)
            {
                if (info.HasNewVersion)
                {
                    OkBtn.IsEnabled = true;
                    CancelBtn.IsEnabled = true;
                    Log.DebugFormat("TRACE",
                        "CheckForUpdatesAsync - SUCCESS ... new SW ver: {0}", info.VerInfo.Version);
                    NewSwVersion.Content = info.VerInfo.Version.ToString();
                    ProcessMsg.Content = App.L10String("msgNewSWUpdates");
                    ProcessMsg.Foreground = Brushes.DarkGreen;
                    ProcessMsg.FontWeight = FontWeights.Bold;
                    DownloadResultMsg.Text = App.L10String("msgSWDownloadAsk");
                    DownloadResultMsg.Foreground = Brushes.DarkGreen;
                }
                else
                {
                    Log.DebugFormat("TRACE",
                        "CheckForUpdatesAsync - SUCCESS ... no new ver.");
                    OkBtn.IsEnabled = false;
                    CancelBtn.IsEnabled = true;
                    ProcessMsg.Content = App.L10String("msgCurIsLatestSW");
                    ProcessMsg.Foreground = Brushes.Black;
                }
            }
            else
            {
                Log.DebugFormat("TRACE", "CheckForUpdatesAsync - ERROR code ({0})", resultStatus.ToString());
                OkBtn.IsEnabled = false;
                CancelBtn.IsEnabled = true;
                ProcessMsg.Content = App.L10String("msgCheckUpdateErrorSW");
                ProcessMsg.Foreground = Brushes.DarkRed;
                ProcessMsg.FontWeight = FontWeights.Bold;
            }
        }

        private async void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("TRACE", "[ACTION] --> CheckForUpdate::OnOkClick()");
            if (state == ProcessState.DOWNLOAD_SW)
            {
                IsDisableClose = true;
                OkBtn.IsEnabled = false;
                CancelBtn.IsEnabled = false;
                DownloadTitle.Foreground = Brushes.DarkRed;
                DownloadValue.Foreground = Brushes.Black;
                // Progress<float> is built on the UI thread, so each report is posted back to that
                // thread and can update the progress bar directly.
                var (resultStatus, info) =
                    await checker.DownloadAsync(new Progress<float>(percentage =>
                    {
                        DownloadProgress.Value = percentage;
                        Log.DebugFormat("TRACE", "DownloadAsync - progress {0}", percentage);
                    }));
                this.info = info;
                // btnUpdateNow
                OkBtn.Content = App.L10String("btnUpdateNow");
                // The state and the button text move to the update step even when the download
                // fails; in that case OkBtn is disabled, so the launch step cannot be reached.
                state = ProcessState.UPDATE_SW;
                if (resultStatus == GtStatus.ERR_NONE)
                {
                    OkBtn.IsEnabled = true;
                    CancelBtn.IsEnabled = true;
                    Log.DebugFormat("TRACE",
                        "DownloadAsync - SUCCESS ... (download/checksum/unzip)");
                    var zipFileInfo = info.LocalZipInfo;
                    var msiFileInfo = info.LocalExeInfo;
                    Log.DebugFormat("TRACE", "   zipFileInfo: \"{0}\"", zipFileInfo?.FullName);
                    Log.DebugFormat("TRACE", "   msiFileInfo: \"{0}\"", msiFileInfo.FullName);
                    ProcessMsg.Content = App.L10String("msgDownloadCompleteSW");
                    ProcessMsg.Foreground = Brushes.DarkGreen;
                    DownloadResultMsg.Text = App.L10String("msgSWUpdateAsk");
                    DownloadResultMsg.Foreground = Brushes.DarkGreen;
                }
                else
                {
                    Log.DebugFormat("TRACE", "DownloadAsync - ERROR code ({0})", resultStatus.ToString());
                    OkBtn.IsEnabled = false;
                    CancelBtn.IsEnabled = true;
                    ProcessMsg.Content = App.L10String("msgDownloadErrorSW");
                    ProcessMsg.Foreground = Brushes.DarkRed;

                    string downloadError;
                    // Not-connected and timeout map to a network message, and a failed data check
                    // maps to a checksum message. Any other status is put into a format string by
                    // its enum name, so {0} becomes resultStatus.ToString().
                    if (resultStatus == GtStatus.ERR_NOT_CONNECTED || resultStatus == GtStatus.ErrTimedout)
                    {
                        downloadError = App.L10String("msgNetworkDownloadErrorSW");
                        DownloadResultMsg.Text = downloadError;
                    }
                    else if (resultStatus == GtStatus.ErrDataVerifyFailed)
                    {
                        downloadError = App.L10String("msgDownloadChecksumErrorSW");
                        DownloadResultMsg.Text = downloadError;
                    }
                    else
                    {
                        downloadError = App.L10String("msgDownloadErrorCode");
                        DownloadResultMsg.Text = String.Format(downloadError, resultStatus.ToString());
                    }
                    DownloadResultMsg.Foreground = Brushes.DarkRed;
                }
                // Cleared once the result is shown, so the user can close or cancel again.
                IsDisableClose = false;
            }
            else if (state == ProcessState.UPDATE_SW)
            {
                IsDisableClose = true;
                OkBtn.IsEnabled = false;
                CancelBtn.IsEnabled = false;

                var zipFileInfo = info.LocalZipInfo;
                var exeFileInfo = info.LocalExeInfo;

                Process p = new Process();
                // The executable is shell-executed from its own folder. Start either throws or
                // returns false on failure, and both are treated as not started.
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.FileName = exeFileInfo.FullName;
                p.StartInfo.WorkingDirectory = exeFileInfo.DirectoryName;

                bool bStatus;
                string startError = "";
                try
                {
                    bStatus = p.Start();
                }
                catch (Exception ex)
                {
                    startError = ex.Message;
                    bStatus = false;
                }

                // Cleared before Close is called; otherwise the Closing handler would cancel the
                // close.
                IsDisableClose = false;

                if (bStatus)
                {
                    OkBtn.IsEnabled = true;
                    CancelBtn.IsEnabled = true;
                    exit_result = MessageBoxResult.OK;
                    this.Close();
                    // The window closes first with exit_result set to OK, then the whole
                    // application exits with code 111, leaving the launched process running.
                    Application.Current.Shutdown(111);
                }
                else
                {
                    OkBtn.IsEnabled = true;
                    CancelBtn.IsEnabled = true;
                    Log.DebugFormat("TRACE",
                        "@@@ execute UpdateSoftware FAIL ({0}: {1})... @@@", exeFileInfo.FullName, startError);
                    CancelBtn.IsEnabled = true;
                    // On failure the dialog just closes, and exit_result remains Cancel.
                    this.Close();
                }
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("TRACE", "[ACTION] --> CheckForUpdate::CancelBtn_Click()");
            exit_result = MessageBoxResult.Cancel;
            this.Close();
        }

        private void downloadSW_Dlg_Closing(object sender, CancelEventArgs e)
        {
            if (IsDisableClose)
            {
                // The close request is refused and the result is reset to Cancel; the window stays
                // open until the running step clears the flag.
                exit_result = MessageBoxResult.Cancel;
                e.Cancel = true;
            }
        }

        public string GetAssemblyAttribute<T>(Func<T, string> value) where T : Attribute
        {
            // GetCustomAttribute yields null when the assembly lacks the attribute, and that value
            // is passed to the selector unchanged.
            T attribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
            return value(attribute);
        }
    }
}
