/*
 * Modal password prompt for a device. The caller must set device and Owner first, and may set
 * image_style and org_title. Loaded fills in the device labels, records the dialog's offset from
 * its owner and starts a background watcher. Each second the watcher checks that the device is
 * still attached and closes the dialog when it is gone. OK stops the watcher and awaits
 * device.UnlockAsync. On success it stores an encrypted token in the device profile and returns
 * OK. Each failure uses one of three attempts and restarts the watcher. After the last failure the
 * reset and clear dialogs are offered. The caller reads exit_result, IsResetPassword and the
 * position fields.
 */
using ObreLin.Device;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using static pelveVel.Model.AppDataModel;

namespace pelveVel.View
{
    /// <summary>
    /// PasswordDlg.xaml 的互動邏輯
    /// </summary>
    public partial class PasswordDlg : Window
    {
        /// <summary>
        /// Icon style handed to the view model at load.
        /// </summary>
        public dialog_mode image_style;
        public ObreLin.Device.GtDevice device;
        /// <summary>
        /// Holds the entered password only while an unlock is in progress. Cancel and every
        /// completed unlock attempt leave it null.
        /// </summary>
        public string password;
        /// <summary>
        /// Prefix for the retry message. If the caller leaves it null, the message text is captured
        /// once at load, so repeated loads do not stack prefixes.
        /// </summary>
        public string org_title;

        private pelveVel.ViewModel.PwdDlgViewModel ViewModel
        {
            get { return (pelveVel.ViewModel.PwdDlgViewModel)DataContext; }
        }
        /// <summary>
        /// Becomes OK only after a successful unlock; every other way out leaves Cancel.
        /// </summary>
        public MessageBoxResult exit_result = MessageBoxResult.Cancel;

        private bool IsCheckingPassword = false;
        /// <summary>
        /// Number of wrong passwords allowed; the third failure leads to the reset path.
        /// </summary>
        private int RetryPwdCount = 3;
        /// <summary>
        /// False from Loaded until Closed, true otherwise.
        /// </summary>
        public bool IsWinClose = true;
        public bool IsResetPassword = false;
        /// <summary>
        /// Offset from the owner, recorded at load; dLeftPos and dTopPos hold the window position
        /// at close.
        /// </summary>
        public double dLeftOffsetPos = 0;
        public double dTopOffsetPos = 0;
        public double dLeftPos = 0;
        public double dTopPos = 0;
        /// <summary>
        /// Loop flag read by the worker thread. Clearing it ends the loop within about a second.
        /// </summary>
        private bool bKeepWatch = true;

        public PasswordDlg()
        {
            InitializeComponent();

            // The dialog is centred on its owner. Loaded also reads Owner.Left and Owner.Top, so
            // Owner must be set.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "    DEVICE: {0}", device.ToString());

            ViewModel.SetPwdDlgIcon = image_style;

            string msgFmt = App.L10String("msgDevType");
            DeviceType.Text = string.Format(msgFmt, device.DeviceInfo.Model.ToString(), device.PortName);
            DeviceID.Text = device.DeviceInfo.DeviceID;
            DeviceName.Text = string.IsNullOrEmpty(device.DeviceInfo.Alias) ? device.DeviceInfo.Name : device.DeviceInfo.Alias;

            // The title shows the alias when there is one, otherwise the device name.
            Title = Title + ": " + DeviceName.Text;
            if (org_title == null)
            {
                org_title = PasswordMsg.Text;
            }

            PasswordTxt.Focus();

            IsWinClose = false;

            dLeftOffsetPos = this.Left - Owner.Left;
            dTopOffsetPos = this.Top - Owner.Top;

            ProcWatchDevExistBgWorker();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "    DEVICE: {0}", device.ToString());

            dLeftPos = this.Left;
            dTopPos = this.Top;

            bKeepWatch = false;

            IsWinClose = true;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            ObreLin.Log.D(App.LTAG, "[ACTION] --> PasswordDlg::OkBtn_Click()");

            StartCheckPasswordAsync();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ObreLin.Log.D(App.LTAG, "[ACTION] --> PasswordDlg::CancelBtn_Click()");

            bKeepWatch = false;

            password = null;

            this.Close();
        }

