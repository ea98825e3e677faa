/*
 * Builds and tracks a color picker made of two top rows and ten further rows, each an
 * ObservableCollection of 14 FSRectangle cells spread across a given width.
 * ResetColorRectGridContent fills the top rows from mapRouteColorNames and the other rows from the
 * static properties of Colors in reflection order. A running index is passed between rows so each
 * row continues where the previous one stopped. Hit testing maps a point to a cell. Two selection
 * methods keep the single selected cell in cur_sel_item and notify the preview properties.
 * Selection lookup only finds cells after the grids have been filled.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObreLin;

namespace pelveVel.ViewModel
{
    class ColorPickerViewModel : ViewModelBase
    {
        /// <summary>
        /// The one selected cell. Null means nothing is selected, which hides the preview and makes
        /// SelectItemBrush transparent.
        /// </summary>
        private FSRectangle cur_sel_item;       // set current selected item  for mouse dragging

        //*************************
        //  Color Picker 의 맨 상위 Default Color name Grid
        public ObservableCollection<FSRectangle> Default_ColorRectGrid01_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> Default_ColorRectGrid02_RectList { get; set; } = new ObservableCollection<FSRectangle>();

        //*************************
        //  Color Name 에 따른 10 X 14 Grid 
        public ObservableCollection<FSRectangle> ColorRectGrid01_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid02_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid03_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid04_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid05_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid06_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid07_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid08_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid09_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ColorRectGrid10_RectList { get; set; } = new ObservableCollection<FSRectangle>();

        public ColorPickerViewModel()
        {
            Log.D(TAG, "ColorPickerViewModel()");
        }

        public void ResetColorRectGridContent(double width, double height)
        {
            Log.D(TAG, "ColorPickerViewModel::ResetColorRectContent()");

            // Each row takes 14 consecutive entries from its source. The second top row therefore
            // reads mapRouteColorNames entries 14 to 27.
            int bgnIndex = 0;
            //************************************
            //  DEFAULT COLOR 
            bgnIndex = _update_def_colorpicker_content((int)AppConstants.ColorRectGridIndexID.DefTopGrid1_ColorID, bgnIndex, width, height);
            bgnIndex = _update_def_colorpicker_content((int)AppConstants.ColorRectGridIndexID.DefTopGrid2_ColorID, bgnIndex, width, height);

            // The counter restarts because the ten lower rows index a different source, the Colors
            // properties, not the name list used by the top rows. Row 1 reads properties 0 to 13,
            // row 2 reads 14 to 27, and so on up to 139.
            bgnIndex = 0;
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid1_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid2_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid3_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid4_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid5_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid6_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid7_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid8_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid9_ColorID, bgnIndex, width, height);
            bgnIndex = _update_colorpicker_content((int)AppConstants.ColorRectGridIndexID.ColorGrid10_ColorID, bgnIndex, width, height);
        }

        //********************************
        //  Default 용 상단의 색상 Grid 에 초기 배치 할 Rectangle 들 update
        int _update_def_colorpicker_content(int nGridID, int bgnIndex, double width, double height)
        {
            // Each cell is a fixed-width column of width / 14. For example, width 700 and height
            // 40 give rect_width 50, so cell 2 has marginLeft 100, Margin left 104, Width 42,
            // Height 34, and hit rectangle (104,3,42,34). A height of 0 gives zero-sized cells.
            ObservableCollection<FSRectangle> rectObj = _GetColorRectGridRectList(nGridID);

            var mapProperties = typeof(Colors).GetProperties();
            double rect_width = width / 14;

            // Clearing first makes a repeated reset, such as after a resize, replace the cells
            // instead of appending another 14.
            rectObj.Clear();

            for (int idx = 0; idx < 14; idx++)
            {
                FSRectangle rect = new FSRectangle() { Index = idx, Selected = RECT_MODE.UNDEFINED, Width = (height == 0) ? 0 : (rect_width - 8), Height = (height == 0) ? 0 : (height - 6) };
                var marginLeft = rect_width * idx;
                rect.Margin = new Thickness(marginLeft + 4, 3, 4, 3);
                // The selection margin sits 2 pixels further out than the cell margin, leaving
                // room for the selection border around the cell.
                rect.SelMargin = new Thickness(marginLeft + 2, 1, 2, 2);
                // my_rect is the rectangle InWhickColorRectObj tests points against. It uses the
                // same left offset as Margin.
                rect.my_rect = new Rect(marginLeft + 4, 3, rect.Width, rect.Height);

                if ((idx < 14))
                {
                    // The color name is kept as Description, which SetColorRectItemSelectItem
                    // later matches and SelectColorNam returns.
                    rect.Description = mapRouteColorNames[bgnIndex];
                    var convertFromString = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(mapRouteColorNames[bgnIndex]);
                    rect.Fill = new SolidColorBrush(convertFromString);
                    rect.SelBorderBrush = Brushes.Black;
                    // Advancing per cell and returning the counter is what lets the next row start
                    // at the following name.
                    bgnIndex += 1;
                }
                else
                {
                    rect.IsEnable = false;
                    rect.Description = "";
                    rect.Fill = Brushes.Transparent;
                }

                rectObj.Add(rect);
            }

            return bgnIndex;
        }

        //********************************
        //  지정된 기본 색상에 따라 DrawItemsControl 에 초기 배치 할 Rectangle 들 update
        int _update_colorpicker_content(int nGridID, int bgnIndex, double width, double height)
        {
            // Uses the same layout arithmetic as the top rows. Only the color source differs.
            ObservableCollection <FSRectangle> rectObj = _GetColorRectGridRectList(nGridID);

            var mapProperties = typeof(Colors).GetProperties();
            double rect_width = width / 14;

            rectObj.Clear();

            for (int idx = 0; idx < 14; idx++)
            {
                FSRectangle rect = new FSRectangle() { Index = idx, Selected = RECT_MODE.UNDEFINED, Width = (height == 0) ? 0 : (rect_width - 8), Height = (height == 0) ? 0 : (height - 6) };
                var marginLeft = rect_width * idx;
                rect.Margin = new Thickness(marginLeft + 4, 3, 4, 3);
                rect.SelMargin = new Thickness(marginLeft + 2, 1, 2, 2);
                rect.my_rect = new Rect(marginLeft + 4, 3, rect.Width, rect.Height);

                // The position of each color in the grid follows the order that reflection returns
                // the Colors properties in. Cell idx of the row that starts at bgnIndex 28 shows
                // property 28 + idx.
                var item = mapProperties[bgnIndex];

                rect.Description = item.Name;
                // The Colors members are static properties, so GetValue takes a null target. The
                // property name becomes the cell's Description.
                var convertFromString = (Color)item.GetValue(null);
                rect.Fill = new SolidColorBrush(convertFromString);
                rect.SelBorderBrush = Brushes.Black;
                bgnIndex += 1;

                rectObj.Add(rect);
            }

            return bgnIndex;
        }

        /// <summary>
        /// Maps a grid ID to its collection and returns null for an unknown ID. The callers below
        /// enumerate the result directly, so they must pass IDs listed here.
        /// </summary>
        ObservableCollection<FSRectangle> _GetColorRectGridRectList(int nGridID)
        {
            switch (nGridID)
            {
                case (int)AppConstants.ColorRectGridIndexID.DefTopGrid1_ColorID:
                    return Default_ColorRectGrid01_RectList;
                case (int)AppConstants.ColorRectGridIndexID.DefTopGrid2_ColorID:
                    return Default_ColorRectGrid02_RectList;

                case (int)AppConstants.ColorRectGridIndexID.ColorGrid1_ColorID:
                    return ColorRectGrid01_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid2_ColorID:
                    return ColorRectGrid02_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid3_ColorID:
                    return ColorRectGrid03_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid4_ColorID:
                    return ColorRectGrid04_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid5_ColorID:
                    return ColorRectGrid05_RectList;

                case (int)AppConstants.ColorRectGridIndexID.ColorGrid6_ColorID:
                    return ColorRectGrid06_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid7_ColorID:
                    return ColorRectGrid07_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid8_ColorID:
                    return ColorRectGrid08_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid9_ColorID:
                    return ColorRectGrid09_RectList;
                case (int)AppConstants.ColorRectGridIndexID.ColorGrid10_ColorID:
                    return ColorRectGrid10_RectList;
            }
            return null;
        }

        public FSRectangle InWhickColorRectObj(int nGridID, Point pt)
        {
            // Returns the first enabled cell whose hit rectangle contains pt, in collection order,
            // or null if none does.
            foreach (FSRectangle rectObj in _GetColorRectGridRectList(nGridID))
            {
                if (rectObj.IsEnable && rectObj.my_rect.Contains(pt))
                {
                    return rectObj;
                }
            }
            return null;
        }

        /// <summary>
        /// rectObj must be non-null, because its Description is read for the log and it becomes the
        /// new selection.
        /// </summary>
        public void ChangeColorRectItemSelectMode(FSRectangle rectObj)
        {
            Log.DebugFormat(TAG, "COLOR: {0} --> {1}", cur_sel_item?.Description, rectObj.Description);

            // 같으면 가만 놔둔다.
            if (cur_sel_item != null && cur_sel_item.Equals(rectObj))
            {
                return;
            }

            // The old cell is unmarked and notified before the new one is marked, so only one cell
            // draws as selected at a time.
            if (cur_sel_item != null)
            {
                cur_sel_item.Selected = RECT_MODE.UNDEFINED;

                cur_sel_item.InvokePropertyModify();
            }

            //------------------------------
            // assign new selected item !!
            cur_sel_item = rectObj;
            cur_sel_item.Selected = RECT_MODE.SELECTED;

            cur_sel_item.InvokePropertyModify();

            // The preview properties are computed from cur_sel_item and have no setters, so they
            // must be re-announced after every change of selection.
            InVokeSelectItemUI();
        }

        /// <summary>
        /// Searches the two top rows first and then rows 1 to 10, stopping at the first cell whose
        /// name matches. If the name is in both a top row and a lower row, the top row wins. If
        /// nothing matches, the selection is left as it was. The literal IDs are passed to
        /// _GetColorRectGridRectList, so they must be IDs it maps.
        /// </summary>
        public void SetColorRectItemSelectItem(String color_name)
        {
            for (int idx = 101; idx <= 102; idx++)
            {
                foreach (FSRectangle rectObj in _GetColorRectGridRectList(idx))
                {
                    if (rectObj.Description == color_name)
                    {
                        rectObj.Selected = RECT_MODE.SELECTED;
                        cur_sel_item = rectObj;
                        cur_sel_item.InvokePropertyModify();
                        InVokeSelectItemUI();
                        return;
                    }
                }
            }

            for (int idx = 1; idx <= 10; idx++)
            {
                foreach (FSRectangle rectObj in _GetColorRectGridRectList(idx))
                {
                    if (rectObj.Description == color_name)
                    {
                        rectObj.Selected = RECT_MODE.SELECTED;
                        cur_sel_item = rectObj;
                        cur_sel_item.InvokePropertyModify();
                        InVokeSelectItemUI();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only these two properties are re-announced. SelectColorNam is not notified here, so
        /// views read it on demand.
        /// </summary>
        public void InVokeSelectItemUI()
        {
            InvokePropertyChanged("SelectItemVisible");         // modify visibility of select item
            InvokePropertyChanged("SelectItemBrush");           // modify selected brush    --> ColorPickerDlg 의 top item 에서 select item color 보여주기 위해.
        }
        public Visibility SelectItemVisible
        {
            get
            {
                if (cur_sel_item == null)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public Brush SelectItemBrush
        {
            get
            {
                if (cur_sel_item == null)
                {
                    return Brushes.Transparent;
                }
                else
                {
                    return cur_sel_item.Fill;
                }
            }
        }

        /// <summary>
        /// Gives an empty string instead of null when no cell is selected.
        /// </summary>
        public String SelectColorNam
        {
            get
            {
                if (cur_sel_item != null)
                {
                    return cur_sel_item.Description;
                }
                else
                {
                    return "";
                }
            }
        }
    }
}
