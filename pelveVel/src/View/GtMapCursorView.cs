/*
 * A draggable play cursor for a route on a GMap.NET map, and the shape that paints it. The cursor
 * keeps a play state and the index of its waypoint in the route. A short click toggles the state.
 * Dragging pauses playback, snaps the cursor to the nearest waypoint near its current index, and
 * restores playback on release. Each state change asks the GtMapCursorShape to reload its images,
 * which tints a black-and-white resource with the route's PlayStateColors entry for the state and
 * caches the result per resource and color. The cursor listens to the route's property changes
 * only while it is on the map.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin.Data;
using pelveVel.Utils;

using Bitmap = System.Drawing.Bitmap;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace pelveVel.View
{
   public class GtMapSubCursor : GtMapMarker, IMapPlayCursor, INotifyPropertyChanged
   {
      /// <summary>
      /// The constructor writes this directly, so the initial state skips the CanState check and
      /// the change notification.
      /// </summary>
      private PlayState mState;
      /// <summary>
      /// Raw over-play flag; IsOverPlaying reports it only while the state is PLAYING and the
      /// cursor sits on the last waypoint.
      /// </summary>
      private bool mIsOverPlayingOn;

      /// <summary>
      /// Holds PLAYING while a drag has paused playback; it is restored and cleared on button up.
      /// </summary>
      private PlayState? mSavedState;

      /// <summary>
      /// UTC ticks of the last left-button press, used both to delay drag start and to tell a tap
      /// from a press-and-hold; reset to 0 on release.
      /// </summary>
      private long mTapDownTsTicks;

      /// <summary>
      /// Index into Route.Waypoints found by Array.BinarySearch, so the array must be sorted in the
      /// waypoints' own comparison order.
      /// </summary>
      private  int  WaypointIndex { get;  set; }


      public  event  MouseEventHandler  OnEventMouseMove;

      public PlayState State
      {
         get  { return  this.mState; }
         set
         {
            // A transition that CanState rejects is dropped silently: no image update and no
            // notification.
            if (!mState.CanState(value))
               return;

            this.mState = value;

            // With a null argument the image shows the toggled state, i.e. what a tap would switch
            // to, except during a drag, when it shows the current state.
            AppleStateImage(null);


            OnPropertyChanged();
         }
      }


      public override GtMapWaypoint MapWaypoint
      {
         get => base.MapWaypoint;
         set
         {
            // A null waypoint or the waypoint already shown is ignored, so no redundant
            // notifications are raised.
            if (value.Waypoint == null || value.Waypoint.Equals(this.Waypoint))
               return;

            // Only waypoints of this cursor's own route are accepted (reference comparison of
            // containers).
            if (value.Container != this.Route)
               return;

            int i = Array.BinarySearch(Route.Waypoints, value.Waypoint);

            // A negative search result means the waypoint is not in the array.
            if (i < 0)
               return;

            base.MapWaypoint = value;
            this.WaypointIndex = i;

            // Moving to another waypoint clears the over-play flag, so the STOP coloring ends.
            this.IsOverPlaying = false;

            OnPropertyChanged();
         }
      }

      public bool IsOverPlaying
      {
         get { return this.mIsOverPlayingOn && this.State == PlayState.PLAYING && this.IsLastPosition; }
         internal set
         {
            if (value == this.mIsOverPlayingOn)
               return;

            this.mIsOverPlayingOn = value;

            // Reassigns the shape's current style type; the color it loads is read from State and
            // IsOverPlaying at load time.
            UpdateStateImage();

            OnPropertyChanged();
         }
      }

      public bool IsLastPosition
      {
         // With 10 waypoints, index 9 gives 9 >= 9, so this is true at the final waypoint.
         get { return WaypointIndex >= Route.Waypoints.Length-1; }
      }


      /// <summary>
      /// The base mark type comes from the toggled state, matching what AppleStateImage shows when
      /// not dragging.
      /// </summary>
      internal GtMapSubCursor(GtMapWaypoint mapPoint, PlayState state = PlayState.STOP)
      : base(mapPoint.Waypoint, mapPoint.Container, state.Toggle().MarkType(), true, ShapeCreator)
      {
         int curIndex = System.Array.BinarySearch(mapPoint.Container.Waypoints, mapPoint.Waypoint);

         this.mState = state;
         this.WaypointIndex = curIndex;

         this.IsMovable = true;

         this.UpdateStateImage();
      }

      /// <summary>
      /// Passed to the base constructor so that Shape is a GtMapCursorShape, which the image
      /// methods cast to.
      /// </summary>
      private static UIElement ShapeCreator(GMapMarker owner, GStyleMarkType type)
      {
         return  new GtMapCursorShape(owner, type);
      }


      //=====================================================================
      // METHODS

      public void ToggleState()
      {
         this.State = this.State.Toggle();
      }

      private void UpdateStateImage()
      {
         var shape = this.Shape as GtMapCursorShape;
         if (shape != null)
            shape.StyleType = shape.StyleType;
      }

      private void AppleStateImage(PlayState? state)
      {
         // Picks an explicit state when one is given; within this class it is only called with
         // null.
         PlayState  curState;

         if (state != null)
            curState = (PlayState)state;
         else if (IsDragging)
            curState = this.State;
         else
            curState = this.State.Toggle();

         var shape = this.Shape as GtMapCursorShape;
         if (shape != null)
            shape.StyleType = curState.MarkType();
      }



      //---------------------------------------------------------------------------------

      protected override void OnAddedToMap()
      {
         base.OnAddedToMap();
         // Subscribing here and unsubscribing on removal keeps the route from holding a handler of
         // a marker that is off the map.
         Route.PropertyChanged += Route_OnPropertyChanged;
      }

      protected override void OnRemovedFromMap()
      {
         base.OnRemovedFromMap();
         Route.PropertyChanged -= Route_OnPropertyChanged;
      }


      //............................................................................

      private void Route_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // Only a change of the color table triggers a repaint; other route properties are
         // ignored.
         if (e.PropertyName == "PlayStateColors")
            UpdateStateImage();
      }



      //---------------------------------------------------------------------------------

      protected override void Shape_OnMouseLButtonDown(object sender, MouseButtonEventArgs e)
      {
         var shape = this.Shape;

         mTapDownTsTicks = DateTime.UtcNow.Ticks;

         // Capturing the mouse keeps move and up events coming to the shape when the pointer
         // leaves it; map panning is blocked until release.
         if (IsMovable && !shape.IsMouseCaptured)
         {
            Mouse.Capture(shape);
            this.MapCanDrag = false;
         }
      }

      protected override void Shape_OnMouseLButtonUp(object sender, MouseButtonEventArgs e)
      {
         if (Shape.IsMouseCaptured)
         {
            Mouse.Capture(null);

            this.MapCanDrag = null;
            // Read before clearing, because the tap test below needs to know whether this gesture
            // was a drag.
            bool  wasDragging = this.IsDragging;
            this.IsDragging = false;

            // For example, a press released 250 ms later with no drag counts as a tap and toggles
            // the state.
            long  tapSpanMs = (DateTime.UtcNow.Ticks - mTapDownTsTicks) / TimeSpan.TicksPerMillisecond;

            mTapDownTsTicks = 0;

            // Restoring the saved state happens before the tap check.
            if (this.State == PlayState.PAUSED && mSavedState != null)
            {
               this.State = (PlayState)mSavedState;
               mSavedState = null;
            }

            // A press held longer than 1000 ms without dragging does nothing.
            if (!wasDragging && tapSpanMs <= 1000)
            {
               ToggleState();
            }
         }
      }


      //............................................................................

      protected override void Shape_OnMouseMove(object sender, MouseEventArgs e)
      {
         if (!IsMovable)
            return;

         var shape = this.Shape;

         if (e.LeftButton == MouseButtonState.Pressed && shape.IsMouseCaptured)
         {
            // 드래그 시작까지 약간의 지연을 주어 더블클릭을 감지할 수 있도록 한다
            long  tapSpanMs = (DateTime.UtcNow.Ticks - mTapDownTsTicks) / TimeSpan.TicksPerMillisecond;

            if (tapSpanMs < 100)
               return;

            this.IsDragging = true;
            // The state is saved only when PLAYING, so later moves, which see PAUSED, do not
            // overwrite it.
            if (State == PlayState.PLAYING)
            {
               mSavedState = this.State;
               this.State = PlayState.PAUSED;
            }

            GMapControl map = this.Map;
            Point pt = e.GetPosition(map);

            // Pixel coordinates are truncated to integers before conversion to latitude and
            // longitude.
            PointLatLng pos = map.FromLocalToLatLng((int)pt.X, (int)pt.Y);

            int wIdx = NearestWaypointIndex(pos, narrow: true);

            // When the search window has no waypoints the index is -1 and the cursor stays where
            // it is.
            if (wIdx != -1)
               this.Waypoint = Route.Waypoints[wIdx];

            OnEventMouseMove?.Invoke(sender, e);
         }
      }

      /// <summary>
      /// With narrow set, only indices within 200 of the current one are scanned, e.g. 300 to 700
      /// for index 500; otherwise the route's own search is used.
      /// </summary>
      private int NearestWaypointIndex(PointLatLng position, bool narrow)
      {
         int  topIdx = -1;

         GtWaypoint[]  points = Route.Waypoints;

         if (narrow)
         {
            // 좀더 좁혀진 구간에 대해 최단 거리 계산

            int  curIndex = this.WaypointIndex;

            // The fold keeps the first waypoint with a strictly smaller distance, so on ties the
            // lower index wins; an empty window returns -1.
            int  topIdx2 = (from wi in points.Select((w, i) => (w, i))
                                 .Where(wi => wi.i >= curIndex-200 && wi.i <= curIndex+200)
                           select (wi.w, wi.i, dist: GtLocationUtils.Distance(position.Lat, position.Lng, wi.w.Latitude, wi.w.Longitude)))

                           .Aggregate( ((GtWaypoint)null, -1, double.MaxValue),
                                       (min, wid) => (wid.dist < min.Item3) ? (wid.w, wid.i, (double)wid.dist) : min).Item2;

            topIdx = topIdx2;
         }
         else
            topIdx = Route.NearestWaypointIndex(position);

         return  topIdx;
      }

   }



   //=================================================================================
   //=================================================================================
   //=================================================================================
   //=================================================================================


   internal class GtMapCursorShape : GStyleMarkShape
   {
      public GtMapCursorShape(GMapMarker container, GStyleMarkType type)
         : base(container, type)
      {
      }

      // 팔레트 이미지를 변경한다
      protected override void OnStyleTypeChanged(GStyleMarkType oldType)
      {
         // A direct cast: a marker of another type throws, and only a missing marker returns
         // early.
         var gtmarker = (GtMapSubCursor)Marker;

         if (gtmarker == null)
            return;

         var  type = this.StyleType;

         LoadCustomImages(type, out ImageSource imgMain, out ImageSource imgShadow, out Point pinOffset);
         SetImages(imgMain, imgShadow, pinOffset);
      }


      private void LoadCustomImages(GStyleMarkType type, out ImageSource imageMain, out ImageSource imageShadow, out  Point pinOffset)
      {
         // May replace type with the STOP mark when the cursor is over-playing, so image and color
         // stay consistent.
         Color customColor = GetCustomColor(ref type);

         // Without a custom color the stock images for the type are loaded.
         if (customColor == default)
         {
            LoadImages(type, out imageMain, out imageShadow, out pinOffset, true);
         }
         else
         {
            string sdwFile, mainFile;
            // Only the shadow file name and pin offset are used; the main image is generated from
            // the color.
            GetImageFileNames(type, out mainFile, out sdwFile, out pinOffset);

            imageMain = GetCustomBitmapSource(type, customColor, true);
            imageShadow = GStyleMarkShape.GetImage(sdwFile, true);
         }
      }


      private Color GetCustomColor(ref GStyleMarkType type)
      {
         if (Marker is GtMapSubCursor cursor)
         {
            PlayState  state = cursor.State;

            // Over-playing shows the STOP color and mark even though the state is still PLAYING.
            if (cursor.IsOverPlaying)
            {
               state = PlayState.STOP;
               type = state.MarkType();
            }

            // Indexed by the enum's integer value, so the array needs an entry for every PlayState
            // value that reaches here.
            return  cursor.Route.PlayStateColors[(int)state];
         }

         return  default;
      }


      private static ImageSource GetCustomBitmapSource(GStyleMarkType type, Color color, bool useCache = false)
      {
         string  key = "";
         string  resid;

         // Only the three big cursor marks have tintable resources; any other type throws
         // ArgumentException.
         switch (type)
         {
         case GStyleMarkType.GREEN_BIG_GO:
            resid = "mark_bw_play";
            break;
         case GStyleMarkType.YELLOW_BIG_PAUSE:
            resid = "mark_bw_pause";
            break;
         case GStyleMarkType.RED_BIG_STOP:
            resid = "mark_bw_stop";
            break;
         default:
            throw new ArgumentException("type not cursor style");
         }

         ImageSource  source;

         if (useCache)
         {
            // The key pairs resource and ARGB value, so each color gets its own cached image.
            key = $"{resid}_#{color.ToArgb():X8}";

            if (CachedImages.TryGetValue(key, out source))
               return  source;
         }

         // Make bitmap ######################################

         Bitmap bmp = App.LoadBitmap(resid);

         int w = bmp.Width, h = bmp.Height;

         Rectangle rcFill     = new Rectangle(0, 0, w, h);

         // BGRA color
         System.Drawing.Color colorTrans = color.ToGdiColor();

         // 효과를 주기 위해 투명도가 다른 두가지 색상을 준비한다
         System.Drawing.Color color1     = System.Drawing.Color.FromArgb(0x1E, colorTrans); // Pressed
         // The gradient runs diagonally from nearly transparent to opaque versions of the same
         // color.
         System.Drawing.Color color3     = System.Drawing.Color.FromArgb(0xFF, colorTrans); // Normal

         using (Region rgFill = BitmapExtension.GetRegionForFloodFill(bmp, 32, 6))
         using (var bmpMain = new Bitmap(bmp))
         using (var wba = new System.Drawing.Drawing2D.LinearGradientBrush(rcFill, color1, color3, LinearGradientMode.ForwardDiagonal))
         using (var grfx = Graphics.FromImage(bmpMain))
         {
            // Only the flood-fill region of a copy is painted, so the loaded resource bitmap is
            // left unchanged.
            grfx.FillRegion(wba, rgFill);

            // The result is frozen after conversion, which makes it read-only and shareable across
            // threads as a cached WPF image.
            source = BitmapExtension.ToBitmapSource(bmpMain);

            // Done. Cleanup #####################################

            source.Freeze();
         }

         // The key is added only after a cache miss above, so it is not yet present in the cache.
         if (useCache)
            CachedImages.Add(key, source);

         return  source;
      }
   }
}
