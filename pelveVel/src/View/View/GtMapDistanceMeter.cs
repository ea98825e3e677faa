/*
 * Measures distance on a map along points the user places, drawing vertex circles, a dashed
 * polyline and distance labels on one Canvas that serves as the gadget's Shape. In free mode, map
 * clicks append vertices and a floating end follows the mouse until a right click. Afterwards,
 * vertices can be dragged, clicked away, or inserted by hovering the line. In route mode, the
 * vertices are the route's positions from the start Position to the mouse, and the two end circles
 * snap to waypoints when dragged. Every edit updates each affected vertex's distance from its
 * predecessor, then UpdatePolyline rebuilds the line, TotalDistance, the labels and the tooltip.
 * Map mouse handlers are attached in OnAddedToMap and detached in OnRemovedFromMap.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin;
using ObreLin.Data;
using ObreLin.Utilities;
using pelveVel.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace pelveVel.View.View
{
    public class GtMapDistanceMeter : GtMapGadget
    {
        /// <summary>
        /// Radius of a vertex circle in device-independent pixels; circles are placed at X and Y
        /// minus this value, so the 16-pixel circle is centered on the vertex point, and labels are
        /// offset by it too.
        /// </summary>
        private const double CAP_RADIUS = 8f;

        /// <summary>
        /// Drawing order on the canvas: the polyline lies beneath, temporary vertices at 1, and
        /// normal vertices and text at 2. Shape_OnMouseEnter compares a circle's z-index with
        /// ZINDEX_VERTEX to tell a normal vertex from a temporary one.
        /// </summary>
        private const int ZINDEX_POLYLINE = 0;
        private const int ZINDEX_TEXT = 2;
        private const int ZINDEX_VERTEX_TEMP = 1;
        private const int ZINDEX_VERTEX = 2;

        /// <summary>
        /// Mouse-following end of a free measurement; it is never in mVertexPoints and has no
        /// circle, but while enabled and non-empty it is appended to the polyline and gets its own
        /// label.
        /// </summary>
        private readonly Vertex mFloatingEnd = new Vertex(PointLatLng.Empty, default, false);

        /// <summary>
        /// Backing field for IsFloatingEndEnabled; RemoveVertexShape writes it directly, bypassing
        /// the setter's change event.
        /// </summary>
        private bool mIsFloatingEndEnabled = false;

        //
        // 點列表
        //
        private List<Vertex> mVertexPoints = null;

        //
        // 繪製中實線元素
        //
        private Polyline mPolyline;

        /// <summary>
        /// Circle picked at left-button down and moved by later mouse moves; cleared at button up.
        /// </summary>
        private Shape mDragVertexShape = null;

        //
        // 測距時自動添加的暫時點元素物件
        //
        private Shape mTempVertexShape = null;

        /// <summary>
        /// mSavedMapDrap holds the map's CanDragMap from button down until button up.
        /// mDraggingTimestamp stays 0 unless the mouse moved while captured, so 0 at button up
        /// means a plain click.
        /// </summary>
        private ToolTip mShortTooltip;
        private bool mSavedMapDrap;
        private int mLButtonDownTimestamp;
        private int mDraggingTimestamp;

        /// <summary>
        /// 此類別內部用的裝載點物件
        /// </summary>
        private class Vertex : GtMapPoint
        {
            //
            // 是否為可編輯的普通點
            //
            public bool IsNormal;

            /// <summary>
            /// Distance from the preceding vertex in the list, from GtLocationUtils.Distance; 0 for
            /// the first vertex or when the predecessor is empty. TotalDistance is the sum of these
            /// values.
            /// </summary>
            public double Distance { get; private set; }

            public Brush BorderBrush
            {
                get
                {
                    // Normal vertices get a black ring, temporary ones a red ring.
                    return IsNormal ? Brushes.Black : Brushes.Red;
                }
            }

            public int ZIndex
            {
                get
                {
                    return IsNormal ? ZINDEX_VERTEX : ZINDEX_VERTEX_TEMP;
                }
            }

            /// <summary>
            /// The screen point defaults to (0,0) until a caller supplies one through Update or the
            /// constructor.
            /// </summary>
            public Vertex(PointLatLng position, Point point = default, bool okVertex = true)
                : base(position, point)
            {
                IsNormal = okVertex;
            }

            /// <summary>
            /// The circle's Tag points back to this vertex; UpdateVertex, MoveVertexShape,
            /// RemoveVertexShape and the drag code find a vertex from its circle (or the circle
            /// from its vertex) through that Tag.
            /// </summary>
            internal Shape CreateShape()
            {
                var ellipse = new Ellipse();
                Canvas.SetLeft(ellipse, X - CAP_RADIUS);
                Canvas.SetTop(ellipse, Y - CAP_RADIUS);
                Canvas.SetZIndex(ellipse, ZIndex);
                ellipse.Fill = Brushes.White;
                ellipse.Stroke = BorderBrush;
                ellipse.StrokeThickness = 3;
                ellipse.SnapsToDevicePixels = true;
                ellipse.Width = CAP_RADIUS * 2;
                ellipse.Height = ellipse.Width;
                ellipse.Tag = this;

                return ellipse;
            }

            /// <summary>
            /// Only position, z-order, ring color and Tag are reapplied; size and fill set by
            /// CreateShape are kept.
            /// </summary>
            internal void UpdateShape(Shape shape)
            {
                Canvas.SetLeft(shape, X - CAP_RADIUS);
                Canvas.SetTop(shape, Y - CAP_RADIUS);
                Canvas.SetZIndex(shape, ZIndex);
                shape.Stroke = BorderBrush;
                shape.Tag = this;
            }

            /// <summary>
            /// A null position or point leaves that value as it is, while IsNormal is always
            /// overwritten.
            /// </summary>
            internal void Update(PointLatLng? position, Point? point, bool okVertex)
            {
                if (position.HasValue) { this.Position = position.Value; }
                if (point.HasValue) { this.Point = point.Value; }
                IsNormal = okVertex;
            }

            /// <summary>
            /// For vertices A, B, C in that order, B.UpdateDistance(A) stores the distance A–B; a
            /// null or empty predecessor gives 0.
            /// </summary>
            internal void UpdateDistance(Vertex fromVertex)
            {
                Distance = fromVertex != null && !fromVertex.Position.IsEmpty ? GtLocationUtils.Distance(fromVertex.Lat, fromVertex.Lng, Lat, Lng) : 0;
            }

            public override string ToString()
            {
                return $"{{{base.ToString()}, IsNormal={IsNormal}, Distance={Distance}}}";
            }
        }

        /// <summary>
        /// SELF recomputes a vertex's own distance; adding NEXT also recomputes the following
        /// vertex, whose distance depends on the moved one.
        /// </summary>
        [Flags]
        private enum UpdateFlag
        {
            NONE = 0b00,
            SELF = 0b01,
            NEXT = 0b10,
        }

        /// <summary>
        /// Raised when the floating end is switched on or off, including when a vertex removal
        /// restarts measuring.
        /// </summary>
        public event EventHandler OnFloatingEndStateChanged;

        public int VertexCount { get { return mVertexPoints?.Count ?? 0; } }

        public bool IsRouteMode { get { return Route != null; } }

        /// <summary>
        /// True once a route measurement is fixed: at least two vertices and the last one normal.
        /// While the end still follows the mouse, Route_SetFloatingEndPosition marks the last
        /// vertex as not normal, which keeps this false.
        /// </summary>
        public bool IsRoureMeasured { get { return IsRouteMode && mVertexPoints.Count > 1 && mVertexPoints.Last().IsNormal; } }

        public bool IsFloatingEndEnabled
        {
            // Always false in route mode, whatever the field holds.
            get { return mIsFloatingEndEnabled && !IsRouteMode; }
            set
            {
                // The event and the redraw happen only on an actual change, so setting the same
                // value twice is cheap.
                var okChanged = mIsFloatingEndEnabled != value;
                mIsFloatingEndEnabled = value;
                if (okChanged)
                {
                    OnFloatingEndStateChanged?.Invoke(this, EventArgs.Empty);
                    UpdatePolyline();
                }
            }
        }

        public PointLatLng FloatingEndPosition
        {
            get { return mFloatingEnd.Position; }
            // Redraws and updates the hint only when the position changes; an empty position
            // clears the hint.
            set
            {
                var okChanged = mFloatingEnd.Position != value;
                mFloatingEnd.Position = value;
                if (okChanged)
                {
                    UpdatePolyline();
                    var str = IsFloatingEndEnabled && !mFloatingEnd.IsEmpty ? App.L10String("ClickToAddOrEnd") : "";
                    UpdateShortTooltip(str);
                }
            }
        }

        public GtMapRoute Route { get; private set; }

        public double TotalDistance { get; private set; } = 0;

        public GtMapTooltip MapTooltip { get; private set; }

        /// <summary>
        /// Starts with a single vertex at the given position. Shape is built here while no map is
        /// attached, so only the empty canvas and its tooltip are created; circles appear later
        /// through AddToMap.
        /// </summary>
        public GtMapDistanceMeter(PointLatLng position, GtMapRoute route = null)
            : base(position)
        {
            mVertexPoints = new List<Vertex>
            {
                new Vertex(position, default, true)
            };
            Route = route;

            // UpdateUIElements creates the canvas when Shape is not yet a Canvas; with no map, the
            // vertex loop is skipped.
            Shape = UpdateUIElements();
            ZIndex = Z_ORDER_METER;
            if (route != null)
            {
                // Links the route back to this meter; OnRemovedFromMap clears the link.
                route.DistanceMeasurer = this;
            }
        }

        public override void AddToMap(GMapControl map)
        {
            // The map is passed explicitly so vertex points are converted before base.AddToMap
            // runs; allNormal false keeps each vertex's own IsNormal.
            RefreshUIElements(map);
            // Measuring starts as soon as the meter is on the map: the floating end begins
            // following the mouse.
            IsFloatingEndEnabled = true;

            base.AddToMap(map);
        }

        public override void RemoveFromMap()
        {
            base.RemoveFromMap();

            MapTooltip?.RemoveFromMap();
            mShortTooltip.IsOpen = false;
            ToolTipService.SetIsEnabled(Shape, false);
            // Drops all subscribers, so a reused meter starts with no listeners.
            OnFloatingEndStateChanged = null;
        }

        public void AddVertex(PointLatLng position)
        {
            // A click at the same position as the last vertex is ignored, so no zero-length
            // segment is added.
            if (mVertexPoints.LastOrDefault()?.Position.Equals(position) == true)
            {
                return;
            }

            // int.MaxValue is clamped to the list count in InsertVertex, which appends the vertex.
            InsertVertex(int.MaxValue, position, ToLocalPoint(position), true, false);
        }

        /// <summary>
        /// Inserts at a clamped index and adds its circle. Only a normal vertex gets distances
        /// recomputed; a temporary one keeps Distance 0 and leaves the next vertex's distance as it
        /// was. Example: inserting a temporary T between A and C leaves C's distance at A–C, so the
        /// total does not change until T is dragged. hasMore true skips the polyline rebuild for
        /// batched edits.
        /// </summary>
        private Shape InsertVertex(int atIndex, PointLatLng position, Point point, bool okVertex, bool hasMore)
        {
            atIndex = atIndex.CoerceIn(0, mVertexPoints.Count);
            var vertex = new Vertex(position, point, okVertex);
            mVertexPoints.Insert(atIndex, vertex);
            // Goes through the property setter, which redraws and clears the hint when the end was
            // set.
            FloatingEndPosition = PointLatLng.Empty;

            var canvas = Shape as Canvas;
            var shape = vertex.CreateShape();
            canvas.Children.Add(shape);
            if (okVertex)
            {
                RecalcDistance(vertex);
            }

            if (!hasMore)
            {
                UpdatePolyline();
            }
            return shape;
        }

        /// <summary>
        /// Sets the vertex's distance from its predecessor and, if alsoNext, the successor's
        /// distance from the vertex; does nothing for a vertex not in the list.
        /// </summary>
        private void RecalcDistance(Vertex vertex, bool alsoNext = true)
        {
            var index = mVertexPoints.IndexOf(vertex);
            if (index != -1)
            {
                var previous = index > 0 ? mVertexPoints[index - 1] : null;
                var next = alsoNext && index < mVertexPoints.Count - 1 ? mVertexPoints[index + 1] : null;
                vertex.UpdateDistance(previous);
                if (next == null)
                {
                    return;
                }
                next.UpdateDistance(vertex);
            }
        }

        /// <summary>
        /// Applies a new position and/or point to a vertex, optionally creates or refreshes its
        /// circle, recomputes distances as the flags ask, and rebuilds the polyline unless hasMore.
        /// With beShape false, no circle is touched and null is returned; route mode uses this for
        /// inner vertices.
        /// </summary>
        private Shape UpdateVertex(Vertex vertex, PointLatLng? position, Point? point, UpdateFlag distanceFlags, bool okVertex, bool beShape, bool hasMore)
        {
            var canvas = Shape as Canvas;
            Shape shape = null;

            vertex.Update(position, point, okVertex);
            if (beShape)
            {
                // The existing circle is found by its Tag, so repeated calls reuse one circle per
                // vertex instead of stacking new ones.
                var found = canvas.Children.OfType<Shape>().FirstOrDefault(child => child.Tag == vertex);
                if (found != null)
                {
                    shape = found;
                    vertex.UpdateShape(found);
                }
                else
                {
                    shape = vertex.CreateShape();
                    canvas.Children.Add(shape);
                }
            }

            if (distanceFlags != UpdateFlag.NONE)
            {
                var you_want_the_next = 0 != (distanceFlags & UpdateFlag.NEXT);
                RecalcDistance(vertex, you_want_the_next);
            }

            if (!hasMore)
            {
                UpdatePolyline();
            }

            return shape;
        }

        private void RefreshUIElements(GMapControl map)
        {
            // The returned canvas is discarded: Shape already is this canvas, and it is only
            // refilled.
            var _ = UpdateUIElements(map, false);
        }

        /// <summary>
        /// Clears the whole canvas and redraws every vertex from its lat/lng, which is needed when
        /// screen coordinates go stale (for example after a zoom). In route mode, only the first
        /// and last vertex get circles. allNormal true marks all vertices normal; false keeps each
        /// vertex's flag. With no map, the canvas is only cleared.
        /// </summary>
        private UIElement UpdateUIElements(GMapControl map = null, bool allNormal = true)
        {
            var canvas = Shape as Canvas;
            var mapObj = map ?? Map;
            var you_want_all_the_points = !IsRouteMode;

            if (canvas == null)
            {
                canvas = new Canvas { Background = Brushes.Transparent };
                mShortTooltip = new ToolTip { HasDropShadow = false };
                ToolTipService.SetToolTip(canvas, mShortTooltip);
            }

            canvas.Children.Clear();
            // Nulling the field makes UpdatePolyline create a new polyline, since the old one was
            // just removed with the other children.
            mPolyline = null;

            if (mapObj != null)
            {
                int vtxCount = mVertexPoints.Count;
                int lastIndex = vtxCount - 1;
                for (int i = 0; i < vtxCount; i++)
                {
                    // hasMore is true for all but the last vertex, so the polyline is rebuilt
                    // once. Example: with 3 vertices, indices 0 and 1 skip the rebuild and index 2
                    // triggers it.
                    var but_we_still_want_draw_them_self = i != lastIndex;
                    var you_want_the_points_from_here = you_want_all_the_points || (i == 0 || i == lastIndex);
                    var vertex = mVertexPoints[i];
                    var alwaysToLocal = ToLocalPoint(vertex.Position, mapObj);
                    // Evaluates to true when allNormal is set, otherwise to the vertex's current
                    // flag.
                    var okVertex = allNormal ? allNormal : vertex.IsNormal;
                    UpdateVertex(vertex, null, alwaysToLocal, UpdateFlag.SELF, okVertex, you_want_the_points_from_here, but_we_still_want_draw_them_self);
                }
            }

            return canvas;
        }

        /// <summary>
        /// (Re)create polyline UI element.
        /// </summary>
        private void UpdatePolyline()
        {
            // The polyline is styled once at creation: white, 7 wide, finely dashed for a route;
            // black, 3 wide for a free measurement. Its points are then refilled from every vertex
            // in list order, temporary ones included, plus the floating end when active.
            var canvas = Shape as Canvas;
            var fromRoute = IsRouteMode;

            if (mPolyline == null)
            {
                mPolyline = new Polyline();
                if (fromRoute)
                {
                    mPolyline.Stroke = Brushes.White;
                    mPolyline.StrokeThickness = 7;
                    mPolyline.StrokeDashArray = DoubleCollection.Parse("1 2");
                }
                else
                {
                    mPolyline.Stroke = Brushes.Black;
                    mPolyline.StrokeThickness = 3;
                    mPolyline.StrokeDashArray = DoubleCollection.Parse("2 1");
                }
                mPolyline.Points = new PointCollection();
                mPolyline.Tag = this;
                Canvas.SetZIndex(mPolyline, ZINDEX_POLYLINE);
                canvas.Children.Add(mPolyline);
            }

            mPolyline.Points.Clear();
            foreach (var vertex in mVertexPoints)
            {
                mPolyline.Points.Add(vertex.Point);
            }
            if (IsFloatingEndEnabled && !mFloatingEnd.IsEmpty)
            {
                // The floating end's screen point and its distance from the last vertex are
                // recomputed on every redraw, because only its lat/lng is stored by the setter.
                mFloatingEnd.Point = ToLocalPoint(mFloatingEnd.Position);
                mFloatingEnd.UpdateDistance(mVertexPoints.LastOrDefault());
                mPolyline.Points.Add(mFloatingEnd.Point);
            }

            // The floating end is not in the list, so its distance is shown in its label but is
            // not part of TotalDistance.
            TotalDistance = mVertexPoints.Sum(v => v.Distance);

            UpdateAllDistanceText();
            InvalidateTooltip();
        }

        /// <summary>
        /// 重新生成與同步顯示元件內所有的距離数字
        /// </summary>
        private void UpdateAllDistanceText()
        {
            var canvas = Shape as Canvas;
            var texts = canvas.Children.OfType<TextBlock>().ToArray();
            foreach (var textBlock in texts)
            {
                canvas.Children.Remove(textBlock);
            }

            if (IsRouteMode)
            {
                // A route gets one label, at its last vertex, showing TotalDistance, and only once
                // the measurement is fixed.
                if (IsRoureMeasured)
                {
                    var last = mVertexPoints.LastOrDefault();
                    var cur = mVertexPoints.LastOrDefault();
                    if (cur != null)
                    {
                        var texblk = CreateDistanceTextBlock(canvas, last, null, TotalDistance);
                        canvas.Children.Add(texblk);
                        return;
                    }
                }
            }
            else
            {
                // In free mode, each normal non-empty vertex is labeled with its own Distance and
                // rotated along the line from the previous labeled vertex. Temporary vertices are
                // skipped, so the rotation spans across them. The first label reads 0 and is not
                // rotated.
                Vertex prev = null;
                foreach (var cur in mVertexPoints)
                {
                    if (cur.IsNormal && !cur.IsEmpty)
                    {
                        var texblk = CreateDistanceTextBlock(canvas, cur, prev);
                        canvas.Children.Add(texblk);
                        prev = cur;
                    }
                }

                if (IsFloatingEndEnabled && !mFloatingEnd.IsEmpty)
                {
                    var texblk = CreateDistanceTextBlock(canvas, mFloatingEnd, prev);
                    canvas.Children.Add(texblk);
                }
            }
        }

        /// <summary>
        /// The label's width and height come from MeasureString. It is centered horizontally at X
        /// minus CAP_RADIUS, and its bottom edge sits at the top of the circle. A NaN useDistance
        /// means the vertex's own Distance is shown.
        /// </summary>
        private TextBlock CreateDistanceTextBlock(UIElement parent, Vertex vertex, Vertex previous = null, double useDistance = double.NaN)
        {
            var distStr = (double.IsNaN(useDistance) ? vertex.Distance : useDistance).ToDistanceString(AppUtils.UnitSuffix.ABBR, "#0.##", false, "#0.## ", true);
            var dstText = new TextBlock();
            var rect = MeasureString(parent, distStr, 12);

            Canvas.SetLeft(dstText, vertex.X - CAP_RADIUS - rect.Width / 2);
            Canvas.SetTop(dstText, vertex.Y - CAP_RADIUS - rect.Height);
            Canvas.SetZIndex(dstText, ZINDEX_TEXT);
            dstText.Width = rect.Width;
            dstText.Height = rect.Height;

            dstText.Text = distStr;
            dstText.FontWeight = FontWeights.Bold;
            dstText.FontSize = 12;
            dstText.Tag = vertex;
            if (previous != null)
            {
                var pivotX = rect.Width / 2;
                var pivotY = rect.Height / 2;

                // The angle is folded into [-90, 90], so text never reads upside down.
                var angle = CalcLineAngle(previous.Point, vertex.Point, true);
                // For steep angles between 45 and 90 degrees, the pivot is moved one and a half
                // text heights down, rotating the label around a point below it. Example: a
                // segment at 60 degrees uses pivotY = 1.5 × height.
                if (angle >= 45 && angle <= 90)
                {
                    pivotY = rect.Height * 1.5;
                }

                dstText.RenderTransform = new RotateTransform(angle, pivotX, pivotY);
            }
            return dstText;
        }

        /// <summary>
        /// Returns the direction from pt0 to pt1 in degrees; screen Y grows downward, so positive
        /// angles turn clockwise. Normalizing reverses directions that point leftward. Example: 135
        /// becomes -45, and -135 becomes 45.
        /// </summary>
        private static double CalcLineAngle(Point pt0, Point pt1, bool normalize)
        {
            var deltaX = pt1.X - pt0.X;
            var angle = Math.Atan2(pt1.Y - pt0.Y, deltaX) * 180 / Math.PI;

            var angleN = angle;
            if (normalize)
            {
                if (angle > 90)
                {
                    angleN = -(180 - angle);
                }
                else if (angle < -90)
                {
                    angleN = 180 + angle;
                }
            }
            return angleN;
        }

        /// <summary>
        /// Converts the point size to device-independent pixels (12 × 96 / 72 = 16) and uses the
        /// parent's DPI scale, then returns the bold text's measured width and height.
        /// </summary>
        private Size MeasureString(UIElement parent, string str, int fontSize)
        {
            var formattedText = new FormattedText(str,
                                                  CultureInfo.CurrentUICulture,
                                                  FlowDirection.LeftToRight,
                                                  new Typeface("GenericSansSerif"),
                                                  fontSize * 96d / 72,
                                                  Brushes.Black,
                                                  VisualTreeHelper.GetDpi(parent).PixelsPerDip);
            formattedText.SetFontWeight(FontWeights.Bold);
            return new Size(formattedText.Width, formattedText.Height);
        }

        public void UpdateShortTooltip(string text)
        {
            var canvas = Shape as Canvas;
            // Nothing happens before the tooltip exists, which is created together with the
            // canvas.
            if (mShortTooltip != null)
            {
                // Null or empty text closes and disables the hint; any other text shows it at
                // once.
                if (string.IsNullOrEmpty(text))
                {
                    mShortTooltip.Content = "";
                    mShortTooltip.IsOpen = false;
                    ToolTipService.SetIsEnabled(canvas, false);
                }
                else
                {
                    mShortTooltip.Content = text;
                    mShortTooltip.IsOpen = true;
                    ToolTipService.SetIsEnabled(canvas, true);
                }
            }
        }

        /// <summary>
        /// Checks each segment between consecutive vertices and keeps the closest point by squared
        /// distance, with ties going to the earlier segment. Returns that point and the segment's
        /// first index. Returns null with index -1 when there are fewer than two vertices, or when
        /// the closest point falls exactly on an existing vertex, so no duplicate is inserted.
        /// </summary>
        private Point? GetClosestPointFromVertexs(Point point, out int vertexIndex)
        {
            Point ptClosest = new Point();
            double nSmallest = double.MaxValue;

            vertexIndex = -1;
            for (int i = 0; i < mVertexPoints.Count - 1; ++i)
            {
                Point ptClosestOnLine = GetClosestPointOnLine(mVertexPoints[i].Point, mVertexPoints[i+1].Point, point);
                double nDist = (point - ptClosestOnLine).LengthSquared;
                if (nDist < nSmallest)
                {
                    ptClosest = ptClosestOnLine;
                    vertexIndex = i;
                    nSmallest = nDist;
                }
            }

            if (vertexIndex != -1 && mVertexPoints.All(p => p.Point != ptClosest))
            {
                return ptClosest;
            }
            else
            {
                vertexIndex = -1;
                return null;
            }
        }

        /// <summary>
        /// Projects p onto the segment with t = (p − start)·dir / |dir|², clamped to the ends.
        /// Example: start (0,0), end (10,0), p (4,3) gives t = 0.4 and (4,0); p (−2,1) gives t =
        /// −0.2 and returns start. A zero-length segment returns start.
        /// </summary>
        private static Point GetClosestPointOnLine(Point start, Point end, Point p)
        {
            double lengthSquared = (start - end).LengthSquared;
            if (lengthSquared == 0)
            {
                return start;
            }

            Vector dir = end - start;
            double param = ((p - start) * dir) / lengthSquared;
            if (param < 0)
            {
                return start;
            }

            if (param > 1)
            {
                return end;
            }

            return start + (param * dir);
        }

        private Shape GetMouseOverVertexShape(MouseEventArgs e)
        {
            Canvas canvas = Shape as Canvas;
            var position = e.GetPosition(canvas);
            PointHitTestResult hitResult = null;
            // The filter skips any visual that is not an Ellipse but still descends into its
            // children; the first circle hit ends the search. Returns null when no circle is under
            // the pointer.
            VisualTreeHelper.HitTest(canvas, obj => (obj as Ellipse) == null ? HitTestFilterBehavior.ContinueSkipSelf : HitTestFilterBehavior.Continue, (result) =>
            {
                hitResult = result as PointHitTestResult;
                return HitTestResultBehavior.Stop;
            }, new PointHitTestParameters(position));
            return hitResult?.VisualHit as Shape;
        }

        private void MoveVertexShape(Shape shape, PointLatLng toPosition, Point toPoint)
        {
            var vertex = shape.Tag as Vertex;
            if (mVertexPoints.IndexOf(vertex) != -1)
            {
                // A normal vertex's move changes its own distance and the next vertex's; a
                // temporary vertex moves without touching distances.
                UpdateFlag updateFlags_for_distance = (vertex.IsNormal ? UpdateFlag.NEXT | UpdateFlag.SELF : UpdateFlag.NONE);
                UpdateVertex(vertex, toPosition, toPoint, updateFlags_for_distance, vertex.IsNormal, true, false);
            }
        }

        /// <summary>
        /// Removes the vertex and its circle, then restarts or stops free measuring according to
        /// newFloatingEnd. With updateDistance, the vertex that moved into the freed index is
        /// measured from its new predecessor. Example: removing B from A, B, C gives C the distance
        /// A–C. Removing a temporary vertex without it is enough, since its insertion never changed
        /// C.
        /// </summary>
        private void RemoveVertexShape(Shape shape, PointLatLng newFloatingEnd, bool updateDistance = false)
        {
            var canvas = Shape as Canvas;
            var vertex = shape.Tag as Vertex;
            var index = mVertexPoints.IndexOf(vertex);
            if (index != -1)
            {
                mVertexPoints.RemoveAt(index);
                if (updateDistance && index < mVertexPoints.Count)
                {
                    var nextVertex = mVertexPoints[index];
                    RecalcDistance(nextVertex, false);
                }
            }
            if (canvas.Children.Contains(shape))
            {
                canvas.Children.Remove(shape);

                mFloatingEnd.Position = newFloatingEnd;
                // The field is written directly, so the change event is raised below only when
                // measuring resumes, not when it stops.
                mIsFloatingEndEnabled = !newFloatingEnd.IsEmpty;
                UpdatePolyline();
                if (mIsFloatingEndEnabled)
                {
                    OnFloatingEndStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole vertex list from the route between the start Position and the given
        /// position on each call. While not done, the last vertex is marked temporary, which keeps
        /// IsRoureMeasured false so mouse moves keep updating. When done, every vertex stays normal
        /// and the hint is closed.
        /// </summary>
        public void Route_SetFloatingEndPosition(PointLatLng toPostion, bool isDone)
        {
            var positions = Route.GetRangePositions(Position, toPostion, false);
            mVertexPoints.Clear();
            mVertexPoints.AddRange(positions.Select(p => new Vertex(p, default, true)));
            if (isDone)
            {
                UpdateShortTooltip(null);
            }
            else if (mVertexPoints.Count > 1)
            {
                mVertexPoints.Last().IsNormal = false;
                UpdateShortTooltip(App.L10String("ClickToAddDone"));
            }
            // allNormal false keeps the temporary flag just set on the last vertex; no circle
            // needs to be kept.
            Route_UpdateUIElements(null, false);
        }

        /// <summary>
        /// Moves a dragged route end to a new position, asks the route for positions between the
        /// two ends, and rebuilds the list around the same Vertex object so its circle, still under
        /// mouse capture, stays in place. Index 0 keeps it at the front; any other index puts it at
        /// the end.
        /// </summary>
        private void Route_Move1Of2VertexShape(Shape shape, PointLatLng toPosition)
        {
            var vertex = shape.Tag as Vertex;
            var index = mVertexPoints.IndexOf(vertex);
            if (index != -1 && mVertexPoints.Count > 1)
            {
                vertex.Position = toPosition;
                var start = mVertexPoints.First().Position;
                var end = mVertexPoints.Last().Position;
                var positions = Route.GetRangePositions(start, end, false);

                mVertexPoints.Clear();
                if (index == 0)
                {
                    mVertexPoints.Add(vertex);
                    mVertexPoints.AddRange(positions.Select(p => new Vertex(p, default, true)));
                }
                else
                {
                    mVertexPoints.AddRange(positions.Select(p => new Vertex(p, default, true)));
                    mVertexPoints.Add(vertex);
                }

                // Drops any other vertex at the dragged vertex's position, so the end is not
                // doubled when the returned range includes it.
                var repeateds = mVertexPoints.Where(v => v != vertex && v.Position == vertex.Position).ToArray();
                foreach (var repeated in repeateds)
                {
                    mVertexPoints.Remove(repeated);
                }

                var _ = Route_UpdateUIElements(shape);
            }
        }

        /// <summary>
        /// Unlike UpdateUIElements, this removes only circles other than keepShape and keeps the
        /// polyline object. The kept circle is found by its Tag and updated instead of duplicated.
        /// Labels are removed later by UpdateAllDistanceText. Only the first and last vertex get
        /// circles.
        /// </summary>
        private UIElement Route_UpdateUIElements(Shape keepShape, bool allNormal = true)
        {
            var canvas = Shape as Canvas;
            var mapObj = Map;

            if (canvas == null)
            {
                canvas = new Canvas { Background = Brushes.Transparent };
                mShortTooltip = new ToolTip { HasDropShadow = false };
                canvas.ToolTip = mShortTooltip;
            }

            var childs = canvas.Children.OfType<Shape>().Where(c => c != keepShape && c != mPolyline).ToArray();
            foreach (var child in childs)
            {
                canvas.Children.Remove(child);
            }

            if (mapObj != null)
            {
                int vtxCount = mVertexPoints.Count;
                int lastIndex = vtxCount - 1;
                for (int i = 0; i < vtxCount; i++)
                {
                    var but_we_still_want_draw_them_self = i != lastIndex;
                    var you_want_the_points_from_here = i == 0 || i == lastIndex;
                    var vertex = mVertexPoints[i];
                    var alwaysToLocal = ToLocalPoint(vertex.Position, mapObj);
                    var okVertex = allNormal ? allNormal : vertex.IsNormal;
                    UpdateVertex(vertex, null, alwaysToLocal, UpdateFlag.SELF, okVertex, you_want_the_points_from_here, but_we_still_want_draw_them_self);
                }
            }

            return canvas;
        }

        protected override void OnAddedToMap()
        {
            base.OnAddedToMap();

            // Preview events let the meter act on clicks before the map handles them.
            Map.PreviewMouseLeftButtonDown += Map_OnPreviewMouseLeftButtonDown;
            Map.PreviewMouseRightButtonUp += Map_OnPreviewMouseRightButtonUp;
            Map.MouseMove += Map_OnMouseMove;
        }

        //
        // While measuring, the map's own clicks and moves draw the meter: a free meter adds a
        // point per click, its floating end follows the mouse and a right click ends it; a route
        // meter follows the track up to the mouse and a click fixes its end.
        //
        private bool IsMeasuring { get { return IsRouteMode ? !IsRoureMeasured : IsFloatingEndEnabled; } }

        private void Map_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (IsMeasuring)
            {
                var position = GetPositionAndLocalPoint(e, out _);
                if (IsRouteMode)
                {
                    // A route measurement redraws the route up to the pointer; a free one moves
                    // the floating end.
                    Route_SetFloatingEndPosition(position, false);
                }
                else
                {
                    FloatingEndPosition = position;
                }
            }
        }

        private void Map_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsMeasuring)
            {
                var position = GetPositionAndLocalPoint(e, out _);
                if (IsRouteMode)
                {
                    // In route mode the click fixes the end; in free mode it appends a vertex.
                    Route_SetFloatingEndPosition(position, true);
                }
                else
                {
                    AddVertex(position);
                }
                e.Handled = true;   // the click neither drags the map nor reaches the vertices
            }
        }

        private void Map_OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsFloatingEndEnabled)
            {
                // Ends free measuring; the route mode getter is always false, so routes are not
                // affected here.
                IsFloatingEndEnabled = false;
                e.Handled = true;   // no context menu
            }
        }

        protected override void OnRemovedFromMap()
        {
            base.OnRemovedFromMap();

            Map.PreviewMouseLeftButtonDown -= Map_OnPreviewMouseLeftButtonDown;
            Map.PreviewMouseRightButtonUp -= Map_OnPreviewMouseRightButtonUp;
            Map.MouseMove -= Map_OnMouseMove;

            // Clears the link in both directions, so the route no longer refers to a removed
            // meter.
            if (Route != null)
            {
                Route.DistanceMeasurer = null;
                Route = null;
            }
        }

        /// <summary>
        /// Screen points go stale on zoom, so measuring is stopped and every vertex is redrawn from
        /// its lat/lng. Redrawing creates new circles, so mTempVertexShape is pointed to the new
        /// circle carrying the same temporary vertex; allNormal false keeps that vertex temporary.
        /// </summary>
        protected override void OnMapZoomLevelChanged()
        {
            IsFloatingEndEnabled = false;
            FloatingEndPosition = PointLatLng.Empty;

            var tempVertex = mTempVertexShape?.Tag as Vertex;
            RefreshUIElements(Map);
            if (tempVertex != null)
            {
                mTempVertexShape = (Shape as Canvas).Children.OfType<Shape>().FirstOrDefault(s => s.Tag == tempVertex);
            }
        }

        public override void InvalidateTooltip()
        {
            base.InvalidateTooltip();
            // In route mode, the route's own tooltip shows the figures, so it is refreshed as
            // well.
            if (IsRouteMode)
            {
                Route.InvalidateTooltip();
            }
        }

        /// <summary>
        /// Only free measurements get this tooltip. It is anchored 25 pixels to the right of the
        /// start, shown with a light yellow background and placed on the map rather than used as a
        /// WPF tooltip.
        /// </summary>
        protected override UIElement OnCreateTooltip(out bool asTooltip)
        {
            asTooltip = false;
            if (IsRouteMode)
            {
                return null;
            }

            var canvas = Shape as Canvas;
            var second = Map.FromLatLngToLocal(Position);
            var secondLL = Map.FromLocalToLatLng((int)second.X + 25, (int)second.Y);

            MapTooltip = new GtMapTooltip(this, false, true, secondLL);
            var tipShap = (GtMapTooltipShap)MapTooltip.Shape;
            tipShap.Border.Background = Brushes.LightYellow;

            return MapTooltip.Shape;
        }

        protected override void OnUpdateTooltip(UIElement uiElement)
        {
            if (!IsRouteMode && MapTooltip.IsOpen)
            {
                var tipShap = uiElement as GtMapTooltipShap;
                if (tipShap != null)
                {
                    var canvas = Shape as Canvas;
                    // The anchor follows the last normal vertex, skipping temporary ones, and is
                    // moved 25 pixels right of it.
                    var lastVertex = mVertexPoints.Last(v => v.IsNormal);
                    var dist = TotalDistance;
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(App.L10String("TotalMeasDistance"));
                    sb.AppendLine();
                    sb.Append(dist.ToDistanceString(AppUtils.UnitSuffix.NAME, "#0.# ", false, "#0.## ", true));
                    tipShap.ContentText = sb.ToString();
                    tipShap.TitleVisibility = Visibility.Collapsed;

                    var second = Map.FromLatLngToLocal(lastVertex.Position);
                    var secondLL = Map.FromLocalToLatLng((int)second.X + 25, (int)second.Y);

                    MapTooltip.Position = secondLL;
                }
            }
        }

        protected override void Shape_OnMouseEnter(object sender, MouseEventArgs e)
        {
            var canvas = Shape as Canvas;
            base.Shape_OnMouseEnter(sender, e);
            // The child under the pointer decides which hint is shown: a circle or the polyline.
            var lastChild = canvas.Children.OfType<Shape>().FirstOrDefault(d => d.IsMouseOver);
            if (IsRouteMode)
            {
                if (lastChild is Ellipse)
                {
                    canvas.Cursor = Cursors.Hand;
                    UpdateShortTooltip(App.L10String("DragChange"));
                }
                else
                {
                    UpdateShortTooltip(null);
                }
            }
            else
            {
                canvas.Cursor = Cursors.Hand;
                if (lastChild is Ellipse)
                {
                    var vtx = (Ellipse)lastChild;
                    // The z-index separates normal vertices, which can be dragged or clicked away,
                    // from temporary ones, which can only be dragged.
                    if (Panel.GetZIndex(vtx) == ZINDEX_VERTEX)
                    {
                        UpdateShortTooltip(App.L10String("DragChangeClickRemove"));
                    }
                    else
                    {
                        UpdateShortTooltip(App.L10String("DragChange"));
                    }
                    MapTooltip.IsOpen = mVertexPoints.Count > 1;
                }
                else if (lastChild is Polyline)
                {
                    // While measuring, hovering the line does nothing, so clicks still add
                    // vertices.
                    if (!IsFloatingEndEnabled)
                    {
                        var position = GetPositionAndLocalPoint(e, out Point point);
                        var closestPoint = GetClosestPointFromVertexs(point, out int vertexIndex);
                        if (closestPoint.HasValue)
                        {
                            // A temporary vertex is inserted after the segment's first vertex.
                            // Example: for vertices A, B, C with the pointer nearest B–C (index
                            // 1), it goes in at 2. Its screen point lies on the line, while its
                            // lat/lng is the pointer's.
                            var insertAt = vertexIndex + 1;
                            mTempVertexShape = InsertVertex(insertAt, position, closestPoint.Value, false, false);
                            UpdateShortTooltip(App.L10String("DragChange"));
                        }
                    }
                    MapTooltip.IsOpen = mVertexPoints.Count > 1;
                }
            }
        }

        protected override void Shape_OnMouseLeave(object sender, MouseEventArgs e)
        {
            var canvas = Shape as Canvas;
            base.Shape_OnMouseLeave(sender, e);
            canvas.Cursor = null;
            mShortTooltip.IsOpen = false;
            // A temporary vertex that was never dragged is discarded when the pointer leaves.
            if (!IsRouteMode && mTempVertexShape != null)
            {
                RemoveVertexShape(mTempVertexShape, PointLatLng.Empty);
                mTempVertexShape = null;
            }
        }

        protected override void Shape_OnMouseMove(object sender, MouseEventArgs e)
        {
            var canvas = Shape as Canvas;
            // Only a move with the left button held and the canvas capturing the mouse counts as a
            // drag; the timestamp marks that a drag happened.
            if (e.LeftButton == MouseButtonState.Pressed && canvas.IsMouseCaptured)
            {
                mDraggingTimestamp = e.Timestamp;
                if (mDragVertexShape != null)
                {
                    if (IsRouteMode)
                    {
                        Point point = e.GetPosition(Map);
                        // Route ends snap to the waypoint nearest the pointer; when none is found,
                        // the end stays put.
                        int windex = Route.NearestWaypointIndex(point);
                        if (windex != -1)
                        {
                            var waypoint = Route.Waypoints[windex];
                            Route_Move1Of2VertexShape(mDragVertexShape, waypoint.toPointLatLng());
                        }
                    }
                    else if (!IsFloatingEndEnabled)
                    {
                        // Dragging a temporary vertex makes it normal and forgets it as temporary,
                        // so MoveVertexShape recomputes distances and mouse leave no longer
                        // removes it.
                        if (mDragVertexShape == mTempVertexShape)
                        {
                            var vertex = mTempVertexShape.Tag as Vertex;
                            if (vertex != null)
                            {
                                vertex.IsNormal = true;
                                vertex.UpdateShape(mTempVertexShape);
                            }
                            mTempVertexShape = null;
                        }
                        var position = GetPositionAndLocalPoint(e, out Point point);
                        MoveVertexShape(mDragVertexShape, position, point);
                    }
                }
            }
        }

        protected override void Shape_OnMouseLButtonDown(object sender, MouseButtonEventArgs e)
        {
            var canvas = Shape as Canvas;
            base.Shape_OnMouseLButtonDown(sender, e);
            // Captures the mouse and turns off map dragging until button up; the saved value is
            // restored there.
            if (!canvas.IsMouseCaptured)
            {
                Mouse.Capture(canvas);

                mSavedMapDrap = Map.CanDragMap;
                Map.CanDragMap = false;
                mDraggingTimestamp = 0;
                mLButtonDownTimestamp = e.Timestamp;

                if (IsRouteMode)
                {
                    // A fixed route lets its end circles be picked for dragging; an unfixed route
                    // takes the click as fixing its end.
                    if (IsRoureMeasured)
                    {
                        mDragVertexShape = GetMouseOverVertexShape(e);
                    }
                    else
                    {
                        Point point = e.GetPosition(Map);
                        var position = Map.FromLocalToLatLng((int)point.X, (int)point.Y);
                        Route_SetFloatingEndPosition(position, true);
                    }
                }
                else if (!IsFloatingEndEnabled)
                {
                    mDragVertexShape = GetMouseOverVertexShape(e);
                    // A temporary vertex that was not the one clicked is discarded.
                    if (mTempVertexShape != null && mTempVertexShape != mDragVertexShape)
                    {
                        RemoveVertexShape(mTempVertexShape, PointLatLng.Empty);
                        mTempVertexShape = null;
                    }
                }
            }
        }

        protected override void Shape_OnMouseLButtonUp(object sender, MouseButtonEventArgs e)
        {
            var canvas = Shape as Canvas;
            base.Shape_OnMouseLButtonUp(sender, e);
            if (canvas.IsMouseCaptured)
            {
                Mouse.Capture(null);
                Map.CanDragMap = mSavedMapDrap;

                //
                // clicked in normal (non dragging) case, remove this vertex.
                //
                if (!IsRouteMode && mDragVertexShape != null && mDraggingTimestamp == 0 && mVertexPoints.Count > 1)
                {
                    var newFloatingEnd = mVertexPoints.Count == 2 ? GetPositionAndLocalPoint(e, out _) : PointLatLng.Empty;
                    RemoveVertexShape(mDragVertexShape, newFloatingEnd, true);
                }

                mDraggingTimestamp = 0;
                mLButtonDownTimestamp = 0;
                mDragVertexShape = null;
            }
        }

        protected override void Shape_OnMouseRButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right click first ends free measuring; only when not measuring does it reach the
            // base handling.
            if (IsFloatingEndEnabled)
            {
                IsFloatingEndEnabled = false;
            }
            else
            {
                base.Shape_OnMouseRButtonDown(sender, e);
            }
        }

        protected override void Shape_OnMouseRButtonUp(object sender, MouseButtonEventArgs e)
        {
            base.Shape_OnMouseRButtonUp(sender, e);
        }

        protected override void OnAppMetricUnitChanged(object sender, EventArgs e)
        {
            base.OnAppMetricUnitChanged(sender, e);
            // Labels are rebuilt so the distances appear in the new unit.
            UpdateAllDistanceText();
        }
    }
}
