/*
 * Imports parsed track objects for one device while showing the file name. The caller sets the
 * public fields before showing the window. On load they go to the view model's ProcessImportGPX,
 * and the result widens the time range and replaces the waypoint list. OK stays disabled
 * meanwhile, and the Closing handler uses that to keep the window open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

using ObreLin.Data;
using ObreLin.Device;

using pelveVel.Model;
using pelveVel.ViewModel;

namespace pelveVel.View
{
  /// <summary>
  /// Interaction logic for ImportGPXStatus.xaml
  /// </summary>
  public partial class ImportGPXStatus : Window
  {
    private ImportGPXViewModel ViewModel { get { return (ImportGPXViewModel)DataContext; } }

    public string deviceID = "";
    public string szFileName = "";
    public GtDeviceInfo devInfo;
    public bool bGpxSpeed_km_per_hr;
    public List<GpxObject> gpxImportObjList;
    public DateTime validateEndDate;

    /// <summary>
    /// The caller's current range; on load it is only ever widened, never narrowed.
    /// </summary>
    public DateTime wp_bgnTime;
    public DateTime wp_endTime;
    public List<GtWaypoint> wpointList_all;

    public ImportGPXStatus()
    {
      InitializeComponent();
      DataContext = new ImportGPXViewModel();

      Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
      var orgCursor = this.Cursor;
      this.Cursor = Cursors.Wait;
      ResizeMode = ResizeMode.NoResize;

      OkBtn.IsEnabled = false;
      ImportFileName.Text = szFileName;

      (DateTime tmpBgnTime, DateTime tmpEndTime, List<GtWaypoint>tmpWpointList) = await this.ViewModel.ProcessImportGPX(devInfo, bGpxSpeed_km_per_hr, gpxImportObjList, wp_bgnTime, wp_endTime, validateEndDate);
      // Example: begin 10:00 and processed begin 09:30 gives 09:30, while a processed begin of
      // 10:30 keeps 10:00.
      if (wp_bgnTime > tmpBgnTime) wp_bgnTime = tmpBgnTime;
      if (wp_endTime < tmpEndTime) wp_endTime = tmpEndTime;
      // Replaced, not appended, so it holds only what this import returned.
      wpointList_all = tmpWpointList;

      OkBtn.IsEnabled = true;
      this.Cursor = orgCursor;
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // OK doubles as the busy flag: while it is disabled, every attempt to close is cancelled.
      e.Cancel = !OkBtn.IsEnabled;
    }
    void OkBtn_Click(object sender, RoutedEventArgs e)
    {
      ObreLin.Log.D("DEV", "[ACTION] --> ImportGPXStatus::OnOkClick()");
      this.Close();
    }
  }
}
