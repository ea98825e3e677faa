/*
 * Backs a download dialog. It holds a status message, two checkbox options copied from the
 * application's settings profile at construction, widths that depend on the culture, and OK and
 * Cancel commands that receive the dialog window. Setting ClearDataAfterDownload also notifies the
 * color and visibility properties derived from it. Nothing in this class writes the options back
 * to the profile.
 */
using ObreLin;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace pelveVel.ViewModel
{
    class DownloadViewModel : ViewModelBase
    {
        private string _message;
        private Boolean _clear_data_after_download;

        public DownloadViewModel()
        {
            Log.D(TAG, "DownloadViewModel()");

            // Both options are copied once. LaunchPlugInDevice is an auto-property with no
            // notification, so later changes to it reach the view only when the view reads it
            // again.
            LaunchPlugInDevice = (Application.Current as App).AppSettingProfile.LaunchPlugInDevice;
            ClearDataAfterDownload = (Application.Current as App).AppSettingProfile.ClearDataAfterDownload;
        }
        
        //////////////////////////////////////////////
        //
        //  For L10N - Resize Window
        //
        public double LabelWidth
        {
            get
            {
                var app = Application.Current as App;

                int nLCID = app.Culture.LCID;
                switch (nLCID)
                {
                    case (int)AppConstants.LCIDDef.Japanese:
                        return 165;
                    case (int)AppConstants.LCIDDef.German:
                        return 150.0;
                    case (int)AppConstants.LCIDDef.French:
                        return 190;
                    case (int)AppConstants.LCIDDef.Chinese_Taiwan:
                        return 100.0;

                    case (int)AppConstants.LCIDDef.English_US:
                    
                    case (int)AppConstants.LCIDDef.Spanish:
                    case (int)AppConstants.LCIDDef.Portuguese:
                        break;
                }
                // English, Spanish, Portuguese and any unlisted culture fall through to 110.
                return 110.0;
            }
        }
        /// <summary>
        /// Paired with LabelWidth, the two widths add up to 270 for every culture. For example,
        /// French is 190 + 80, Chinese (Taiwan) is 100 + 170, and the default is 110 + 160.
        /// Changing one width without the other changes the row's total width.
        /// </summary>
        public double ProgressWidth
        {
            get
            {
                var app = Application.Current as App;

                int nLCID = app.Culture.LCID;
                switch (nLCID)
                {
                    case (int)AppConstants.LCIDDef.Japanese:
                        return 105;
                    case (int)AppConstants.LCIDDef.German:
                        return 120.0;
                    case (int)AppConstants.LCIDDef.French:
                        return 80;
                    case (int)AppConstants.LCIDDef.Chinese_Taiwan:
                        return 170.0;

                    case (int)AppConstants.LCIDDef.English_US:
                    
                    case (int)AppConstants.LCIDDef.Spanish:
                    case (int)AppConstants.LCIDDef.Portuguese:
                        break;
                }
                return 160.0;
            }
        }

        //************************************
        //  set current message text
        public String CurrentMessage
        {
            get { return _message; }
            set
            {
                // value must be non-null, because both the log line and the Equals call invoke a
                // method on it.
                Log.D(TAG, "modify CurrentMessage() -> " + value.ToString());

                // The notification fires only when the text actually changes, so setting the same
                // text again leaves bindings untouched.
                if (!value.Equals(_message))
                {
                    _message = value;
                    InvokePropertyChanged("CurrentMessage");
                }
            }
        }

        public bool LaunchPlugInDevice { get; set; }

        public Boolean ClearDataAfterDownload
        {
            get
            {
                return _clear_data_after_download;
            }

            set
            {
                // Notifies on every set, even when the value is unchanged, because the text color
                // and visibility are derived from this flag.
                _clear_data_after_download = value;
                InvokePropertyChanged("ClearDataAfterDownload");
                InvokePropertyChanged("ClearDataTxtColor");
                InvokePropertyChanged("ClearDataTxtVisible");
            }
        }

        public Brush ClearDataTxtColor
        {
            get
            {
                if (!ClearDataAfterDownload)
                {
                    return Brushes.Gray;
                }
                else
                {
                    return Brushes.Black;
                }
            }
        }

        public Visibility ClearDataTxtVisible
        {
            get
            {
                if (!ClearDataAfterDownload)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        //*************************************
        //
        //  action for "OK" button
        //
        public ICommand OnOkClick
        {
            get
            {
                Log.D(TAG, "### OnOkClick() ... BTN click");
                // The log line runs, and a new command is created, each time the binding reads
                // this property, not on each click.
                return new DelegateCommand<System.Windows.Window>(DoOkAction, CanOkExecute);
            }
        }

        void DoOkAction(System.Windows.Window window)
        {
            if (window != null)
            {
                Log.D(TAG, "[ACTION] --> DownloadViewModel::DoOkAction() - WND: " + window.ToString());

                //--------------------
                Log.D(TAG, "--> close window");
                // OK only closes the window. No result or setting is recorded here.
                window.Close();
            }
        }

        public Boolean CanOkExecute(System.Windows.Window window)
        {
            // OK can always execute, even when no window is passed.
            return true;
        }

        //*************************************
        //
        //  action for "Cancel" button
        //
        public ICommand OnCancelClick
        {
            get
            {
                Log.D(TAG, "### OnCancelClick() ... BTN click");
                return new DelegateCommand<System.Windows.Window>(DoCancelAction, CanCancelExecute);
            }
        }

        void DoCancelAction(System.Windows.Window window)
        {
            if (window != null)
            {
                Log.D(TAG, "[ACTION] --> DownloadViewModel::DoCancelAction() - WND: " + window.ToString());

                // Cancel leaves the window open and shows a status text through CurrentMessage.
                // Pressing it again raises no further notification, because the text is unchanged.
                CurrentMessage = "press CANCEL";
            }
        }

        public Boolean CanCancelExecute(System.Windows.Window window)
        {
            // Cancel is always enabled.
            return true;
        }
    }
}
