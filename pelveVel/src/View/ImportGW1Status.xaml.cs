/*
 * Runs an import of in-memory files, held in dic by file name, as soon as the window loads, and
 * blocks OK and closing until it ends. Device list files ending in .dev are parsed and kept under
 * their names. Each GPX file is read and its device is found from its metadata or supplied by the
 * user. The file is then handed to the view model, which returns its time range and tracks. Each
 * resolved device is added to devInfoList, and at the end those devices are grouped per device
 * list file.
 */
using pelveVel.ViewModel;
using ObreLin;
using ObreLin.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using pelveVel.Model;
using pelveVel;
using ObreLin.Device;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Windows.Interop;

using ObreLin.Utilities;

namespace pelveVel.View
{
	/// <summary>
	/// Interaction logic for ImportGW1Status.xaml
	/// </summary>
	public partial class ImportGW1Status : System.Windows.Window
	{
		/// <summary>
		/// Read once, when the type is first used, from the running App.
		/// </summary>
		private static SettingProfile AppSettingProfile = (Application.Current as App).AppSettingProfile;
		/// <summary>
		/// Maps file name to file contents. OnLoaded reads it, so the caller must fill it, along
		/// with szGW1FileName, validateEndDate and the wp_ times, before the window loads.
		/// </summary>
		public Dictionary<string, byte[]> dic = new Dictionary<string, byte[]>();
		public String szGW1FileName = "";
		public DateTime validateEndDate;

		/// <summary>
		/// Gets one entry per GPX file whose device was resolved, so a device used by several files
		/// appears once per file.
		/// </summary>
		public List<GtDeviceInfo> devInfoList = new List<GtDeviceInfo>();
		/// <summary>
		/// Pairs each device list file name, without extension, with the devInfoList entries that
		/// file names.
		/// </summary>
		public List<(string group_name, List<GtDeviceInfo> dev_list)> groupDevInfoList = new List<(string, List<GtDeviceInfo>)>();
		public ImportGW1Status()
		{
			InitializeComponent();

			DataContext = new ImportGPXViewModel();

			Loaded += OnLoaded;
		}

		private ImportGPXViewModel ViewModel
		{
			get { return (ImportGPXViewModel)DataContext; }
		}

		/// <summary>
		/// These form a running overall range: each processed file lowers wp_bgnTime to its
		/// earliest time and raises wp_endTime to its latest. The current values are passed into
		/// the next file's processing.
		/// </summary>
		public DateTime wp_bgnTime;
		public DateTime wp_endTime;

