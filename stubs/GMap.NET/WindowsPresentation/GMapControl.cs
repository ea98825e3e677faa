/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * An ItemsControl that lays its Markers out on a Canvas, each marker's Shape at its local pixel,
 * over a plain background with a latitude/longitude grid and the provider's name. The view is the
 * centre Position and the Zoom (kept between MinZoom and MaxZoom) in the provider's projection;
 * the left button drags the map while CanDragMap is set and the wheel zooms at the mouse point.
 * Every view change moves the markers first, then raises OnPositionChanged or OnMapZoomChanged,
 * and later OnTileLoadComplete (with no tiles to load, once the view has been redrawn).
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GMap.NET.MapProviders;

namespace GMap.NET.WindowsPresentation
{
    /// <summary>
    /// Changes to Position, Zoom or MapProvider run through OnViewChanged, which moves every marker
    /// to its local pixel, copies Position into CenterPosition and raises the matching event;
    /// setting CenterPosition writes Position, so the two stay equal. Pixel conversions treat
    /// Position as the control's centre and go through the provider's projection at the current,
    /// possibly fractional, Zoom. A fit requested before the control has a size is kept in
    /// mPendingFitRect and applied on the next size change.
    /// </summary>
    public class GMapControl : ItemsControl, IDisposable
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(PointLatLng), typeof(GMapControl),
            new FrameworkPropertyMetadata(PointLatLng.Empty, (d, e) => ((GMapControl)d).OnViewChanged(true, false)));

        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register(
            nameof(CenterPosition), typeof(PointLatLng), typeof(GMapControl),
            new FrameworkPropertyMetadata(PointLatLng.Empty, (d, e) => d.SetCurrentValue(PositionProperty, e.NewValue)));

        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            nameof(Zoom), typeof(double), typeof(GMapControl),
            new FrameworkPropertyMetadata(15d, (d, e) => ((GMapControl)d).OnViewChanged(false, true), CoerceZoom));

        public static readonly DependencyProperty MinZoomProperty = DependencyProperty.Register(
            nameof(MinZoom), typeof(int), typeof(GMapControl),
            new FrameworkPropertyMetadata(3, (d, e) => d.CoerceValue(ZoomProperty)));

        public static readonly DependencyProperty MaxZoomProperty = DependencyProperty.Register(
            nameof(MaxZoom), typeof(int), typeof(GMapControl),
            new FrameworkPropertyMetadata(21, (d, e) => d.CoerceValue(ZoomProperty)));

        public static readonly DependencyProperty MapProviderProperty = DependencyProperty.Register(
            nameof(MapProvider), typeof(GMapProvider), typeof(GMapControl),
            new FrameworkPropertyMetadata(GoogleMap.Instance, (d, e) => ((GMapControl)d).OnViewChanged(false, false)));

        private static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xE8, 0xE6, 0xE1)));
        private static readonly Pen GridPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(0xC8, 0xC5, 0xBE)), 1));

        private bool mIsDisposed;
        private bool mIsDragging;
        private Point mDragStart;
        private double mDragCenterX, mDragCenterY;
        private RectLatLng mPendingFitRect = RectLatLng.Empty;
        private bool mTileLoadPending;

        public event PositionChanged OnPositionChanged;
        public event MapZoomChanged OnMapZoomChanged;
        public event TileLoadComplete OnTileLoadComplete;

        public GMapControl()
        {
            Markers.CollectionChanged += Markers_CollectionChanged;
            ItemsSource = Markers;
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Canvas)));
            ClipToBounds = true;
            Loaded += GMapControl_Loaded;
            SizeChanged += GMapControl_SizeChanged;
        }

        public ObservableCollection<GMapMarker> Markers { get; } = new ObservableCollection<GMapMarker>();

        public GMaps Manager => GMaps.Instance;

        public bool CanDragMap { get; set; } = true;

        public PointLatLng Position
        {
            get => (PointLatLng)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public PointLatLng CenterPosition
        {
            get => (PointLatLng)GetValue(CenterPositionProperty);
            set => SetValue(CenterPositionProperty, value);
        }

        public double Zoom
        {
            get => (double)GetValue(ZoomProperty);
            set => SetValue(ZoomProperty, value);
        }

        public int MinZoom
        {
            get => (int)GetValue(MinZoomProperty);
            set => SetValue(MinZoomProperty, value);
        }

        public int MaxZoom
        {
            get => (int)GetValue(MaxZoomProperty);
            set => SetValue(MaxZoomProperty, value);
        }

        public GMapProvider MapProvider
        {
            get => (GMapProvider)GetValue(MapProviderProperty);
            set => SetValue(MapProviderProperty, value);
        }

        /// <summary>Global pixel of Position on the whole map at the current zoom.</summary>
        public GPoint PositionPixel
        {
            get
            {
                ToPixel(Position, out var x, out var y);
                return new GPoint((long)Math.Round(x), (long)Math.Round(y));
            }
        }

        /// <summary>The geographic rectangle the control shows.</summary>
        public RectLatLng ViewArea
        {
            get
            {
                var leftTop = FromLocalToLatLng(0, 0);
                var rightBottom = FromLocalToLatLng((int)ActualWidth, (int)ActualHeight);
                return RectLatLng.FromLTRB(leftTop.Lng, leftTop.Lat, rightBottom.Lng, rightBottom.Lat);
            }
        }

        /// <summary>Pixel in the control of a geographic point; Position is at the control's centre.</summary>
        public GPoint FromLatLngToLocal(PointLatLng point)
        {
            ToPixel(point, out var x, out var y);
            ToPixel(Position, out var centerX, out var centerY);
            return new GPoint((long)Math.Round(x - centerX + ActualWidth / 2),
                              (long)Math.Round(y - centerY + ActualHeight / 2));
        }

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            ToPixel(Position, out var centerX, out var centerY);
            return Projection.FromPixelToLatLng(centerX + x - ActualWidth / 2, centerY + y - ActualHeight / 2, Zoom);
        }

        /// <summary>
        /// Centres the map on the rectangle at the highest whole zoom that shows all of it. Before the
        /// control has a size this is put off until it has one, and false is returned.
        /// </summary>
        public bool SetZoomToFitRect(RectLatLng rect)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                mPendingFitRect = rect;
                return false;
            }
            mPendingFitRect = RectLatLng.Empty;

            int zoom = MaxZoom;
            for (; zoom > MinZoom; zoom--)
            {
                Projection.FromLatLngToPixel(rect.Top, rect.Left, zoom, out var left, out var top);
                Projection.FromLatLngToPixel(rect.Bottom, rect.Right, zoom, out var right, out var bottom);
                if (right - left <= ActualWidth && bottom - top <= ActualHeight)
                {
                    break;
                }
            }
            SetCurrentValue(PositionProperty, new PointLatLng(rect.Lat - rect.HeightLat / 2, rect.Lng + rect.WidthLng / 2));
            SetCurrentValue(ZoomProperty, (double)zoom);
            return true;
        }

        public virtual void Dispose()
        {
            if (mIsDisposed) return;

            mIsDisposed = true;
            Markers.CollectionChanged -= Markers_CollectionChanged;
            Loaded -= GMapControl_Loaded;
            SizeChanged -= GMapControl_SizeChanged;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is ContentPresenter presenter && item is GMapMarker marker)
            {
                presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(GMapMarker.Shape)) { Source = marker });
                presenter.SetBinding(Canvas.LeftProperty, new Binding(nameof(GMapMarker.LocalPositionX)) { Source = marker });
                presenter.SetBinding(Canvas.TopProperty, new Binding(nameof(GMapMarker.LocalPositionY)) { Source = marker });
                presenter.SetBinding(Panel.ZIndexProperty, new Binding(nameof(GMapMarker.ZIndex)) { Source = marker });
            }
            else
            {
                base.PrepareContainerForItemOverride(element, item);
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is ContentPresenter presenter)
            {   // Lets go of the shape, so it can be shown again when its marker comes back.
                BindingOperations.ClearAllBindings(presenter);
                presenter.Content = null;
            }
            base.ClearContainerForItemOverride(element, item);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Only a plain background, a degree grid and the provider's name are painted here,
            // where the library's control paints downloaded map tiles.
            base.OnRender(drawingContext);

            // The filled background also makes the whole control take mouse input.
            drawingContext.DrawRectangle(BackgroundBrush, null, new Rect(RenderSize));
            DrawGrid(drawingContext);

            var label = new FormattedText($"{MapProvider} (no map tiles)", CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.DimGray,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(label, new Point(6, ActualHeight - label.Height - 4));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Markers clear CanDragMap in their own handlers, which run before the event bubbles
            // up to the map; the event is left unhandled for the map's other listeners.
            if (CanDragMap && CaptureMouse())
            {
                mDragStart = e.GetPosition(this);
                ToPixel(Position, out mDragCenterX, out mDragCenterY);
                mIsDragging = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (mIsDragging)
            {
                var pt = e.GetPosition(this);
                SetCurrentValue(PositionProperty, Projection.FromPixelToLatLng(
                    mDragCenterX - (pt.X - mDragStart.X), mDragCenterY - (pt.Y - mDragStart.Y), Zoom));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (mIsDragging)
            {
                ReleaseMouseCapture();
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            mIsDragging = false;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Handled || e.Delta == 0) return;

            // Zooms one level and keeps the point under the mouse where it is.
            var pt = e.GetPosition(this);
            var anchor = FromLocalToLatLng((int)pt.X, (int)pt.Y);
            SetCurrentValue(ZoomProperty, Math.Round(Zoom) + Math.Sign(e.Delta));
            ToPixel(anchor, out var x, out var y);
            SetCurrentValue(PositionProperty, Projection.FromPixelToLatLng(
                x - (pt.X - ActualWidth / 2), y - (pt.Y - ActualHeight / 2), Zoom));
            e.Handled = true;
        }

        private PureProjection Projection => (MapProvider ?? GoogleMap.Instance).Projection;

        private void ToPixel(PointLatLng point, out double x, out double y) =>
            Projection.FromLatLngToPixel(point.Lat, point.Lng, Zoom, out x, out y);

        private static object CoerceZoom(DependencyObject d, object value)
        {
            var map = (GMapControl)d;
            return Math.Min(Math.Max((double)value, map.MinZoom), map.MaxZoom);
        }

        private void Markers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Map is set before Add returns, since the marker uses it right after being added.
            if (e.NewItems != null)
            {
                foreach (GMapMarker marker in e.NewItems)
                {
                    marker.Map = this;
                    marker.UpdateLocalPosition();
                }
            }
        }

        private void OnViewChanged(bool position, bool zoom)
        {
            foreach (var marker in Markers)
            {
                marker.UpdateLocalPosition();
            }
            if (position)
            {
                SetCurrentValue(CenterPositionProperty, Position);
                OnPositionChanged?.Invoke(Position);
            }
            if (zoom)
            {
                OnMapZoomChanged?.Invoke();
            }
            InvalidateVisual();
            RaiseTileLoadCompleteLater();
        }

        private void GMapControl_Loaded(object sender, RoutedEventArgs e) => RaiseTileLoadCompleteLater();

        private void GMapControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!mPendingFitRect.IsEmpty)
            {
                SetZoomToFitRect(mPendingFitRect);
            }
            OnViewChanged(false, false);
        }

        private void RaiseTileLoadCompleteLater()
        {
            if (mTileLoadPending) return;

            mTileLoadPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                mTileLoadPending = false;
                // The elapsed time is always 0 here, while the library reports the milliseconds
                // actually spent loading tiles.
                OnTileLoadComplete?.Invoke(0);
            }));
        }

        /// <summary>
        /// Draws meridians and parallels at a round step in degrees that leaves at least 100 pixels
        /// between neighbouring meridians.
        /// </summary>
        private void DrawGrid(DrawingContext drawingContext)
        {
            var area = ViewArea;
            double degreesPerPixel = 360 / (256 * Math.Pow(2, Zoom));
            double step = Math.Pow(10, Math.Ceiling(Math.Log10(degreesPerPixel * 100)));
            for (double lng = Math.Ceiling(area.Left / step) * step; lng <= area.Right; lng += step)
            {
                double x = FromLatLngToLocal(new PointLatLng(Position.Lat, lng)).X;
                drawingContext.DrawLine(GridPen, new Point(x, 0), new Point(x, ActualHeight));
            }
            for (double lat = Math.Ceiling(area.Bottom / step) * step; lat <= area.Top; lat += step)
            {
                double y = FromLatLngToLocal(new PointLatLng(lat, Position.Lng)).Y;
                drawingContext.DrawLine(GridPen, new Point(0, y), new Point(ActualWidth, y));
            }
        }

        private static T Freeze<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }
    }
}
