/*
 * Window that runs a firmware upgrade of one GtDevice and animates its status. The caller sets
 * device, fwInfo, upgrade_node and optionally org_title before showing it; OnLoaded hands these to
 * the view model and starts a BackgroundWorker whose counter, reported as progress, selects what
 * the UI-thread handler shows: the connected message, the ready title, a rotating three-image
 * animation, the result message and a final blink. OK asks for confirmation and starts
 * StartUpgradeFWAsync, which sets IsUpgradeFW and IsUpgradeFinish; the worker polls these flags,
 * and the Closing handler refuses to close while IsUpgradeFW is set. exit_result tells the caller
 * how the window ended.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pelveVel.ViewModel;

using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using ObreLin.Utilities;

using local = pelveVel;

namespace pelveVel.View
{
	/// <summary>
	/// FWUpgradeWnd.xaml 的互動邏輯
	/// </summary>
	public partial class FWUpgradeWnd : Window
	{
		/// <summary>
		/// Progress values work as markers: below 50 is the connection phase, 50 sets the title, 51
		/// to 99 drive the upgrade animation, 100 shows the result message and values above 100
		/// make it blink.
		/// </summary>
		private const int DEVICE_IS_READY_FOR_DOWNLOAD_VAL = 50;
		private const int WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL = 100;

		/// <summary>
		/// Kept so RestToInitialStatus can put the title back after a device alias was added to it;
		/// OnLoaded fills it from Title when the caller left it null.
		/// </summary>
		public string org_title;
		public string comport_name;
		/// <summary>
		/// After a successful upgrade its NodeName and DevInfo are replaced with the device's new
		/// information.
		/// </summary>
		public local.ViewModel.TreeDataNodeItem upgrade_node;
		public GtDevice device;
		public GtFirmware.Manifest fwInfo;

		/// <summary>
		/// Public and read from the worker thread and the Closing handler; StartUpgradeFWAsync
		/// holds it true from before the firmware call until that call has ended.
		/// </summary>
		public bool IsUpgradeFW;
		private bool IsUpgradeFinish;
		/// <summary>
		/// Set by the Closed handler; the worker's second loop checks it at every pass and ends
		/// within one 500 ms sleep.
		/// </summary>
		private bool IsWinClose;

        private local.ViewModel.FWUpgradeViewModel ViewModel
		{
			// The view model assigned in the constructor.
			get { return (local.ViewModel.FWUpgradeViewModel)DataContext; }
		}
		/// <summary>
		/// Becomes OK only when the Finish button closes the window after an upgrade; every other
		/// way out leaves Cancel.
		/// </summary>
		public MessageBoxResult exit_result = MessageBoxResult.Cancel;

		public FWUpgradeWnd ()
		{
			Log.D("DEVLOG", "FWUpgradeWnd()");
			InitializeComponent ();
			// Set before Loaded fires, so the ViewModel property is usable in OnLoaded.
			this.DataContext = new local.ViewModel.FWUpgradeViewModel();
			this.Loaded += OnLoaded;
		}

		private void OnLoaded (object sender, RoutedEventArgs e)
		{
			Log.DebugFormat("DEVLOG", "FWUpgradeWnd::OnLoaded()");
			if (this.org_title == null) this.org_title = this.Title;
			// device must already be set here: its Settings and DeviceInfo are read below to fill
			// the name field.
			this.ViewModel.device = this.device;
			this.ViewModel.fwInfo = this.fwInfo;
			this.ViewModel.InvokeMessage ();
			// A non-empty alias from the device settings wins over the device name; without
			// settings the device name is used.
			string nickname = (this.device.Settings != null) ? this.device.Settings.Feature4.AliasName : "";
			this.DeviceName.Text = (string.IsNullOrEmpty(nickname)) ? this.device.DeviceInfo.Name : nickname;
			this.RestToInitialStatus();
		}
		private void upgradeDlg_Closed(object sender, EventArgs e)
		{
			Log.DebugFormat("DEVLOG", "    DEVICE: {0}", (this.device != null ? this.device.ToString() : "null"));
			// Read by the worker on its own thread, which then leaves its loop.
			this.IsWinClose = true;
		}

		public void RestToInitialStatus()
		{
			Log.DebugFormat("DEVLOG", "%%%%%% >>>");
			Log.DebugFormat("DEVLOG", "FWUpgradeWnd::RestToInitialStatus()");
			if (this.device == null) {
				Log.DebugFormat("DEVLOG", "    WAITTING FOR DEVICE PLUG IN...");
			}
			else {
				Log.DebugFormat("DEVLOG", "    DEVICE: {0}", this.device.ToString());
			}
			// Every field the upgrade changes is reset, including IsUpgradeFinish, and then a new
			// status worker is started.
			this.comport_name = "";
			this.Title = this.org_title;
			this.PlugInMsg.Content = "";
			this.PlugInMsg.Foreground = Brushes.DarkRed;
			this.UpgradeResultMsg.Text = "";
			this.UpgradeProgress.Value = 0;
			this.IsUpgradeFinish = false;
			this.TransImg1.Visibility = Visibility.Hidden;
			this.TransImg2.Visibility = Visibility.Hidden;
			this.TransImg3.Visibility = Visibility.Hidden;
			// Each call starts a further worker; none is stopped here.
			this.ProcStatusMsgUsingBgWorker ();
			Log.DebugFormat("DEVLOG", "%%%%%% <<< ... {0}", this.Title);
		}

		private void ProcStatusMsgUsingBgWorker ()
		{

			// With no device only Cancel is usable; with a device the "waiting for connection"
			// message is shown until the worker replaces it.
			if (this.device == null) {
				this.OkBtn.IsEnabled = false;
				this.CancelBtn.IsEnabled = true;
			}
			else {
				string msg = App.L10String("msgWaitDevConnectedFW");
				this.PlugInMsg.Content = msg;
				this.PlugInMsg.Foreground = Brushes.DarkRed;
			}


			// WorkerReportsProgress must be true or ReportProgress throws
			// InvalidOperationException.
			BackgroundWorker worker_proc_status_msg = new BackgroundWorker (){ WorkerReportsProgress =true};
			worker_proc_status_msg.DoWork += workProcStatusMsgMain;
			worker_proc_status_msg.ProgressChanged += workProgressStatusChanged;
			Log.DebugFormat("DEVLOG", "    ==> BackgroundWorker.RunWorkerAsync() ... WATCH DEVICE STATUS & SHOW MESSAGE");
			worker_proc_status_msg.RunWorkerAsync();

		}

		private void workProcStatusMsgMain (Object sender, DoWorkEventArgs e)
		{
			Log.DebugFormat("DEVLOG", ">>> workProcStatusMsgMain() >>>");
			BackgroundWorker worker = sender as BackgroundWorker;


			// First phase: reports 45 to 49, 300 ms apart, about 1.5 s in all, each carrying the
			// device; the handler shows the green connected message for each.
			int cnt_down = 0;

			// wait time tune, let user have time to know upgrade message
			if (!this.IsWinClose) {
				Log.DebugFormat("DEVLOG", "    DEVICE: {0}", this.device.ToString());

				cnt_down = 45;
				while (cnt_down < DEVICE_IS_READY_FOR_DOWNLOAD_VAL) {

					worker.ReportProgress (cnt_down, this.device);
					cnt_down += 1;
					System.Threading.Thread.Sleep (300);
				}

			}


			// Second phase: nothing is reported until IsUpgradeFW is set; the first report is then
			// 50, which sets the title, followed by 51, 52 and so on every 500 ms.
			cnt_down = DEVICE_IS_READY_FOR_DOWNLOAD_VAL; // from DEVICE_IS_READY to WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL - 1
			while (!this.IsWinClose) {

				// A missing device ends the worker at once.
				if (this.device == null) {
					break;
				}

				// upgrade FW is finish
				if (this.IsUpgradeFinish) {
					// On finish the counter jumps to 100 for the result message, then 101 to 106
					// blink it; 107 ends the loop. That is seven reports about 3.5 s long, the
					// last one, 106, being even and so leaving the message visible.
					if (cnt_down < WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL) {
						cnt_down = WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL;
					}
					else if (cnt_down > WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL + 6) {
						break;
					}

					worker.ReportProgress (cnt_down, this.device);
					System.Threading.Thread.Sleep (500);
					cnt_down += 1;
				}
				else {

					// watching device is upgrading FW
					if (this.IsUpgradeFW) {
						// Keeps the animation in 51..99 while the upgrade runs: after 99 is
						// reported the counter, now 100, is put back to 51, so 100 is only reached
						// through the finish branch.
						if (cnt_down >= WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL)
							cnt_down = DEVICE_IS_READY_FOR_DOWNLOAD_VAL + 1;

						worker.ReportProgress (cnt_down, this.device);
						cnt_down += 1;
					}
					// Polling interval while waiting for the upgrade to start or to end.
					System.Threading.Thread.Sleep (500);
				}
			}
			Log.DebugFormat("DEVLOG", "<<< workProcStatusMsgMain() <<<");
		}
		private void workProgressStatusChanged (Object sender, ProgressChangedEventArgs e)
		{
			// Runs on the UI thread, since the worker was started from it; UserState is the device
			// the worker passed, which can be null.
			GtDevice valueDevice = e.UserState as GtDevice;
			bool isVisible;

			if (e.ProgressPercentage < DEVICE_IS_READY_FOR_DOWNLOAD_VAL) {

				if (valueDevice == null) {

					// Odd values hide the message and even ones show it, so it blinks once per
					// report.
					isVisible = (e.ProgressPercentage % 2 != 0);
					this.PlugInMsg.Foreground = Brushes.DarkRed;
					this.PlugInMsg.Visibility = isVisible ? Visibility.Hidden : Visibility.Visible;
					return;
				}
				Log.DebugFormat("DEVLOG", "    DEVICE IS PLUG IN... ({0} ... {1}: {2} ... {3})",
					 valueDevice.PortName,
					 string.IsNullOrEmpty(valueDevice.DeviceInfo.Alias) ? valueDevice.DeviceInfo.Name : valueDevice.DeviceInfo.Alias,
					 valueDevice.Model,
					 valueDevice.DeviceInfo.DeviceID);

                // Every message here is formatted with the same four arguments: port name, alias
                // or else device name, model and device ID.
                string msg = App.L10String("msgDevConnectedFW");
				this.PlugInMsg.Content = string.Format(msg,
					 valueDevice.PortName,
					 string.IsNullOrEmpty(valueDevice.DeviceInfo.Alias) ? valueDevice.DeviceInfo.Name : valueDevice.DeviceInfo.Alias,
					 valueDevice.Model,
					 valueDevice.DeviceInfo.DeviceID);
				this.PlugInMsg.Foreground = Brushes.DarkGreen;
				this.PlugInMsg.Visibility = Visibility.Visible;
				return;
			}

			// Shows the result message in black and hides the animation images.
			if (e.ProgressPercentage == WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL) {
				Log.DebugFormat("DEVLOG", "    DEVICE DOWNLOA IS FINISH...");

				string msg = App.L10String("msgDevUpgradeSuccess");
				this.PlugInMsg.Content = string.Format(msg,
					valueDevice.PortName,
					string.IsNullOrEmpty (valueDevice.DeviceInfo.Alias) ? valueDevice.DeviceInfo.Name : valueDevice.DeviceInfo.Alias,
					valueDevice.Model,
					valueDevice.DeviceInfo.DeviceID);
				this.PlugInMsg.Visibility = Visibility.Visible;
				this.PlugInMsg.Foreground = Brushes.Black;
				this.TransImg1.Visibility = Visibility.Hidden;
				this.TransImg2.Visibility = Visibility.Hidden;
				this.TransImg3.Visibility = Visibility.Hidden;
				return;
			}

			// Blink phase after the result: odd values hide the message, even values show it.
			if (e.ProgressPercentage > WAIT_FOR_DEVICE_DOWNLOAD_FINISH_VAL) {
				isVisible = (e.ProgressPercentage % 2 != 0);
				this.PlugInMsg.Foreground = Brushes.Black;
				this.PlugInMsg.Visibility = isVisible ? Visibility.Hidden : Visibility.Visible;
				return;

			}

			// Only the title changes at 50; message and images stay as they were.
			if (e.ProgressPercentage == DEVICE_IS_READY_FOR_DOWNLOAD_VAL) {
				Log.DebugFormat("DEVLOG", "    DEVICE READY FOR UPGRADE...");

                string aliasname = (string.IsNullOrEmpty(valueDevice.DeviceInfo.Alias)) ?
								valueDevice.DeviceInfo.Name : valueDevice.DeviceInfo.Alias;
				this.Title = this.org_title + ": " + aliasname;
				return;
			}

			// Values 51 to 99: the start-upgrade message in dark blue, plus the rotating images.
			if (valueDevice != null) {
				string msg = App.L10String("msgStartUpgradeFW");
				this.PlugInMsg.Content = string.Format(msg,
					valueDevice.PortName,
					string.IsNullOrEmpty (valueDevice.DeviceInfo.Alias) ? valueDevice.DeviceInfo.Name : valueDevice.DeviceInfo.Alias,
					valueDevice.Model,
					valueDevice.DeviceInfo.DeviceID);
			}
			this.PlugInMsg.Visibility = Visibility.Visible;
			this.PlugInMsg.Foreground = Brushes.DarkBlue;


			// Value mod 3 picks the visible image: 51 shows the first, 52 the second, 53 the
			// third, 54 the first again.
			int image_count = e.ProgressPercentage % 3;
			if (image_count == 0) {
				this.TransImg1.Visibility = Visibility.Visible;
				this.TransImg2.Visibility = Visibility.Hidden;
				this.TransImg3.Visibility = Visibility.Hidden;
			}
			else if (image_count == 1) {
				this.TransImg1.Visibility = Visibility.Hidden;
				this.TransImg2.Visibility = Visibility.Visible;
				this.TransImg3.Visibility = Visibility.Hidden;
			}
			else  {
				this.TransImg1.Visibility = Visibility.Hidden;
				this.TransImg2.Visibility = Visibility.Hidden;
				this.TransImg3.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// async void: the caller does not wait for it; exceptions from the firmware call are
		/// caught below and shown as an error message.
		/// </summary>
		private async void StartUpgradeFWAsync ()
		{
			Log.DebugFormat("DEVLOG", "");
			Log.DebugFormat("DEVLOG", "*************************************");
			Log.DebugFormat("DEVLOG", "FWUpgradeWnd::StartUpgradeFWAsync() >>>");

			if (this.device != null) {
				// Set before the firmware call so the worker starts the animation and the window
				// refuses to close.
				IsUpgradeFW = true;

				// Both buttons stay disabled until the result is known, so the upgrade can be
				// neither started twice nor cancelled.
				this.OkBtn.IsEnabled = false;
				this.CancelBtn.IsEnabled = false;


				// Progress<T> made on the UI thread raises ProgressChanged there, so the bar can
				// be set directly.
				var progress = new Progress<ProgItem>();
				progress.ProgressChanged += (s, args) => {
					Log.DebugFormat("DEVLOG", "{0} - Progress {1}", this.device.PortName, args.ToString());
					// Percent of Position over Maximum; for example 512 of 2048 gives 25, and a
					// Maximum of 0 gives 100.
					this.UpgradeProgress.Value = (args.Maximum == 0) ? 100 : (((double)(args.Position) / (double)(args.Maximum)) * 100);
				};
				try {
					var fw = new GtFirmware(this.fwInfo);

					var hr = await this.device.UpdateFirmwareAsync(fw, progress);
					Log.DebugFormat("DEVLOG", "FWUpgradeWnd::StartUpgradeFWAsync() ... RESULT: {0} <<<", hr);
					if (hr == GtStatus.ERR_NONE) {
						// A bar still at 0 means no progress report came in, which is treated as
						// the firmware needing no upgrade.
						if (this.UpgradeProgress.Value == 0) {
							Log.DebugFormat("DEVLOG", "--> no need to upgrade FW");
							this.UpgradeProgress.Value = 100;
							string msgNoUpgrade = App.L10String("msgNoUpgradeFW");
							this.UpgradeResultMsg.Text = msgNoUpgrade;
							this.UpgradeResultMsg.Foreground = Brushes.Black;
						}
						else {
							this.UpgradeProgress.Value = 100;
							string msgUpg = App.L10String("msgUpgradeSuccessFW");
							this.UpgradeResultMsg.Text = msgUpg;
							this.UpgradeResultMsg.Foreground = Brushes.DarkGreen;
						}

						Log.DebugFormat("DEVLOG", "### >>> ###");
						Log.DebugFormat("DEVLOG", "");
						Log.DebugFormat("DEVLOG", "##> FW_VER: {0} ... device.DeviceInfo.FirmwareVersion",
						                    this.device.DeviceInfo.FirmwareVersion);
						Log.DebugFormat("DEVLOG", "##> FW_VER: {0} ... upgrade_node.DevInfo.FirmwareVersion",
						                    this.upgrade_node.DevInfo.FirmwareVersion);
						// The database entry is read before and after the update only to log its
						// firmware version next to the device's and the node's.
						var devInfoNew = GtDbUtils.GetDeviceItem(this.device.DeviceID);
						Log.DebugFormat("DEVLOG", "##> FW_VER: {0} ... devInfoNew.FirmwareVersion",
						                    devInfoNew.FirmwareVersion);
						Log.DebugFormat("DEVLOG", "--- Using AddDeviceItem() to Update DB Content: device's DevInfo ---");
						GtDbUtils.AddDeviceItem(this.device.DeviceInfo, true);
						Log.DebugFormat("DEVLOG", "--- Using GetDeviceSettingsAsync() to Reflash Content: upgrade_node.DevInfo ---");
						upgrade_node.NodeName = string.IsNullOrEmpty (device.DeviceInfo.Alias) ? device.DeviceInfo.Name : device.DeviceInfo.Alias;
						upgrade_node.DevInfo = this.device.DeviceInfo;
						Log.DebugFormat("DEVLOG", "##> FW_VER: {0} ... device.DeviceInfo.FirmwareVersion",
						                    this.device.DeviceInfo.FirmwareVersion);
						Log.DebugFormat("DEVLOG", "##> FW_VER: {0} ... upgrade_node.DevInfo.FirmwareVersion",
						                    this.upgrade_node.DevInfo.FirmwareVersion);
						devInfoNew = GtDbUtils.GetDeviceItem(this.device.DeviceID);
						Log.DebugFormat("DEVLOG", "##> FW_VER: {0} ... devInfoNew.FirmwareVersion",
						                    devInfoNew.FirmwareVersion);
						Log.DebugFormat("DEVLOG", "");
						Log.DebugFormat("DEVLOG", "### <<< ###");

						// With IsUpgradeFinish set below, the next OK click closes the window with
						// exit_result OK.
						this.OkBtn.Content = App.L10String("btnFinishContent");
						this.OkBtn.IsEnabled = true;
					}
					else {
						string msg = App.L10String("msgUpgradeErrorFW");
						this.UpgradeResultMsg.Text = msg;
						this.UpgradeResultMsg.Foreground = Brushes.Red;
						// On failure only Cancel is enabled again; OK stays disabled.
						this.CancelBtn.IsEnabled = true;
					}
				}
				catch (Exception ex)
				{
					Log.DebugFormat("DEVLOG", "@@@ UpdateFirmwareAsync FAIL ({0}: {1})... @@@", ex.HResult, ex.Message);
					string msg = App.L10String("msgUpgradeErrorFW");
					this.UpgradeResultMsg.Text = msg;
					this.UpgradeResultMsg.Foreground = Brushes.Red;
					this.CancelBtn.IsEnabled = true;
				}
			}
			// Set on success, failure and a missing device alike; the worker then enters its
			// finish phase and the window may close again.
			IsUpgradeFinish = true;
			IsUpgradeFW = false;
			Log.DebugFormat("DEVLOG", "FWUpgradeWnd::StartUpgradeFWAsync() <<<");
			Log.DebugFormat("DEVLOG", "*************************************");
			Log.DebugFormat("DEVLOG", "");
		}

		private void OkBtn_Click(object sender, RoutedEventArgs e)
		{
			Log.D("DEVLOG", "[ACTION] --> FWUpgradeWnd::OnOkClick()");
			// Before an upgrade OK asks for confirmation and starts it; once an upgrade has
			// finished, OK closes the window.
			if (!this.IsUpgradeFinish) {
				var msgResult = MessageBox.Show(App.L10String("msgFWUpgradeAsk"), App.L10String("dlgUpgradeFW"),
				                                MessageBoxButton.YesNo, MessageBoxImage.Question);

				if (msgResult == MessageBoxResult.Yes) {
					// Not awaited, so the settings are saved while the upgrade is still running.
					this.StartUpgradeFWAsync();
					((local.App)App.Current).AppSettingProfile.Save();
				}
			}
			else {
				this.exit_result = MessageBoxResult.OK;
				this.Close ();
			}
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			Log.D("DEVLOG", "[ACTION] --> FWUpgradeWnd::CancelBtn_Click()");
			this.exit_result = MessageBoxResult.Cancel;
			// Goes through upgradeDlg_Closing, which refuses the close while an upgrade runs.
			this.Close ();
		}

		private void upgradeDlg_Closing(object sender, CancelEventArgs e)
		{
			// Any close, including the title-bar button, is cancelled while the firmware call
			// runs; exit_result is set to Cancel anyway.
			if (this.IsUpgradeFW) {
				this.exit_result = MessageBoxResult.Cancel;
				e.Cancel = true;
			}
		}
	}
}
