/*
 * Models one node of the device tree: a device, a system group or a user group, with child nodes
 * held in an observable collection. Display values such as the icon, text and comment colors,
 * tooltip visibility and the child-count comment are derived on each read from NodeType, DevInfo
 * and IsPlugIn. Device-specific values are looked up in the app settings by DevInfo.DeviceID. Each
 * node gets a unique, increasing ID from a shared tick counter when it is constructed, and
 * InvokeUpdateUI tells bindings to refresh the icon, name and comment.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObreLin.Device;
using ObreLin.Data;
using System;
using pelveVel.Model;
using System.Windows.Threading;
using pelveVel.View;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using System.Xml.Serialization;
using pelveVel.Utils;
using System.Collections.ObjectModel;
using System.Linq;

namespace pelveVel.ViewModel
{
    public class TreeDataNodeItem : ViewModelBase
    {
        /// <summary>
        /// Tick value of the last issued ID, shared by all instances and guarded by idLock.
        /// </summary>
        private static long lastIdTicks;
        private static readonly object idLock = new object();

        /// <summary>
        /// New nodes start as unplugged DEVICE nodes with an empty child collection.
        /// </summary>
        public TreeDataNodeItem()
        {
            UniqueID = NewUniqueID();
            NodeType = NODE_TYPE.DEVICE;
            IsPlugIn = false;
            NodeItems = new System.Collections.ObjectModel.ObservableCollection<TreeDataNodeItem>();
        }

        /// <summary>
        /// Takes the current local tick count but forces each result above the previous one while
        /// holding the lock. Two calls in the same tick, or after the clock steps back, therefore
        /// still differ: if both read 500, the second returns 501. The result is the tick count as
        /// a decimal string.
        /// </summary>
        internal static string NewUniqueID()
        {
            long ticks = System.DateTime.Now.Ticks;
            lock (idLock)
            {
                if (ticks <= lastIdTicks) ticks = lastIdTicks + 1;
                lastIdTicks = ticks;
            }
            return string.Format("{0}", ticks);
        }

        public TreeDataNodeItem Parent { get; set; }

        private GtDeviceInfo devInfo;
        public GtDeviceInfo DevInfo { 
            get { return devInfo; } 
            set { devInfo = value; } 
        }

        public NODE_TYPE NodeType { get; set; }

        public string LastDownloadTime
        {
            get
            {
                if (DevInfo == null) return "";
                // Looks up the device entry through GetAppDeviceInfo with true on every read. A
                // download time whose local year is below the cutoff shows as blank.
                System.DateTime localTime = ((App)Application.Current).AppSettingProfile.GetAppDeviceInfo (DevInfo.DeviceID, true).LastDownloadTime.ToLocalTime();
                if (localTime.Year < 2022)  return "";
                return localTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
        }

        public string MapCursorColor
        {
            get
            {
                if (DevInfo == null)
                    return "";
                else
                    return ((App)Application.Current).AppSettingProfile.GetAppDeviceInfo (DevInfo.DeviceID, true).MapCursorColor;
            }
        }

        /// <summary>
        /// Nodes without DevInfo, and devices whose settings style is not DOWNLOAD_DEV, count as
        /// file data only.
        /// </summary>
        public bool IsFileDataOnly
        {
            get
            {
                if (DevInfo == null) return true;
                return (((App)Application.Current).AppSettingProfile.GetAppDeviceInfo (DevInfo.DeviceID, true).Style == device_style.DOWNLOAD_DEV) ? false : true;
            }
        }

        /// <summary>
        /// Tooltip header width chosen by culture LCID, with the en-US width as the fallback.
        /// </summary>
        public int TipHeadWidth
        {
            get
            {
                switch (((App)Application.Current).Culture.LCID)
                {
                    case 1033: return 125;  // en-US
                    case 1036: return 205;  // fr-FR
                    case 1031: return 200;  // de-DE
                    case 1041: return 160;  // ja-JP
                    case 1028: return 95;   // zh-TW
                    default: return 125;
                }
            }
        }

        public bool IsPlugIn { get; set; } = false;

        /// <summary>
        /// Only device nodes show the tooltip. Other nodes use Hidden, which in WPF still keeps the
        /// layout space, unlike Collapsed.
        /// </summary>
        public System.Windows.Visibility ShowTip { 
            get {
                if (this.NodeType == NODE_TYPE.DEVICE)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            } 
        }


        public string UniqueID { get; set; }

        public string NodeName { 
            get; set; 
        }

        public void InvokeUpdateUI()
        {
            InvokePropertyChanged("ImageIcon");
            InvokePropertyChanged("NodeName");
            InvokePropertyChanged("Comment");
        }

        /// <summary>
        /// Builds a new BitmapImage on each read. Device nodes read DevInfo.Model directly, so a
        /// device node needs DevInfo set. File-only devices get the _extl or file-data images,
        /// while downloadable devices get a plugin or plain image chosen by IsPlugIn. Models that
        /// are not listed fall back to the generic device pair.
        /// </summary>
        public BitmapImage ImageIcon { 
            get { 
                if (NodeType == NODE_TYPE.DEVICE) {
                    GtModel model = this.DevInfo.Model;
                    if (IsFileDataOnly)
                    {
                        if (model == GtModel.GT120B)
                            return new BitmapImage(new System.Uri("pack://application:,,,/Resources/GT-120B_extl.png"));
                        else if (model == GtModel.GT600B)
                            return new BitmapImage(new System.Uri("pack://application:,,,/Resources/GT-600B_extl.png"));
                        else if (model == GtModel.OTHER || model == GtModel.DEV_1 || model == GtModel.DEV_2 || model == GtModel.DEV_A || model == GtModel.DEV_B)
                            return new BitmapImage(new System.Uri("pack://application:,,,/Resources/GT-DEV_extl.png"));
                        else if (model == GtModel.GW1)
                            return new BitmapImage(new System.Uri("pack://application:,,,/Resources/GT_GW1.bmp"));
                        else   
                            return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-FileData.png"));
                    } else {
                        if (model == GtModel.GT120B) {
                            if (IsPlugIn)   return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-120B_plugin.png"));
                            else            return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-120B.png"));
                        } 
                        else if (model == GtModel.GT600B) {
                            if (IsPlugIn)   return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-600B_plugin.png"));
                            else            return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-600B.png"));
                        }
                        else if (model == GtModel.OTHER || model == GtModel.DEV_1 || model == GtModel.DEV_2 || model == GtModel.DEV_A || model == GtModel.DEV_B) {
                            if (IsPlugIn)   return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-DEV_plugin.png"));
                            else            return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-DEV.png"));
                        } 
                        else {
                            if (IsPlugIn)   return new BitmapImage(new System.Uri ("pack://application:,,,/Resources/GT-DEV_plugin.png"));
                            else            return new BitmapImage(new System.Uri("pack://application:,,,/Resources/GT-DEV.png"));
                        }
                    }

                } else if (NodeType == NODE_TYPE.SYSTEM_GROUP) {
                    return new BitmapImage(new System.Uri("pack://application:,,,/Resources/SystemGroup.png"));
                } else {
                    return new BitmapImage(new System.Uri("pack://application:,,,/Resources/Group.png"));
                }
            } 
        }

        public Brush TextColor { 
            get { 
                if (NodeType == NODE_TYPE.DEVICE)
                    return Brushes.Black;
                else if (NodeType == NODE_TYPE.SYSTEM_GROUP)
                    return Brushes.DarkRed;
                else
                    return Brushes.DarkBlue;
            } 
        }

        /// <summary>
        /// Group nodes show their child count, so three children give " (3)"; device nodes show
        /// nothing.
        /// </summary>
        public string Comment { 
            get {
                if (NodeType == NODE_TYPE.DEVICE)
                    return "";
                else
                    return string.Format (" ({0})", NodeItems.Count);
            } 
        }

        public Brush CommentColor { 
            get { 
                if (NodeType == NODE_TYPE.DEVICE)
                    return Brushes.LimeGreen;
                else if (NodeType == NODE_TYPE.SYSTEM_GROUP)
                    return Brushes.Red;
                else
                    return Brushes.Blue;
            } 
        }

        private ObservableCollection<TreeDataNodeItem> _nodeItems;
        /// <summary>
        /// The setter replaces the collection without raising a change notification.
        /// </summary>
        public ObservableCollection<TreeDataNodeItem> NodeItems { 
            get { return _nodeItems; } 
            set { _nodeItems = value; } 
        }

    }
}