        private async void StartCheckPasswordAsync()
        {
            ObreLin.Log.DebugFormat(App.LTAG, "");
            ObreLin.Log.DebugFormat(App.LTAG, "******************************************");
            ObreLin.Log.DebugFormat(App.LTAG, "PasswordDlg::StartCheckPasswordAsync() >>>");

            if (device != null)
            {
                // The flag makes Window_Closing refuse to close, and the buttons are disabled
                // until the unlock call returns or throws.
                IsCheckingPassword = true;
                OkBtn.IsEnabled = false;
                CancelBtn.IsEnabled = false;

                try
                {
                    var app_profile = (Application.Current as App).AppSettingProfile;

                    password = PasswordTxt.Password;
                    string DeviceID = device.DeviceInfo.DeviceID;

                    // The first eight characters of DeviceID are passed as both key arguments, so
                    // DeviceID needs at least eight characters; otherwise Substring throws and the
                    // catch below re-enables the buttons. The token is computed now but saved only
                    // if the unlock succeeds.
                    string privateToken = pelveVel.Model.AppDataModel.DES_Encrypt(password, DeviceID.Substring(0, 8), DeviceID.Substring(0, 8));

                    // The watcher is stopped before the await so it cannot close the dialog in the
                    // middle of the unlock; only the retry path restarts it.
                    bKeepWatch = false;

                    var status = await device.UnlockAsync(password);

                    password = null;

                    ObreLin.Log.DebugFormat(App.LTAG, "PasswordDlg::UnlockAsync() ... RESULT: {0} <<<", status);

                    this.IsCheckingPassword = false;
                    OkBtn.IsEnabled = true;
                    CancelBtn.IsEnabled = true;

                    if (status == ObreLin.GtStatus.ERR_NONE)
                    {
                        exit_result = MessageBoxResult.OK;

                        var device_profile = app_profile.GetAppDeviceInfo(DeviceID, true);

                        // 如果解鎖成功 先修改設定
                        device_profile.IsEnablePwd = !string.IsNullOrEmpty(privateToken);
                        // The flag and the token are written together, and Save persists both
                        // before the dialog closes.
                        device_profile.PrivateToken = privateToken;
                        app_profile.Save();

                        this.Close();
                    }
                    else
                    {
                        // The count starts at 3: the first failure leaves 2, the second leaves 1
                        // and the third reaches 0 and opens the reset dialog.
                        RetryPwdCount--;
                        if (RetryPwdCount <= 0)
                        {
                            // The dialog is hidden rather than closed, because it is the owner of
                            // the dialogs shown next.
                            this.Visibility = Visibility.Hidden;

                            PasswordResetDlg dlg = new PasswordResetDlg()
                            {
                                Title = Title,
                                Owner = this,
                            };

                            dlg.ShowDialog();

                            // Only OK from the reset dialog opens ClearLogWnd with bResetSetting
                            // true. IsResetPassword is set after it returns, whatever its outcome.
                            if (dlg.exit_result == MessageBoxResult.OK)
                            {
                                this.Visibility = Visibility.Hidden;

                                ClearLogWnd log_dlg = new ClearLogWnd()
                                {
                                    Owner = this,
                                    m_Device = device,
                                    bResetSetting = true,
                                    bNeedCheck = false,
                                };

                                log_dlg.ShowDialog();

                                this.IsResetPassword = true;
                            }

                            // Both reset outcomes close this dialog with exit_result still Cancel.
                            this.Close();
                        }
                        else
                        {
                            PasswordMsg.FontWeight = FontWeights.Bold;
                            PasswordMsg.Foreground = System.Windows.Media.Brushes.DarkRed;

                            string msgFmt = App.L10String("msgRemainRetryCount");
                            // The localized format receives the original message and the number of
                            // attempts left.
                            PasswordMsg.Text = string.Format(msgFmt, org_title, RetryPwdCount);

                            PasswordTxt.Password = "";
                            PasswordTxt.Focus();

                            bKeepWatch = true;
                            // A new worker is started, because the earlier loop ended when
                            // bKeepWatch was cleared.
                            ProcWatchDevExistBgWorker();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // RetryPwdCount is not decremented here, so an exception does not use up an
                    // attempt.
                    ObreLin.Log.DebugFormat(App.LTAG, "@@@ UnlockAsync FAIL ({0})... @@@", ex.Message);

                    this.IsCheckingPassword = false;
                    OkBtn.IsEnabled = true;
                    CancelBtn.IsEnabled = true;
                }
            }

            ObreLin.Log.DebugFormat(App.LTAG, "PasswordDlg::StartCheckPasswordAsync() <<<");
            ObreLin.Log.DebugFormat(App.LTAG, "******************************************");
            ObreLin.Log.DebugFormat(App.LTAG, "");
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IsCheckingPassword)
            {
                // Blocks every close, including the title-bar button, while an unlock is pending.
                e.Cancel = true;
            }
        }

        #region // WORK: 監看 uSD 移除 //

        /// <summary>
        /// Creates a new BackgroundWorker on each call; progress reports are raised on the UI
        /// thread that started it.
        /// </summary>
        private void ProcWatchDevExistBgWorker()
        {
            ObreLin.Log.DebugFormat(App.LTAG, "    >>> WORK: ProcWatchDevExistBgWorker() >>>");

            System.ComponentModel.BackgroundWorker bgWorker = new System.ComponentModel.BackgroundWorker();
            bgWorker.WorkerReportsProgress = true;
            bgWorker.DoWork += workProcLongJob;
            bgWorker.ProgressChanged += workProgressChanged;
            bgWorker.RunWorkerAsync();

            ObreLin.Log.DebugFormat(App.LTAG, "    <<< WORK: ProcLongJobUsingBgWorker() <<<");
        }

        private void workProcLongJob(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "    >>> WORK: workProcLongJob() >>>");

            System.ComponentModel.BackgroundWorker worker = (sender as System.ComponentModel.BackgroundWorker);

            // One-second delay before the first check, then one ReportProgress each second until
            // bKeepWatch is false.
            System.Threading.Thread.Sleep(1000);

            while (bKeepWatch)
            {
                System.Threading.Thread.Sleep(1000);
                worker.ReportProgress(0);
            }

            ObreLin.Log.DebugFormat(App.LTAG, "    <<< WORK: workProcLongJob() <<<");
        }

        private void workProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "    WORK: e.ProgressPercentage ... {0}", e.ProgressPercentage);

            // Returns as soon as the device's ID is found among the attached devices. If none
            // matches, the watch stops and the dialog closes with exit_result still Cancel.
            GtDevice[] devices = GtDeviceManager.Instance.AttachedDevices;

            foreach (var item in devices)
            {
                if (device.DeviceID.Equals(item.DeviceID))
                {
                    return;
                }
            }

            this.bKeepWatch = false;
            this.Close();
            return;
        }

        #endregion // WORK: 監看 uSD 移除 //
    }
}