		private async void OnLoaded(object sender, RoutedEventArgs e)
		{
			System.Windows.Input.Cursor orgCursor = this.Cursor;
			// The wait cursor, fixed size and disabled OK button hold until the end of OnLoaded.
			this.Cursor = System.Windows.Input.Cursors.Wait;

			this.ResizeMode = ResizeMode.NoResize;
			this.OkBtn.IsEnabled = false;

			this.ImportGW1FileName.Text = szGW1FileName;

			List<String> gpxFileNameList = new List<string>();
			List<(string, GW1DevListFile)> devListFileList = new List<(string, GW1DevListFile)>();

			int i = 0;
			foreach (string item in dic.Keys)
			{
				Log.DebugFormat("FRED", String.Format("dic.Keys[{0}]={1}", i, item));
				// The extension is the text after the last dot, found by reversing the name and
				// taking the first piece. For example, "trip.v2.GPX" reverses to "XPG.2v.pirt",
				// and its first piece "XPG" reverses back to "GPX", which is lowered to "gpx".
				char[] arFileName = item.ToCharArray();
				Array.Reverse(arFileName);
				string strReverse = new string(arFileName);
				String[] subItem = strReverse.Split('.');
				char[] arFilext = subItem[0].ToCharArray();
				Array.Reverse(arFilext);
				string szFilext = new string(arFilext);
				szFilext = szFilext.ToLower();

				if (szFilext.Equals("dev"))
				{
					char[] arFitname = subItem[1].ToCharArray();
					Array.Reverse(arFitname);
					string szFitname = new string(arFitname);

					Log.DebugFormat("FRED", "IS_DEV --> FileName  = " + item + " (GW1_GROUP_NAME)" + "\n");
					// A device list file is kept only when it parses to a non-null DevBasInfoList;
					// names with other extensions are ignored.
					GW1DevListFile devListFile = GW1DevListFile.ReadFmMem(dic[item]);
					if (devListFile?.DevBasInfoList != null)
					{
						devListFileList.Add((Path.GetFileNameWithoutExtension(item), devListFile));
					}
				}
				else if (szFilext.Equals("gpx"))
				{
					char[] arFitname = subItem[1].ToCharArray();
					Array.Reverse(arFitname);
					string szFitname = new string(arFitname);

					Log.DebugFormat("FRED", "IS_GPX --> FileName  = " + item + "\n");
					gpxFileNameList.Add(item);
				}

				++i;
			}
			Log.DebugFormat("FRED", "##### >>>");

			// These first settings cover the case of no GPX file at all: the no-track message
			// shows and the progress and result areas stay hidden.
			Info_ImportInternalFileName.Visibility = (gpxFileNameList.Count == 0) ? Visibility.Hidden : Visibility.Visible;

			NoAnyTrackDataMsg.Content = (gpxFileNameList.Count==0) ? App.L10String("GW1FileNoAnyTrackData") : "";
			Info_ProcessMsgNoContent.Visibility = (gpxFileNameList.Count == 0) ? Visibility.Visible : Visibility.Hidden;
			Info_ProcessMsgResult.Visibility = (gpxFileNameList.Count == 0) ? Visibility.Hidden : Visibility.Visible;
			Info_ProgressMsg.Visibility = (gpxFileNameList.Count == 0) ? Visibility.Hidden : Visibility.Visible;

			Log.DebugFormat("FRED", "\n&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&&\n");

			// i is reset and counts every GPX name, so the status text shows it as i + 1 of the
			// total.
			i = 0;
			foreach (string szFileName in gpxFileNameList)
			{
				Log.DebugFormat("FRED", String.Format("dic.Keys[{0}]={1}", i, szFileName));
				char[] arFileName = szFileName.ToCharArray();
				Array.Reverse(arFileName);
				string strReverse = new string(arFileName);
				String[] subItem = strReverse.Split('.');
				char[] arFilext = subItem[0].ToCharArray();
				Array.Reverse(arFilext);
				string szFilext = new string(arFilext);

				if (szFilext.ToLower().Equals("gpx"))
				{
					MemoryStream gpxStream = new MemoryStream(dic[szFileName]);
					Log.DebugFormat("FRED", "==> dic[{0}] --> MemoryStream()", szFileName);
					List<GpxObject> gpxImportObjList = null;
					GpxAttributes gpxAttrib = null;

					try
					{
						// A read failure shows an error box with the file name, HResult and
						// message, and leaves gpxImportObjList null so the file is skipped.
						using (GpxReader reader = new GpxReader(gpxStream))
						{
							gpxAttrib = reader.Attributes;
							gpxImportObjList = reader.ReadBody();
						}
						gpxStream.Close();
					}
					catch (Exception ex)
					{
						string title = this.Title;
						String strErrorMessage = String.Format(App.L10String("msgGPSFileProcessError"), szFileName, ex.HResult);
						if (!String.IsNullOrEmpty(ex.Message))
						{
							strErrorMessage = String.Format("{0}\n({1})", strErrorMessage, ex.Message);
						}
						MessageBox.Show(strErrorMessage, title, MessageBoxButton.OK, MessageBoxImage.Error);
					}

					if (gpxImportObjList != null)
					{
						String sCreatorURL = "DorveTo http://www.dorveto.com/";
						// Speeds are treated as km/h only when the GPX creator attribute equals
						// this exact string.
						bool bGpxSpeed_km_per_hr = false;

						if (gpxAttrib != null)
						{
							Log.DebugFormat("FRED", "--> Attribute: CREATOR - \"{0}\"", gpxAttrib.Creator);
							Log.DebugFormat("FRED", "               CREATOR - \"{0}\"", gpxAttrib.Version);
							bGpxSpeed_km_per_hr = sCreatorURL.Equals(gpxAttrib.Creator);
						}

						String deviceID = "";
						GtDeviceMetaInfo devMetaInfo = null;

						// Only the first metadata object is read, since both the success path and
						// the catch break out of the loop. A failure before deviceID is set leaves
						// it empty, so the user is asked for the device instead.
						foreach (var gpxObj in gpxImportObjList)
						{
							if (gpxObj.ObjectType == GpxObjectType.Metadata)
							{
								GpxMetadata gpxMetadata = (GpxMetadata)gpxObj;
								Log.DebugFormat("FRED", "--> Metadata: {0}", gpxMetadata.ToString());

								// dev_meta_info is stored as Base64-encoded JSON in the description
								string str_b64Json = gpxMetadata.Description;
								try
								{
									Log.DebugFormat("FRED", "dev_meta_info (DECODE):\n--> {0}\n===", str_b64Json);
									byte[] binaryData = System.Convert.FromBase64String(str_b64Json);
									string str_json = System.Text.Encoding.UTF8.GetString(binaryData);
									Log.DebugFormat("FRED", "dev_meta_info (JASON):\n--> {0}\n---", str_json);
									devMetaInfo = GtDeviceMetaInfo.CreateFromJson(str_json);
									Log.DebugFormat("FRED", "                Model:{0} DeviceID:{1}", devMetaInfo.Model, devMetaInfo.DeviceID);

									var (devId, devModel) = MainWindow.GetRealDeviceID(devMetaInfo.DeviceID, devMetaInfo.Model);
									devMetaInfo.DeviceID = devId;
									devMetaInfo.Model = devModel;

									if (!String.IsNullOrEmpty(devMetaInfo.DeviceID))
									{
										// The Bluetooth address and model derived here are only
										// logged.
										String btAddress = ObreLin.Utilities.StringUtils.ToBluetoothAddress(devMetaInfo.DeviceID);
										GtModel model= ObreLin.Utilities.StringUtils.ToModel(btAddress);
										Log.DebugFormat("FRED", "                ID -> BT Address:{0}", btAddress);
										Log.DebugFormat("FRED", "                ID -> Dev. MODEL:{0} (value:{1})", model.ToString(), (int)model);
									}

									Log.DebugFormat("FRED", "===");
									if (devMetaInfo != null && devMetaInfo.DeviceID != null)
									{
										deviceID = devMetaInfo.DeviceID;
									}
									break;
								}
								catch
								{
									Log.DebugFormat("FRED", "dev_meta_info (JASON):\n---\n--> ERROR\n===");
									break;
								}
							}
						}

						GtDeviceInfo devInfo = null;

						// With an ID from the metadata, an existing database entry is used as it
						// is; otherwise a new one is built from the metadata.
						if (!String.IsNullOrEmpty(deviceID))
						{
							devInfo = GtDbUtils.GetDeviceItem(deviceID);
							if (null == devInfo)
							{
								if (devMetaInfo != null)
								{
									devInfo = new GtDeviceInfo();
									devInfo.Manufacturer = devMetaInfo.Manufacturer;
									devInfo.Model = devMetaInfo.Model;
									devInfo.DeviceID = devMetaInfo.DeviceID;
									devInfo.Name = devMetaInfo.Name;
									devInfo.Alias = devMetaInfo.Alias;
									devInfo.SerialNumber = devMetaInfo.SerialNumber;

									GtDevice device = null;

									// A missing serial number is taken from an attached device
									// with the same ID, and that device's settings are later
									// written to the database under the ID.
									if (String.IsNullOrEmpty(devInfo.SerialNumber))
									{
										foreach (GtDevice attachedDevice in GtDeviceManager.Instance.AttachedDevices)
										{
											if (attachedDevice.DeviceID.Equals(deviceID))
											{
												if (attachedDevice.DeviceInfo != null)
												{
													devInfo.SerialNumber = attachedDevice.DeviceInfo.SerialNumber;
												}
												device = attachedDevice;
											}
										}
									}

									devInfo.HardwareVersion = devMetaInfo.HWVersion;
									devInfo.FirmwareVersion = devMetaInfo.FWVersion;

									// Removes an older entry stored under "0000-" plus up to 12
									// characters of the ID starting at index 5. A 17-character ID
									// gives 12 characters and a 10-character ID gives 5.
									if (deviceID.Length > 5)
									{
										int iLen = (deviceID.Length < 17) ? (deviceID.Length - 5) : 12;
										string macAddr = deviceID.Substring(5, iLen);
										string key = String.Format("0000-{0}", macAddr);

										GtDeviceInfo oldDevInfo = GtDbUtils.GetDeviceItem(key);
										if (oldDevInfo != null)
										{
											GtDbUtils.RemoveDeviceItem(key, false);
										}
									}
									GtDbUtils.AddDeviceItem(devInfo, true);

									if (device != null && device.Settings != null)
									{
										using (var dbContext = GtDbManager.Instance.NewDbContext)
										{
											await GtDbUtils.SetDeviceSettingsAsync(dbContext, deviceID, device.Settings);
										}
									}
								}
							}

							// Whether found or newly added, the device is marked as coming from an
							// imported file and the profile is saved.
							AppSettingProfile.GetAppDeviceInfo(deviceID, true).Style = device_style.IMPORT_FILE;
							AppSettingProfile.Save();
						}
						else
						{
							// Without an ID, the user supplies the device in a modal dialog. On
							// cancel, devInfo stays null and this file is skipped.
							ImportGPXAttr dlg = new ImportGPXAttr();
							dlg.Owner = this;
							dlg.devInfo = null;
							dlg.ShowDialog();
							if (dlg.exit_result == MessageBoxResult.OK)
							{
								Log.DebugFormat("FRED", "MainWindow::ImportAttrDlg() ... OK");
								deviceID = dlg.devInfo.DeviceID;
								devInfo = GtDbUtils.GetDeviceItem(deviceID);
								if (devInfo == null)
								{
									devInfo = GtDbUtils.AddDeviceItem(dlg.devInfo, true);
								}

								AppSettingProfile.GetAppDeviceInfo(deviceID, true).Style = device_style.IMPORT_FILE;
								AppSettingProfile.Save();

							}
							else
							{
								Log.DebugFormat("FRED", "MainWindow::ImportAttrDlg() ... CANCEL");

							}

						}

						if (devInfo != null)
						{
							// The status shows the file's position among all GPX names, followed
							// by its name.
							String strImportingStatus = String.Format(App.L10String("statusContentMsg"), i + 1, gpxFileNameList.Count);
							ImportFileName.Text = string.Format("{0}  {1}", strImportingStatus, szFileName);

							if (gpxImportObjList != null)
							{
								// The view model gets the current overall range and
								// validateEndDate, and returns this file's time range and track
								// list.
								var (bgnTime, endTime, trackList) = await ViewModel.ProcessImportGPX(
									devInfo,
									bGpxSpeed_km_per_hr,
									gpxImportObjList,
									wp_bgnTime,
									wp_endTime,
									validateEndDate);


								if (wp_bgnTime > bgnTime)
								{
									wp_bgnTime = bgnTime;
								}

								if (wp_endTime < endTime)
								{
									wp_endTime = endTime;
								}

								Info_ImportInternalFileName.Visibility = Visibility.Visible;

								// The visibility settings are recomputed per file from its track
								// count.
								NoAnyTrackDataMsg.Content = (trackList.Count == 0) ? App.L10String("GPXFileNoAnyTrackData") : "";
								Info_ProcessMsgNoContent.Visibility = (trackList.Count == 0) ? Visibility.Visible : Visibility.Hidden;
								Info_ProcessMsgResult.Visibility = (trackList.Count == 0) ? Visibility.Hidden : Visibility.Visible;
								Info_ProgressMsg.Visibility = (trackList.Count == 0) ? Visibility.Hidden : Visibility.Visible;

								if (!String.IsNullOrEmpty((String)NoAnyTrackDataMsg.Content))
								{
									Log.DebugFormat("FRED", "ImportGW1Status.OnLoaded() ... {0}", ImportFileName.Text);
									// For a file with no tracks, the message stays for about one
									// second, waited on a worker thread. After the last file it is
									// cleared and the result area is shown.
									await Task.Factory.StartNew(() =>
									{
										System.Threading.Thread.Sleep(1000);
									});

									if (gpxFileNameList.Count <= i + 1)
									{
										NoAnyTrackDataMsg.Content = "";
										Info_ProcessMsgNoContent.Visibility = Visibility.Hidden;
										Info_ProcessMsgResult.Visibility = Visibility.Visible;
										Info_ProgressMsg.Visibility = Visibility.Visible;
									}
								}

							}

							this.devInfoList.Add(devInfo);
						}
						devInfo = null;
					}
					gpxImportObjList = null;

				}
				++i;
			}
			Log.DebugFormat("FRED", "##### <<<");

			// The devices of each group list, by Bluetooth address or else by the name the export gave them.
			foreach (var (group_name, devListFile) in devListFileList)
			{
				// Duplicates in devInfoList carry into the groups, and a device named by several
				// list files falls into each of those groups.
				groupDevInfoList.Add((group_name, devInfoList.FindAll(d => devListFile.DevBasInfoList.Exists(b => (b.BTAddress.Length > 0) ?
					b.BTAddress.Equals(d.BluetoothAddress) : b.AliasName.Equals(String.IsNullOrEmpty(d.Alias) ? d.Name : d.Alias)))));
			}

			this.OkBtn.IsEnabled = true;

			this.Cursor = orgCursor;
		}
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancels any close while OK is disabled, which lasts until OnLoaded finishes.
			e.Cancel = !(this.OkBtn.IsEnabled);
		}

		private void OkBtn_Click(object sender, RoutedEventArgs e)
		{
			Log.D("FRED", "[ACTION] --> ImportGW1Status::OnOkClick()");

			Close();
		}		
	}
}
