/*
 * Lets the user choose a route color from rows of color rectangles that the view model draws. The
 * caller may set dlg_title and color_name before showing the window, then reads color_name and
 * exit_result afterwards. A left click on any row is hit-tested against the cursor position to
 * find which grid it landed in. That grid number and the cursor point are passed to the view
 * model, which finds the rectangle and changes its selection. OK copies the view model's selected
 * name back into color_name.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using ObreLin;
using pelveVel.ViewModel;



namespace pelveVel.View
{
    public partial class ColorPicker : Window
    {
        #region Properties.
        // Dialog's title.
        public string dlg_title;

        /// <summary>
        /// Holds the color to preselect on load and, after OK, the chosen color; Cancel leaves the
        /// value it had.
        /// </summary>
        public string color_name;


        // For {X} button.
        public MessageBoxResult exit_result;


        /// <summary>
        /// Valid only after the constructor assigns DataContext; the cast fails if DataContext is
        /// replaced with another type.
        /// </summary>
        private ColorPickerViewModel ViewModel
        {
            get { return (ColorPickerViewModel)DataContext; }
        }
        #endregion


        #region Class Initialize.
        public ColorPicker()
        {
            Log.D("KENT", "ColorPicker()");

            InitializeComponent();

            // color_name is given its default after the view model exists, so a caller can still
            // overwrite it before Loaded applies the selection.
            DataContext = new ColorPickerViewModel();

            // Default choose the first color.
            color_name = ViewModelBase.mapRouteColorNames[0];

            // Sizes and selection wait for Loaded because ActualWidth and ActualHeight are zero
            // until the first layout pass.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.D("KENT", $"[WIN_LOAD] --> ColorPicker::OnLoaded()");

            // Lock size for dialog.
            this.ResizeMode = ResizeMode.NoResize;

            // A null dlg_title keeps the title set in XAML.
            if (dlg_title != null)
                Title = dlg_title;

            // All rows share one style, so the size measured on ColorRectGrid1 is used for every
            // row's rectangles.
            Log.DebugFormat("KENT", $"ColorRectGrid1 - width:{ColorRectGrid1.ActualWidth}, height:{ColorRectGrid1.ActualHeight}");

            // Create color rectangle items.
            this.ViewModel.ResetColorRectGridContent(ColorRectGrid1.ActualWidth, ColorRectGrid1.ActualHeight);

            // Select the current color.
            ViewModel.SetColorRectItemSelectItem(color_name);
        }
        #endregion


        /// <summary>
        /// Returns 101 or 102 for the two default rows, 1 to 10 for the numbered rows, or -1 if the
        /// cursor is over none. pt returns the cursor relative to the matched row, or to the last
        /// row tested when nothing matches.
        /// </summary>
        private int _CurrentMouseActionBelongToWhichGrid(ref Point pt)
        {
            int nWhichGrid = -1;

            // The relative mouse cursor position to default color grid.
            pt = Mouse.GetPosition(Default_ColorRectGrid1);
            // Edges count as inside, and the default rows are tested first, then rows 1 to 10 in
            // order; the first match wins.
            if ((pt.X >= 0.0) && (pt.X <= Default_ColorRectGrid1.ActualWidth) &&
                (pt.Y >= 0.0) && (pt.Y <= Default_ColorRectGrid1.ActualHeight))
            {
                // These codes are passed unchanged to the view model, which must tell the default
                // rows apart from rows 1 to 10.
                nWhichGrid = 101;
            }
            else
            {
                pt = Mouse.GetPosition(Default_ColorRectGrid2);
                if ((pt.X >= 0.0) && (pt.X <= Default_ColorRectGrid2.ActualWidth) &&
                    (pt.Y >= 0.0) && (pt.Y <= Default_ColorRectGrid2.ActualHeight))
                {
                    nWhichGrid = 102;
                }
            }

            // The relative mouse cursor position to color grid.
            if (nWhichGrid == -1)
            {
                // Example: a click 50 px in and 5 px down inside ColorRectGrid3 fails the tests
                // for rows 1 and 2, returns 3 and leaves pt at (50, 5).
                pt = Mouse.GetPosition(ColorRectGrid1);
                if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid1.ActualWidth) &&
                    (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid1.ActualHeight))
                {
                    nWhichGrid = 1;
                }
                else
                {
                    pt = Mouse.GetPosition(ColorRectGrid2);
                    if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid2.ActualWidth) &&
                        (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid2.ActualHeight))
                    {
                        nWhichGrid = 2;
                    }
                    else
                    {
                        pt = Mouse.GetPosition(ColorRectGrid3);
                        if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid3.ActualWidth) &&
                            (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid3.ActualHeight))
                        {
                            nWhichGrid = 3;
                        }
                        else
                        {
                            pt = Mouse.GetPosition(ColorRectGrid4);
                            if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid4.ActualWidth) &&
                                (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid4.ActualHeight))
                            {
                                nWhichGrid = 4;
                            }
                            else
                            {
                                pt = Mouse.GetPosition(ColorRectGrid5);
                                if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid5.ActualWidth) &&
                                    (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid5.ActualHeight))
                                {
                                    nWhichGrid = 5;
                                }
                                else
                                {
                                    pt = Mouse.GetPosition(ColorRectGrid6);
                                    if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid6.ActualWidth) &&
                                        (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid6.ActualHeight))
                                    {
                                        nWhichGrid = 6;
                                    }
                                    else
                                    {
                                        pt = Mouse.GetPosition(ColorRectGrid7);
                                        if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid7.ActualWidth) &&
                                            (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid7.ActualHeight))
                                        {
                                            nWhichGrid = 7;
                                        }
                                        else
                                        {
                                            pt = Mouse.GetPosition(ColorRectGrid8);
                                            if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid8.ActualWidth) &&
                                                (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid8.ActualHeight))
                                            {
                                                nWhichGrid = 8;
                                            }
                                            else
                                            {
                                                pt = Mouse.GetPosition(ColorRectGrid9);
                                                if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid9.ActualWidth) &&
                                                (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid9.ActualHeight))
                                                {
                                                    nWhichGrid = 9;
                                                }
                                                else
                                                {
                                                    pt = Mouse.GetPosition(ColorRectGrid10);
                                                    if ((pt.X >= 0.0) && (pt.X <= ColorRectGrid10.ActualWidth) &&
                                                    (pt.Y >= 0.0) && (pt.Y <= ColorRectGrid10.ActualHeight))
                                                    {
                                                        nWhichGrid = 10;
                                                    }
                                                }
                                            }    
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A click in the 2 px margin between rows lies outside every grid and returns -1.
            return nWhichGrid;
        }

        /// <summary>
        /// Every row gets this handler through the style's EventSetter; sender is ignored and the
        /// row is found again from the cursor.
        /// </summary>
        private void ColorRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.D("KENT", $"[MOUSE] --> ColorPicker::ColorRect_MouseLeftButtonDown()");

            // This starting value is replaced inside the hit test, which passes back the point
            // relative to the row it matched.
            Point ptCursor = Mouse.GetPosition(ColorRectGrid1);
            int nWhichGrid = _CurrentMouseActionBelongToWhichGrid(ref ptCursor);

            if (nWhichGrid != -1)
            {
                // A null result means the point fell between rectangles within the row, so the
                // selection stays as it is.
                FSRectangle r = ViewModel.InWhickColorRectObj(nWhichGrid, ptCursor);
                if (r != null)
                {
                    ViewModel.ChangeColorRectItemSelectMode(r);
                }
            }

            // Prevent invoking parent mouse event.
            e.Handled = true;
        }

        private void ColorRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Prevent invoking parent mouse event.
            e.Handled = true;
        }


        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("KENT", $"[ACTION] --> DownloadWnd::OnOkClick()");

            // Only OK reads the view model's selection, so choices made before Cancel or the X
            // button are dropped.
            color_name = ViewModel.SelectColorNam;
            exit_result = MessageBoxResult.OK;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("KENT", $"[ACTION] --> DownloadWnd::CancelBtn_Click()");
            // The X button sets nothing, which leaves exit_result at its default of None rather
            // than Cancel.
            exit_result = MessageBoxResult.Cancel;
            Close();
        }
    }
}
