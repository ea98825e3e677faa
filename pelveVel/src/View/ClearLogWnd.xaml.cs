/*
 * Erases a connected logger's stored tracks, or resets its settings, and reports the outcome in
 * this dialog. The caller sets m_Device and bResetSetting before showing the window; OnLoaded
 * fills the device fields and starts StartClearDataAsync at once. While the device command is
 * awaited, IsDeviceUpdating keeps a BackgroundWorker loop cycling three images as a busy sign, and
 * a Progress callback moves the bar. Some models then need _WaitDevUnPlugAndPlugInAgain, which
 * polls the attached-device list. The OK button doubles as the busy flag: while it is disabled,
 * Window_Closing refuses to close.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using ObreLin;
using ObreLin.Device;
using ObreLin.Utilities;


namespace pelveVel.View
{
    public partial class ClearLogWnd : Window
    {
        #region Class members.
        /// <summary>
        /// Must be assigned before the window is shown, because OnLoaded reads its DeviceInfo
        /// without a null check.
        /// </summary>
        public GtDevice m_Device = null;

        public bool bNeedCheck = true;

        // For {X} button.
        public MessageBoxResult exit_result = MessageBoxResult.Cancel;

        /// <summary>
        /// Picks the operation: true calls ResetAsync and uses the settings messages, false calls
        /// ClearRecordsAsync and uses the clear-data messages.
        /// </summary>
        public bool bResetSetting = false;

        /// <summary>
        /// Shared with the BackgroundWorker thread: its animation loop keeps running until this is
        /// set back to false.
        /// </summary>
        private bool IsDeviceUpdating;
        #endregion


        #region Class initials.
        public ClearLogWnd()
        {
            InitializeComponent();

            // Work is deferred to Loaded so the caller can set the public fields between
            // construction and Show.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.DebugFormat("KENT", "ClearLogWnd::OnLoaded()");
            DeviceType.Text = m_Device.DeviceInfo.Model.ToString();
            DeviceID.Text = m_Device.DeviceInfo.DeviceID;
            // The alias is used only when Settings exists and the alias is non-empty; otherwise
            // the model's DeviceInfo.Name is shown.
            string strAliasName = (m_Device.Settings != null) ?  m_Device.Settings.Feature4.AliasName : null;
            DeviceName.Text = string.IsNullOrEmpty(strAliasName) ? m_Device.DeviceInfo.Name : strAliasName;
            StartClearDataAsync();
        }
        #endregion


        #region UI controls' event handling.
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Prevent closing while the device is being cleared.
            if (OkBtn.IsEnabled == false)
            {
                // OK is disabled for the whole device operation, so the X button has no effect
                // until it finishes and exit_result then stays Cancel.
                e.Cancel = true;
                return;
            }
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("KENT", $"[ACTION] --> ClearLogWnd::OnOkClick()");
            // OK is the only path that sets exit_result to OK.
            exit_result = MessageBoxResult.OK;
            Close();
        }
        #endregion


        #region Class methods.
        private async void StartClearDataAsync()
        {
            Log.DebugFormat("KENT", "");
            Log.DebugFormat("KENT", "**********************************");
            Log.DebugFormat("KENT", "ClearLogWnd::StartClearDataAsync() >>>");

            if (m_Device != null)
            {
                // Disabling OK also blocks closing through Window_Closing until the operation
                // ends.
                OkBtn.IsEnabled = false;

                var progress = new Progress<ProgItem>();
                // Progress is created on the UI thread, so this handler runs there and may touch
                // controls directly.
                progress.ProgressChanged += (object s, ProgItem args) =>
                {
                    // Note: if 'args.Maximum' is 'zero' then show the progress as complete.
                    Log.DebugFormat("KENT", "{0} - Progress {1}", m_Device.PortName, args.ToString());
                    // Position 30 of Maximum 120 gives 25.0 percent; a Maximum of 0 shows 100
                    // instead of dividing by zero.
                    ResetDeviceProgress.Value = (args.Maximum == 0) ? 100.0 : (((double)args.Position) / args.Maximum) * 100.0;
                };
                try
                {
                    string strResultMsg;

                    string strReboot;
                    if (bResetSetting == true)
                        strReboot = App.L10String("msgClearDevDataSetting");
                    else
                        strReboot = App.L10String("msgWaitClearDevData");
                    UpdateFinishMsg.Content = strReboot;

                    IsDeviceUpdating = true;
                    // The animation starts before the await and relies on IsDeviceUpdating already
                    // being true, or the worker loop would exit at once.
                    ProcStatusMsgUsingBgWorker();

                    // Sending command to the device, this may takes some seconds so please place this in background.
                    GtStatus Status;

                    if (bResetSetting == true)
                        Status = await m_Device.ResetAsync(progress);
                    else
                        Status = await m_Device.ClearRecordsAsync(progress);
                    // NotSupported takes the success path, so a device that cannot perform the
                    // command is still reported as cleared and recorded below.
                    if ((Status == GtStatus.ERR_NONE) || (Status == GtStatus.ERR_NOT_SUPPORT))
                    {
                        Log.DebugFormat("KENT", "   ClearRecordsAsync() --> clear device's all data");

                        // UI.
                        if (bResetSetting == true)
                        {
                            // Saved because _WaitDevUnPlugAndPlugInAgain recolors the message
                            // orange and blue; it is restored before the result text is shown.
                            var oldBrush = UpdateFinishMsg.Foreground;
                            if (Status == GtStatus.ERR_NONE)
                            {
                                // Only these two models must be unplugged and replugged after a
                                // settings reset; the await returns only after the device is seen
                                // again.
                                if ((m_Device.Model == GtModel.GT600) || (m_Device.Model == GtModel.GT120))
                                {
                                    await _WaitDevUnPlugAndPlugInAgain();
                                    UpdateFinishMsg.Foreground = oldBrush;
                                    strResultMsg = App.L10String("msgUpdateSettingSuccess_GT600_120");
                                }
                                else
                                {
                                    strResultMsg = App.L10String("msgClearDevDataSettingSuccess");
                                }
                            }
                            else
                            {
                                strResultMsg = App.L10String("msgClearDevDataSettingSuccess");
                            }
                        }
                        else
                        {
                            strResultMsg = App.L10String("msgClearDevDataSuccess");
                        }

                        // Forces a full bar even if the device's last progress report stopped
                        // short.
                        ResetDeviceProgress.Value = 100.0;

                        // IndexOf keeps the device ID from being added twice; it is then taken off
                        // the pending list.
                        if (App.old_dev_AlreadyClearLogList.IndexOf(m_Device.DeviceInfo.DeviceID) == -1)
                            App.old_dev_AlreadyClearLogList.Add(m_Device.DeviceInfo.DeviceID);
                        App.old_dev_NeedClearLogList.Remove(m_Device.DeviceInfo.DeviceID);
                    }
                    else
                    {
                        // On failure the result is shown bold dark red, and neither list is
                        // updated.
                        UpdateFinishMsg.FontWeight = FontWeights.Bold;
                        UpdateFinishMsg.Foreground = Brushes.DarkRed;
                        
                        if (bResetSetting == true)
                            strResultMsg = App.L10String("msgWrDevSettingError");
                        else
                            strResultMsg = App.L10String("msgClearDevDataError");
                    }

                    // Ends the worker's animation loop within about one second.
                    IsDeviceUpdating = false;

                    UpdateFinishMsg.Content = strResultMsg;

                    Log.DebugFormat("KENT", "   ... RESULT: {0} <<<", Status);
                }
                catch (Exception exception)
                {
                    // Also stops the animation and shows the failure message in bold dark red.
                    IsDeviceUpdating = false;
                    Log.DebugFormat("KENT", "@@@ ClearRecordsAsync FAIL ({0})... @@@", exception.Message);
                    UpdateFinishMsg.FontWeight = FontWeights.Bold;
                    UpdateFinishMsg.Foreground = Brushes.DarkRed;
                    UpdateFinishMsg.Content = (bResetSetting == true) ? App.L10String("msgWrDevSettingError") : App.L10String("msgClearDevDataError");
                }
                // Runs after both success and failure, which lets the dialog close again.
                OkBtn.IsEnabled = true;
            }

            Log.DebugFormat("KENT", "ClearLogWnd::StartClearDataAsync() <<<");
            Log.DebugFormat("KENT", "**********************************");
            Log.DebugFormat("KENT", "");
        }


        private void ProcStatusMsgUsingBgWorker()
        {
            // Created on the UI thread, so ProgressChanged is raised back on that thread and can
            // change image visibility.
            BackgroundWorker objBgWorker = new BackgroundWorker();
            objBgWorker.WorkerReportsProgress = true;

            objBgWorker.DoWork += workProcStatusMsgMain;
            objBgWorker.ProgressChanged += workProgressStatusChanged;

            objBgWorker.RunWorkerAsync();
        }


        private void workProcStatusMsgMain(object sender, DoWorkEventArgs e)
        {
            Log.DebugFormat("KENT", ">>> workProcStatusMsgMain() >>>");

            BackgroundWorker worker = sender as BackgroundWorker;

            // Counts one tick per second: each pass sleeps twice for 500 ms.
            int progress = 0;
            while(IsDeviceUpdating)
            {
                worker.ReportProgress(progress);
                System.Threading.Thread.Sleep(500);

                progress++;
                System.Threading.Thread.Sleep(500);
            }

            Log.DebugFormat("KENT", "<<< workProcStatusMsgMain() <<<");
        }


        private void workProgressStatusChanged(object sender, ProgressChangedEventArgs e)
        {
            // Ticks 0, 1, 2 show images 1, 2, 3, and tick 3 wraps back to image 1, giving a
            // repeating three-step sign.
            int nCase = e.ProgressPercentage % 3;
            switch(nCase)
            {
                case 0:
                     TransImg1.Visibility = Visibility.Visible;
                     TransImg2.Visibility = Visibility.Hidden;
                     TransImg3.Visibility = Visibility.Hidden;
                     break;
                case 1:
                     TransImg1.Visibility = Visibility.Hidden;
                     TransImg2.Visibility = Visibility.Visible;
                     TransImg3.Visibility = Visibility.Hidden;
                     break;
                case 2:
                     TransImg1.Visibility = Visibility.Hidden;
                     TransImg2.Visibility = Visibility.Hidden;
                     TransImg3.Visibility = Visibility.Visible;
                     break;
            }
        }


        /// <summary>
        /// Waits in two phases, first until the device's ID disappears from the attached devices,
        /// then until it reappears. Neither loop has a limit, so the await lasts as long as the
        /// user takes.
        /// </summary>
        async Task _WaitDevUnPlugAndPlugInAgain()
        {
            int nCheckCount = 0;

            UpdateFinishMsg.Foreground = Brushes.DarkOrange;
            while (true)
            {
                // Even counts show the prompt for 1000 ms and odd counts blank it for 500 ms, so
                // the text blinks in a 1.5 s cycle.
                bool bShowMsg = ((nCheckCount % 2) == 0) ? true : false;
                UpdateFinishMsg.Content = bShowMsg ? App.L10String("msgUpdateSettingUnplug_GT600_120") : App.L10String("");
                // The sleep runs on a pool thread so the UI thread stays responsive during the
                // wait.
                await Task.Factory.StartNew(() =>
                {
                    // waiting 1 or 0.5 seconds.
                    System.Threading.Thread.Sleep(bShowMsg ? 1000 : 500);
                });

                // In this phase a true value means the device is no longer attached; finding its
                // ID clears it.
                bool DevFound = true;

                foreach (var dev in GtDeviceManager.Instance.AttachedDevices)
                {
                    if (m_Device.DeviceID == dev.DeviceInfo.DeviceID)
                    {
                        DevFound = false;
                        break;
                    }
                }
                if (DevFound == true)
                    break;

                nCheckCount++;
            }

            //**********************************************************
            //  Device unplugged, so show "wait device plug in..."
            //**********************************************************
            nCheckCount = 0;
            // Blue marks the second phase, which waits for the same device ID to come back.
            UpdateFinishMsg.Foreground = Brushes.DarkBlue;
            while (true)
            {
                bool bShowMsg = ((nCheckCount % 2) == 0) ? true : false;
                UpdateFinishMsg.Content = bShowMsg ? App.L10String("msgUpdateSettingWaitPlugIn_GT600_120") : App.L10String("");
                await Task.Factory.StartNew(() =>
                {
                    // waiting 1 or 0.5 seconds.
                    System.Threading.Thread.Sleep(bShowMsg ? 1000 : 500);
                });

                bool DevFound = false;
                foreach (var dev in GtDeviceManager.Instance.AttachedDevices)
                {
                    if (m_Device.DeviceID == dev.DeviceInfo.DeviceID)
                    {
                        DevFound = true;
                        break;
                    }
                }
                // Leaves as soon as the ID is attached again, whatever its port.
                if (DevFound == true)
                    break;

                nCheckCount++;
            };
        }
        #endregion
    }
}
