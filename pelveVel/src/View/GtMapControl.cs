/*
 * Extends the GMap.NET WPF map with a scale bar, zoom-to-fit and delayed actions. Every zoom
 * change, and the first tile load that finds no legend yet, recompute the ground resolution at the
 * map position. That step picks a round legend length from SCALE_VAL_LEVELS, which OnRender draws
 * at the right edge in metric or imperial units. Delayed actions go to a Handler through Post,
 * which shares one CancellationTokenSource between UpdateScaleLater and ZoomAndCenterOverlays, so
 * a new zoom-to-fit cancels what was pending and Dispose cancels it too. Mouse button presses
 * store the geographic point under the cursor in CursorPosition.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Threading;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace pelveVel.View
{
    using GMap.NET;
    using GMap.NET.WindowsPresentation;

    using pelveVel.Utils;

    using ObreLin.Utilities;
    using static ObreLin.Log;

    internal class GtMapControl : GMapControl
    {
        /// <summary>
        /// Row 0 holds metric legend lengths in metres and row 1 imperial lengths in feet; the
        /// column is ZOOM_MAX_LEVEL minus the integer zoom, so the 19 columns run from zoom 21
        /// (column 0) down to zoom 3 (column 18).
        /// </summary>
        private static int[,] SCALE_VAL_LEVELS = new[,]
        {
            { 5,    10,  20,   20,    50,    100,   200,   500,  1000,  2000, 5000,  10000, 20000, 20000, 50000, 100000, 200000, 500000, 1000000 },
            { 10,   20,  50,   100,   200,   500,   1000,  2000, 2000,  5280, 10560, 26400, 52800, 105600,264000,528000, 1056000,1056000,2640000 },
        };
        private const int MILE_FTs = 5280;
        private const double METER_PER_FEET = 0.3048;  // 1 Foot = 0.3048 Meter;

        /// <summary>
        /// UpdateGroundResolution indexes the table with these limits, so Zoom must stay between
        /// ZOOM_MIN_LEVEL and ZOOM_MAX_LEVEL.
        /// </summary>
        public const int ZOOM_MAX_LEVEL = 21;
        public const int ZOOM_MIN_LEVEL = 3;
        public const int ZOOM_DEF_LEVEL = 15;


        // Some options not exposed by GMapControl;
        public enum ScaleInfoPosition { Top, Bottom }
        public bool IsMapScaleInfoEnabled { get; set; } = false;
        public ScaleInfoPosition MapScaleInfoPosition = ScaleInfoPosition.Bottom;
        /// <summary>
        /// The black bar is drawn over the 6-pixel WhiteSmoke border pen, which leaves a 1.5-pixel
        /// light edge on each side.
        /// </summary>
        public Pen ScalePen = new Pen(Brushes.Black, 3) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square, MiterLimit = 1 };
        public Pen ScalePenBorder = new Pen(Brushes.WhiteSmoke, 6) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square, MiterLimit = 1 };

        public GtMapControl()
        {
            OnPositionChanged += OnMapPositionChanged;
            OnMapZoomChanged += OnMapZoomLevelChanged;
            // Tile-load notifications go through mHandler without the shared token, so cancelling
            // mCancelSource does not affect them.
            OnTileLoadComplete += ms => mHandler.Post(() => OnMapTileLoadComplete(ms));

            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseRightButtonDown += OnMouseRightButtonDown;
        }

        public void UpdateScaleLater(int delayMs, bool force = false)
        {
            Post(() =>
            {
                // A zero legend means the resolution was never computed, so the update runs even
                // when force is false.
                if (!force && mScaleLegendValue[0] == 0)
                {
                    force = true;
                }
                // Skipped while the map is hidden or the scale is off; InvalidateVisual makes
                // OnRender draw the new bar.
                if (IsMapScaleInfoEnabled && IsVisible && force)
                {   // Makes the chart update;
                    UpdateGroundResolution();
                    InvalidateVisual();
                }
            }, delayMs);
        }

        public override void Dispose()
        {   // Guarantees all the markers removed in OnMarkerClick-typed events;
            // Each marker is cast to GtMapGadget and removes itself before the collection is
            // cleared.
            Markers.Cast<GtMapGadget>().ToList().ForEach(g => g.RemoveFromMap());
            Markers.Clear();

            Manager.CancelTileCaching();
            // Cancels the token handed to callbacks still pending from Post.
            mCancelSource?.Cancel();
            OnPositionChanged -= OnMapPositionChanged;
            OnMapZoomChanged -= OnMapZoomLevelChanged;
            MouseLeftButtonDown -= OnMouseLeftButtonDown;
            MouseRightButtonDown -= OnMouseRightButtonDown;
            base.Dispose();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Schedules the first scale update 1500 ms after the template is applied; inside it,
            // force is turned on if no legend exists yet.
            UpdateScaleLater(1500);
        }

        // Known Issue:
        // Invoke sth. like mMap.ZoomAndCenterMarkers() seems to have no effect,
        // though it's desired if all markers are moved simultaneously WITHOUT
        // mMap.Position and mMap.Zoom changed.
        public PointLatLng CenterPosition
        {
            get => base.CenterPosition;
            set
            {   // If CenterPosition is set to the same value repeatedly, it won't
                // end up with a correct position as expected, unless map rendering is
                // forced by setting center position to different values back and forth;
                if (base.CenterPosition != value)
                {
                    base.CenterPosition = value;
                }
                else
                {
                    // Moving to a slightly offset point and back gives the base property two real
                    // changes instead of a repeated value.
                    base.CenterPosition = value + new SizeLatLng(0, 0.00001);
                    base.CenterPosition = value;
                }
            }
        }

        public Point PositionPixelPoint
        {
            get => base.PositionPixel.ToPoint();
            // Pixel coordinates are truncated to int before conversion, so fractions of a pixel
            // are dropped.
            set => Position = FromLocalToLatLng((int)value.X, (int)value.Y);
        }

        public PointLatLng GetPosition(MouseEventArgs e)
        {
            var pt = e.GetPosition(this);
            return FromLocalToLatLng((int)pt.X, (int)pt.Y);
        }

        public RectLatLng GetRectOfOverlays(int[] zIndexes)
        {
            // Starts at opposite extremes so the first visible item sets all four edges; top and
            // bottom are latitudes, with north the larger value, and left and right are
            // longitudes.
            double left = double.MaxValue, top = double.MinValue, right = double.MinValue, bottom = double.MaxValue;

            // Visible pushpins or routes only, FTM.
            foreach (var item in (zIndexes?.Length > 0) ?
                     ItemsSource.Cast<GMapMarker>().Where(p => zIndexes.Contains(p.ZIndex)) :
                     ItemsSource.Cast<GMapMarker>())
            {
                // Items with no shape or a hidden shape do not count; routes add their bounding
                // rectangle, and other markers add their single position.
                if (item.Shape?.Visibility == Visibility.Visible)
                {
                    if (item is GtMapRoute route)
                    {
                        left = Math.Min(left, route.OuterRect.Left);
                        top = Math.Max(top, route.OuterRect.Top);
                        right = Math.Max(right, route.OuterRect.Right);
                        bottom = Math.Min(bottom, route.OuterRect.Bottom);
                    }
                    else
                    {
                        left = Math.Min(left, item.Position.Lng);
                        top = Math.Max(top, item.Position.Lat);
                        right = Math.Max(right, item.Position.Lng);
                        bottom = Math.Min(bottom, item.Position.Lat);
                    }
                }
            }

            // If all four edges still hold their starting values, no visible item matched and
            // Empty is returned.
            if (left != double.MaxValue && right != double.MinValue &&
                top != double.MinValue && bottom != double.MaxValue)
            {   // If there is only one marker, the rect is reduced to zero-width, thus invalid;
                // we increase it artificially enough for the zoom-and-fit stuff to work.
                if (left == right)
                {
                    // E.g. one marker at longitude 121.5 and latitude 25.0 gives right 121.5002
                    // and bottom 24.99997.
                    right = left + 0.0002;
                }
                if (top == bottom)
                {
                    bottom = top - 0.00003;
                }
                return RectLatLng.FromLTRB(left, top, right, bottom);
            }

            return RectLatLng.Empty;
        }

        // BE NOTED An overlay is actually considered as a marker in GMap.NET WPF;
        public void ZoomAndCenterOverlays(int[] zIndexes, int lasterMs = 0)
        {
            // Passes replace=true, so callbacks still pending under the shared token, including
            // scale updates, are cancelled first.
            Post(() =>
            {
                RectLatLng rect = GetRectOfOverlays(zIndexes);
                if (!rect.IsEmpty)
                {
                    SetZoomToFitRect(rect);
                }
            }, lasterMs, true);
        }

        // Utilities;
        internal void Post(Action callback, int delayMs, bool replace = false)
        {
            // Without replace, calls share the current token; with replace, older pending
            // callbacks keep the cancelled token and a new source is created for this one.
            if (replace || mCancelSource == null)
            {
                mCancelSource?.Cancel();
                mCancelSource = new CancellationTokenSource();
            }
            mHandler.Post(callback, delayMs, mCancelSource.Token);
        }

        internal void Post(Action callback, int delayMs, ref CancellationTokenSource cancelSrc)
        {
            // Applies the same pattern to a source the caller owns: each call cancels whatever was
            // posted last through that same field.
            cancelSrc?.Cancel();
            cancelSrc = new CancellationTokenSource();
            mHandler.Post(callback, delayMs, cancelSrc.Token);
        }

        internal void FollowMousePosition(MouseEventArgs e)
        {
            var pt = e.GetPosition(this);
            CursorPosition = FromLocalToLatLng((int)pt.X, (int)pt.Y);
        }

        private Handler mHandler = new Handler();
        private CancellationTokenSource mCancelSource;

        public double ScaleMeters { get; private set; }
        public PointLatLng CursorPosition { get; private set; }

        /// <summary>
        /// Index 0 holds the metric length in metres and index 1 the imperial length in feet;
        /// mScaleLegendPixRes holds the matching bar width in pixels.
        /// </summary>
        private int[] mScaleLegendValue = new int[2] { 0, 0 };
        private int[] mScaleLegendPixRes = new int[2] { 0, 0 };
        private void UpdateGroundResolution()
        {
            // Metres per pixel at the current integer zoom and the latitude of the map position.
            double scale = MapProvider.Projection.GetGroundResolution((int)Zoom, Position.Lat);
            ScaleMeters = scale;    // meters per pixel;
            int legendLevel = ZOOM_MAX_LEVEL - (int)Zoom;
            mScaleLegendValue[0] = SCALE_VAL_LEVELS[0, legendLevel];
            mScaleLegendValue[1] = SCALE_VAL_LEVELS[1, legendLevel];
            // E.g. zoom 15 gives column 6, which is 200 m and 1000 ft; at 4 m/px the metric bar is
            // 50 px wide and the imperial bar 1000 × 0.3048 / 4 = 76 px.
            mScaleLegendPixRes[0] = (int)(mScaleLegendValue[0] / scale);
            mScaleLegendPixRes[1] = (int)(mScaleLegendValue[1] * METER_PER_FEET / scale);
            D("MAP", $"Update resolution. zoom={Zoom}, scale={ScaleMeters:F2} m/px, meters={mScaleLegendValue[0]}");
        }

        private void GetScaleInfo(out string text, out int width)
        {
            // Chooses the metric or imperial pair from the app setting; in both cases the text is
            // built from a distance in metres.
            if (App.Current.AppSettingProfile.IsMetricOrDefault)
            {
                width = mScaleLegendPixRes[0];
                text = AppUtils.ToDistanceString(mScaleLegendValue[0],
                           AppUtils.UnitSuffix.NAME, "# ", false, "#0.## ", true);
            }
            else
            {
                width = mScaleLegendPixRes[1];
                // Feet are converted to metres before formatting; e.g. 1000 ft passes (1000 + 0.5)
                // × 0.3048 = 304.9524 m.
                text = AppUtils.ToDistanceString((mScaleLegendValue[1] + 0.5) * METER_PER_FEET,   // Round up;
                           AppUtils.UnitSuffix.NAME, "# ", false, "#0.## ", true);
            }
        }

        private void DrawScale(DrawingContext drawContext, int top, int marginR, string scaleText, int scaleWidth)
        {
            // The font size converts 10 points to device-independent pixels: 10 × 96 / 72 ≈ 13.33.
            var text = new FormattedText(scaleText, CultureInfo.CurrentUICulture,
                                FlowDirection.LeftToRight, new Typeface("GenericSansSerif"), 10d * 96 / 72,
                                Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // The bar's right end sits marginR pixels from the right edge, and the label sits to
            // its left with a 5-pixel gap.
            int right = (int)(ActualWidth - marginR),   // fixed position;
                x = (int)(right - text.WidthIncludingTrailingWhitespace - scaleWidth - 5);
            drawContext.DrawText(text, new Point(x, top));

            x = right - scaleWidth;
            // The bar's baseline lies 4 pixels above the bottom of the label, and its end ticks
            // rise 7 pixels, giving a U shape.
            int y = (int)(top + text.Height - 4);
            top = y - 7;

            var ptLT = new Point(x, top);
            var ptLB = new Point(x, y);
            var ptRB = new Point(right, y);
            var ptRT = new Point(right, top);

            // Enhance with white color borders;
            drawContext.DrawLine(ScalePenBorder, ptLT, ptLB);
            drawContext.DrawLine(ScalePenBorder, ptLB, ptRB);
            drawContext.DrawLine(ScalePenBorder, ptRB, ptRT);

            // The black lines come after the border lines so they are drawn on top.
            drawContext.DrawLine(ScalePen, ptLT, ptLB);
            drawContext.DrawLine(ScalePen, ptLB, ptRB);
            drawContext.DrawLine(ScalePen, ptRB, ptRT);
        }

        protected virtual void OnMapTileLoadComplete(long elapsedMilliseconds)
        {
            // A zero legend means no resolution has been computed yet.
            if (mScaleLegendValue[0] == 0)
            {   // Refresh ruler settings if initially there was no tile graph available,
                // as per ScaleMeters is invalid at the beginning time.
                UpdateGroundResolution();
            }
        }

        protected virtual void OnMapPositionChanged(PointLatLng point) { }

        /// <summary>
        /// Recomputes the legend and bar widths; this handler does not invalidate the visual
        /// itself.
        /// </summary>
        protected virtual void OnMapZoomLevelChanged() => UpdateGroundResolution();

        protected void OnMouseEnter(object sender, MouseEventArgs e) => Focus();

        protected void OnMouseMove(object sender, MouseEventArgs e) { }

        protected void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => FollowMousePosition(e);

        protected void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e) => FollowMousePosition(e);

        protected override void OnRender(DrawingContext drawContext)
        {
            base.OnRender(drawContext);

            if (IsMapScaleInfoEnabled)
            {
                // Top puts the label 10 pixels below the top edge; Bottom puts it 20 pixels above
                // the bottom edge, e.g. at 580 in a map 600 pixels high.
                int top = MapScaleInfoPosition == ScaleInfoPosition.Top ? 10 : (int)(ActualHeight - 20);
                GetScaleInfo(out string info, out int width);
                DrawScale(drawContext, top, 50, info, width);
            }
        }
    } // GtMapControl
}
