/*
 * The map panel of the main window and of the external map window. It keeps its GtMapControl in
 * step with the shared MapViewModel: the routes of MapRoutesView, their landmarks, and the enabled
 * markers of MapMarkersView whose route is shown go onto the map, and leave it when they leave
 * those views. Centre, focus-route and zoom-to-fit requests of the view model move the map, and the
 * play cursor is put on the map. While the cursor plays, a timer steps it along the timeline; the
 * slider under the map shows the cursor's timeline position and moves the cursor when dragged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GMap.NET;
using pelveVel.Utils;
using pelveVel.View.View;
using pelveVel.ViewModel;

namespace pelveVel.View
{
    public partial class MapView : UserControl, IDisposable
    {
        private const int PLAY_STEP_MS = 200;
        private const int AUTO_ZOOM_DELAY_MS = 500;

        private readonly MapViewModel mMapVM = ViewModelBase.SharedVM.Get<MapViewModel>();
        private readonly HashSet<GtMapGadget> mShownGadgets = new HashSet<GtMapGadget>();
        private readonly DispatcherTimer mPlayTimer = new DispatcherTimer();
        private GtMapPlayCursor mCursor;
        private GtMapDistanceMeter mMeter;
        private bool mIsSliderUpdating;
        private bool mIsDisposed;

        public MapView()
        {
            InitializeComponent();

            MapControl.MinZoom = GtMapControl.ZOOM_MIN_LEVEL;
            MapControl.MaxZoom = GtMapControl.ZOOM_MAX_LEVEL;
            MapControl.Zoom = GtMapControl.ZOOM_DEF_LEVEL;
            MapControl.MapProvider = mMapVM.MapProvider;
            var (lat, lng) = mMapVM.CenterPosition;
            MapControl.CenterPosition = new PointLatLng(lat, lng);
            MapSlider.ValueConverter = GetTickToolTip;

            mPlayTimer.Interval = TimeSpan.FromMilliseconds(PLAY_STEP_MS);
            mPlayTimer.Tick += PlayTimer_OnTick;
            ((INotifyCollectionChanged)mMapVM.MapRoutesView).CollectionChanged += MapRoutes_OnChanged;
            ((INotifyCollectionChanged)mMapVM.MapMarkersView).CollectionChanged += MapMarkers_OnChanged;
            mMapVM.PropertyChanged += MapVM_OnPropertyChanged;

            // Routes and markers already in the view model (the map moved between windows).
            foreach (GtMapRoute route in mMapVM.MapRoutesView)
            {
                AddLandmarks(route);
            }
            UpdateMapItems(true);
            SetCursor(mMapVM.PlayCursor);
        }

        /// <summary>
        /// The slider's tooltip stays where it was when the window moves; this puts it back beside
        /// the thumb (deferred after a window state change).
        /// </summary>
        public void RepositionPopup(bool stateChanged)
        {
            MapSlider.RepositionToolTip(stateChanged);
        }

        public void Dispose()
        {
            if (mIsDisposed)
            {
                return;
            }
            mIsDisposed = true;

            mPlayTimer.Stop();
            ((INotifyCollectionChanged)mMapVM.MapRoutesView).CollectionChanged -= MapRoutes_OnChanged;
            ((INotifyCollectionChanged)mMapVM.MapMarkersView).CollectionChanged -= MapMarkers_OnChanged;
            mMapVM.PropertyChanged -= MapVM_OnPropertyChanged;

            // The cursor leaves this map, so a later map view can add it again.
            if (mCursor != null)
            {
                mCursor.PropertyChanged -= Cursor_OnPropertyChanged;
                mCursor.RemoveFromMap();
                mCursor = null;
            }

            MapControl.Dispose();
            mShownGadgets.Clear();
        }

        // Landmarks (route start, start marks, landmarks) are markers of the view model, so that
        // its DisabledMarks settings apply to them.
        private void AddLandmarks(GtMapRoute route)
        {
            foreach (GtMapMarker landmark in route.Landmarks)
            {
                if (!mMapVM.MapMarkers.Contains(landmark))
                {
                    mMapVM.MapMarkers.Add(landmark);
                }
            }
        }

        // autoZoom: the map fits the routes when they appear on an empty map (e.g. after a query).
        private void UpdateMapItems(bool autoZoom)
        {
            bool hadRoutes = mShownGadgets.Any(g => g is GtMapRoute);
            var routes = new HashSet<GtMapRoute>(mMapVM.MapRoutesView.Cast<GtMapRoute>());
            var gadgets = new HashSet<GtMapGadget>(routes);
            foreach (GtMapMarker marker in mMapVM.MapMarkersView)
            {
                if (marker.IsEnabled && routes.Contains(marker.Route))
                {
                    gadgets.Add(marker);
                }
            }

            foreach (GtMapGadget gadget in mShownGadgets.Except(gadgets).ToList())
            {
                gadget.RemoveFromMap();
                mShownGadgets.Remove(gadget);
            }
            foreach (GtMapGadget gadget in gadgets.Except(mShownGadgets).ToList())
            {
                if (gadget.ZIndex == 0)
                {
                    gadget.ZIndex = (gadget is GtMapRoute) ? GtMapGadget.Z_ORDER_ROUTES : GtMapGadget.Z_ORDER_MARKS;
                }
                gadget.AddToMap(MapControl);
                mShownGadgets.Add(gadget);
            }

            if (autoZoom && !hadRoutes && (routes.Count > 0) && (mMapVM.AutoZoomFitTypes != MapZoomFit.NONE))
            {
                MapControl.ZoomAndCenterOverlays(GetZIndexes(mMapVM.AutoZoomFitTypes), AUTO_ZOOM_DELAY_MS);
            }
            UpdateSlider();
        }

        private static int[] GetZIndexes(MapZoomFit fitTypes)
        {
            var zIndexes = new List<int>();
            if (fitTypes.HasFlag(MapZoomFit.ROUTES))
            {
                zIndexes.Add(GtMapGadget.Z_ORDER_ROUTES);
                zIndexes.Add(GtMapGadget.Z_ORDER_FOCUSED);
            }
            if (fitTypes.HasFlag(MapZoomFit.MARKERS))
            {
                zIndexes.Add(GtMapGadget.Z_ORDER_MARKS);
            }
            return zIndexes.ToArray();
        }

        private void MapRoutes_OnChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (GtMapRoute route in e.NewItems)
                {
                    AddLandmarks(route);
                }
            }
            UpdateMapItems(true);
        }

        private void MapMarkers_OnChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateMapItems(false);
        }

        private void MapVM_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CenterPosition":
                    var (lat, lng) = mMapVM.CenterPosition;
                    MapControl.CenterPosition = new PointLatLng(lat, lng);
                    break;

                case "FocusRoute":
                    if ((mMapVM.FocusRoute is GtMapRoute route) && !route.OuterRect.IsEmpty)
                    {
                        MapControl.SetZoomToFitRect(route.OuterRect);
                    }
                    break;

                case "ZoomFitTypes":
                    if (mMapVM.ZoomFitTypes != MapZoomFit.NONE)
                    {
                        MapControl.ZoomAndCenterOverlays(GetZIndexes(mMapVM.ZoomFitTypes));
                    }
                    break;

                case "PlayCursor":
                    SetCursor(mMapVM.PlayCursor);
                    break;
            }
        }

        private void SetCursor(GtMapPlayCursor cursor)
        {
            if (mCursor != null)
            {
                mCursor.PropertyChanged -= Cursor_OnPropertyChanged;
            }

            mCursor = cursor;
            if (mCursor != null)
            {
                mCursor.AddToMap(MapControl);
                // A cursor taken over from another map view lost its sub-cursors there.
                if (mCursor.SubCursors.Count == 0 && mCursor.TimelineTickIndex >= 0)
                {
                    mCursor.MoveTo(mCursor.TimelineTickIndex);
                }
                mCursor.PropertyChanged += Cursor_OnPropertyChanged;
            }

            UpdateSlider();
            UpdatePlayTimer();
        }

        private void Cursor_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GtMapPlayCursor.State))
            {
                UpdatePlayTimer();
            }
            else if (e.PropertyName == nameof(GtMapPlayCursor.MapWaypoint))
            {
                UpdateSlider();
            }
        }

        private void UpdatePlayTimer()
        {
            if (mCursor?.State == PlayState.PLAYING)
            {
                // Playing from the last tick starts again at the first one.
                if (mCursor.TimelineTickIndex >= mCursor.TimelineTickCount - 1)
                {
                    mCursor.MoveTo(0);
                }
                mPlayTimer.Start();
            }
            else
            {
                mPlayTimer.Stop();
            }
        }

        private void PlayTimer_OnTick(object sender, EventArgs e)
        {
            if (mCursor?.State != PlayState.PLAYING)
            {
                mPlayTimer.Stop();
            }
            else if (!mCursor.MoveNext())
            {
                mCursor.State = PlayState.STOP;
            }
        }

        private void UpdateSlider()
        {
            mIsSliderUpdating = true;
            int tickCount = (mCursor != null) ? mCursor.TimelineTickCount : 0;
            MapSlider.IsEnabled = (tickCount > 1);
            MapSlider.Maximum = Math.Max(0, tickCount - 1);
            MapSlider.Value = Math.Max(0, (mCursor != null) ? mCursor.TimelineTickIndex : 0);
            if (MapSlider.IsLoaded)     // the tooltip needs the applied template
            {
                MapSlider.UpdateToolTip(MapSlider.IsToolTipOpen);
            }
            mIsSliderUpdating = false;
        }

        private void MapSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mIsSliderUpdating || mCursor == null)
            {
                return;
            }

            mCursor.MoveTo((int)Math.Round(e.NewValue));
            MapSlider.UpdateToolTip(true);
        }

        // Map menu: one distance meter at a time, from the clicked point, or along the focused
        // route from its point nearest the click.
        private void MeasureDistance_Click(object sender, RoutedEventArgs e)
        {
            PointLatLng position = MapControl.CursorPosition;
            GtMapRoute route = null;
            if ("ROUTE".Equals(((FrameworkElement)sender).Tag))
            {
                route = mMapVM.FocusRoute;
                if ((route == null) || !route.IsAddedOn(MapControl))
                {
                    return;
                }
                position = route.Waypoints[route.NearestWaypointIndex(position)].toPointLatLng();
            }

            mMeter?.RemoveFromMap();
            mMeter = new GtMapDistanceMeter(position, route);
            mMeter.AddToMap(MapControl);
        }

        private void RemoveMeasured_Click(object sender, RoutedEventArgs e)
        {
            mMeter?.RemoveFromMap();
            mMeter = null;
        }

        // Slider tooltip: the colour of the cursor's route and the local time at that tick.
        private (Color, string) GetTickToolTip(double value)
        {
            GtMapWaypoint[] points = mMapVM.PlayDataSource.GetDataAtTimelineTick((int)Math.Round(value));
            if (points.Length == 0)
            {
                return (Colors.Transparent, "");
            }

            GtMapWaypoint point = points.FirstOrDefault(p => p.Container == mCursor?.Route);
            if (point.IsEmpty)
            {
                point = points[0];
            }
            return (point.Container.Color, AppUtils.ToTimeString(point.FixedLocalTime));
        }
    }
}
