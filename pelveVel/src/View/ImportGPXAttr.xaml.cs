/*
 * Collects the model and device ID for imported track data. On load the model box lists the names
 * from the view model's modelTypes table, and the editable ID box lists IDs of stored devices, so
 * a new ID can also be typed. On OK the view model builds devInfo, its ID and model are replaced
 * by what MainWindow.GetRealDeviceID returns, and exit_result becomes OK for the caller to read
 * after closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using ObreLin.Data;
using ObreLin.Device;

using pelveVel.ViewModel;

namespace pelveVel.View
{
  /// <summary>
  /// ImportGPXAttr.xaml 的互動邏輯
  /// </summary>
  public partial class ImportGPXAttr : Window
  {
    private ImportGPXAttrViewModel ViewModel { get { return (ImportGPXAttrViewModel)DataContext; } }

    public GtDeviceInfo devInfo;
    /// <summary>
    /// Stays Cancel unless OK is pressed, so closing by the title bar also reports Cancel and
    /// leaves devInfo null.
    /// </summary>
    public MessageBoxResult exit_result = MessageBoxResult.Cancel;
    public ImportGPXAttr()
    {
      InitializeComponent();
      DataContext = new ImportGPXAttrViewModel();
      Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
      ResizeMode = ResizeMode.NoResize;

      List<string> modelTypeList = new List<string>();

      foreach ((string name, GtModel enumVal) in ImportGPXAttrViewModel.modelTypes)
      {
        modelTypeList.Add(name);
      }

      DeviceModelComboBox.ItemsSource = modelTypeList;

      // Select the first item
      DeviceModelComboBox.SelectedIndex = 0;

      List<string> ExistDeviceIdList = new List<string>();
      this.ViewModel.devInfoList = await GtDbUtils.GetDeviceItemsAsync(null);
      foreach (GtDeviceInfo deviceInfo in this.ViewModel.devInfoList)
      {
        ExistDeviceIdList.Add(deviceInfo.DeviceID);
      }

      DeviceIdComboBox.ItemsSource = ExistDeviceIdList;
      // Starts empty so no existing ID is chosen until the user picks or types one.
      DeviceIdComboBox.Text = "";
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
      ObreLin.Log.D("DEV", "[ACTION] --> ImportGPXAttr::OkBtn_Click()");
      this.devInfo = this.ViewModel.UpdateDeviceInfo();
      (string newID, GtModel newModel) = MainWindow.GetRealDeviceID(this.devInfo.DeviceID, this.devInfo.Model);
      this.devInfo.DeviceID = newID;
      this.devInfo.Model = newModel;
      exit_result = MessageBoxResult.OK;
      this.Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
      ObreLin.Log.D("DEV", "[ACTION] --> ImportGPXAttr::CancelBtn_Click()");
      this.Close();
    }

    private void DeviceIdComboBox_DropDownClosed(object sender, EventArgs e)
    {
      ObreLin.Log.DebugFormat("DEV", "SelectedItem: {0}", DeviceIdComboBox.SelectedItem);
      // With nothing selected the as-cast yields null, which clears the typed text.
      DeviceIdComboBox.Text = DeviceIdComboBox.SelectedItem as string;
    }
  }
}
