/*
 * Map marker for one waypoint, drawn with a GStyleMarkShape. Its popup is a separate GtMapTooltip
 * gadget placed at a pixel offset from the marker. The text comes from ProvideTipString or from
 * the waypoint's time, coordinates and sensor fields. When IsMovable is set, a left press captures
 * the mouse and turns off map dragging. Moves then update Position, and the release restores map
 * dragging.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin.Data;
using pelveVel.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ObreLin;
using ObreLin.Device;
using ObreLin.Utilities;

namespace pelveVel.View;

public class GtMapMarker : GtMapGadget
{
	private const bool TOOLTIP_PIN_DEFAULT = false;

	#region Field & Property

	private GtMapWaypoint mMapPoint;
	private bool mIsShowTooltipAsap;

	public GStyleMarkType StyleType
	{
		// Requires Shape to be a GStyleMarkShape, otherwise the cast throws.
		get => ((GStyleMarkShape)Shape).StyleType;
		set
		{
			((GStyleMarkShape)Shape).StyleType = value;
			OnPropertyChanged();
		}
	}

	public GtMapRoute Route => MapWaypoint.Container;

	public virtual GtWaypoint Waypoint
	{
		get => MapWaypoint.Waypoint;
		// Wraps the waypoint with the current Route and timestamp 0.
		set => MapWaypoint = new GtMapWaypoint(value, Route, 0L);
	}

	public virtual GtMapWaypoint MapWaypoint
	{
		get => mMapPoint;
		set
		{
			// A value with a null Waypoint is ignored. Otherwise Position follows the waypoint and
			// the popup text is refreshed.
			if (value.Waypoint != null)
			{
				mMapPoint = value;
				Position = value.Waypoint.toPointLatLng();
				InvalidateTooltip();
				OnPropertyChanged();
			}
		}
	}

	public long Timestamp => mMapPoint.Timestamp;

	public bool IsMovable
	{
		get => Shape is GStyleMarkShape { } shape && shape.IsMovable;
		set
		{
			if (Shape is GStyleMarkShape shape)
				shape.IsMovable = value;
		}
	}

	private bool mSavedMapDrag = true;
	/// <summary>
	/// A non-null value saves the map's current setting and then applies the value; null restores
	/// the saved setting. For example, true, then set false, then set null ends at true. Requires
	/// Map to be non-null.
	/// </summary>
	public bool? MapCanDrag {
		get => Map.CanDragMap;
		set
		{
			if (value != null)
			{
				mSavedMapDrag = Map.CanDragMap;
				Map.CanDragMap = value.Value;
			}
			else
				Map.CanDragMap = mSavedMapDrag;
		}
	}

	public bool IsDragging { get; protected set; }

	public GtMapTooltip MapTooltip { get; private set; }

	public Func<PointLatLng, string> ProvideTipString { get; set; }

	#endregion

	public GtMapMarker(GtWaypoint waypoint = null, GStyleMarkType type = GStyleMarkType.RED_DOT) :
		this(waypoint, null, type) { }

	/// <summary>
	/// waypoint must not be null, because base(...) converts it to a position.
	/// </summary>
	public GtMapMarker(GtWaypoint waypoint, GtMapRoute mapRoute, GStyleMarkType type = GStyleMarkType.RED_DOT,
		bool showTipNow = false, Func<GMapMarker, GStyleMarkType, UIElement> shapeCreator = null) :
		base(waypoint.toPointLatLng())
	{
		// The waypoint belongs to the device of the track it is marked on (GtWaypoint has no Parent route).
		Debug.Assert(mapRoute == null || waypoint.DevRowID == mapRoute.MapTrack.Track.DeviceInfo.RowID);

		mMapPoint = new GtMapWaypoint(waypoint, mapRoute, 0L);
		Position = mMapPoint.Waypoint.toPointLatLng();
		// Uses the caller's shape creator when it returns an element, otherwise the default
		// GStyleMarkShape.
		Shape = shapeCreator?.Invoke(this, type) ?? DefaultShapeCreator(this, type);
		mIsShowTooltipAsap = showTipNow;
		IsMovable = false;
	}

	/// <summary>
	/// Takes the source's waypoint, position, style and movability, and links back to the source
	/// through RelatedGadget.
	/// </summary>
	public GtMapMarker(GtMapMarker source, Func<GMapMarker, GStyleMarkType, GStyleMarkShape> shapeCreator = null)
	{
		mMapPoint = source.mMapPoint;
		Position = source.Position;
		Shape = shapeCreator?.Invoke(this, source.StyleType) ?? DefaultShapeCreator(this, source.StyleType);
		mIsShowTooltipAsap = source.mIsShowTooltipAsap;
		IsMovable = source.IsMovable;
		RelatedGadget = source;
	}

	/// <summary>
	/// Creates a marker with no waypoint whose popup is requested to show at once.
	/// </summary>
	internal GtMapMarker(PointLatLng point, GStyleMarkType type = GStyleMarkType.RED_DOT) : base(point)
	{
		Shape = DefaultShapeCreator(this, type);
		mIsShowTooltipAsap = true;
	}

	private static UIElement DefaultShapeCreator(GMapMarker owner, GStyleMarkType type)
	{
		return new GStyleMarkShape(owner, type);
	}

	/// <summary>
	/// Also removes and disposes the separate popup gadget after the base cleanup.
	/// </summary>
	protected override void OnRemovedFromMap()
	{
		base.OnRemovedFromMap();
		if (MapTooltip != null)
		{
			MapTooltip.RemoveFromMap();
			MapTooltip.Dispose();
			MapTooltip = null;
		}
	}

	/// <summary>
	/// asTooltip is false because the popup is its own map gadget. pointSE is the lat/lng at the
	/// shape's bottom-right pixel corner, or Empty without a Map. Route-start markers get a
	/// disabled popup and no text.
	/// </summary>
	protected override UIElement OnCreateTooltip(out bool asTooltip)
	{
		asTooltip = false;
		var shape = (GStyleMarkShape)Shape;
		var pointSE = PointLatLng.Empty;
		if (Map != null) {
			var pounits = Map.FromLatLngToLocal(Position);
			pointSE = Map.FromLocalToLatLng(
				(int)(pounits.X + shape.ActualWidth),
				(int)(pounits.Y + shape.ActualHeight));
		}
		MapTooltip = new GtMapTooltip(this, mIsShowTooltipAsap, false, pointSE);
		if (StyleType is GStyleMarkType.ROUTE_START || StyleType is GStyleMarkType.ROUTE_START2) {
			MapTooltip.IsEnabled = false;
		}
		else {
			OnUpdateTooltip(MapTooltip.Shape);
		}
		return MapTooltip.Shape;
	}

	protected override void OnUpdateTooltip(UIElement uiElement)
	{
		// Acts only on a GtMapTooltipShap. Custom text is offset by (w/2, -h) and the default text
		// by (0.6w, -2.4h); for example a 20×30 shape gives the default offset (12, -72) pixels.
		if (uiElement is GtMapTooltipShap toolTipShap)
		{
			var shape = (GStyleMarkShape)Shape;
			var latlng = Position;
			var waypoint = Waypoint;
			var sb = new StringBuilder();
			Vector offset;
			if (ProvideTipString != null) {
				sb.Append(ProvideTipString(latlng));
				offset = new Vector(shape.ActualWidth / 2.0, -shape.ActualHeight);
			}
			else
			{
				if (waypoint != null) {
					sb.AppendFormat(App.L10String("TimeFmt"), 
						                // Without Date
						                waypoint.FixedLocalTime.ToTimeString(AppUtils.TimeFormat.DEFAULT));
					sb.AppendLine();
				}
				sb.AppendFormat(App.L10String("LatitudeFmt"), latlng.Lat.ToCoordinateString(AppUtils.UnitSuffix.ABBR));
				sb.AppendLine();
				sb.AppendFormat(App.L10String("LongitudeFmt"), latlng.Lng.ToCoordinateString(AppUtils.UnitSuffix.ABBR));
				sb.AppendLine();
				if (waypoint != null) {
					if (waypoint.HasAltitude) {
						sb.AppendFormat(App.L10String("AltitudeFmt"), 
							                waypoint.Altitude.Value.ToDistanceString(
								                AppUtils.UnitSuffix.ABBR, "#0 ", true, 
								                "#0.## ", true));
						sb.AppendLine();
					}

					if (waypoint.HasSpeed) {
						sb.AppendFormat(App.L10String("SpeedFmt"), 
							                ((double)waypoint.Speed.Value).ToSpeedString(
								                AppUtils.UnitSuffix.ABBR, "#0.## ", true));
						sb.AppendLine();
					}

					if (waypoint.HasCourse) {
						sb.AppendFormat(App.L10String("CourseFmt"), 
							                ((double)waypoint.Course.Value).ToCourseString(
								                AppUtils.UnitSuffix.ABBR, "#0"));
						sb.AppendLine();
					}

					if (waypoint.Satellites > 0) {
						sb.AppendFormat(App.L10String("SatellitesFmt"), waypoint.Satellites);
						sb.AppendLine();
						sb.AppendFormat(App.L10String("SatellitesQualifiedFmt"), waypoint.QualifiedSatellites);
						sb.AppendLine();
					}

					if (waypoint.Accuracy > 0) {
						// Labels accuracy EHPE for an owner whose model IsOldModel reports true,
						// otherwise HDOP.
						string suffix = (waypoint.Owner != null && waypoint.Owner.Model.IsOldModel()) ? "EHPE" : "HDOP";
						sb.AppendFormat($"{suffix} : {waypoint.Accuracy}");
						sb.AppendLine();
					}

					if (StringUtils.IsNotEmpty(waypoint.TimezoneID)) {
						sb.AppendLine();
						sb.AppendFormat(App.L10String("TimezoneFmt"), waypoint.TimezoneID);
						sb.AppendLine();
					}
					if (StringUtils.IsNotEmpty(waypoint.CountryID)) {
						sb.AppendFormat(App.L10String("CountryFmt"), waypoint.CountryID.ToCountryString());
						sb.AppendLine();
					}
					if (waypoint.Description?.Length > 0)
					{
						sb.AppendLine();
						sb.Append(waypoint.Description);
					}
				}
				
				offset = new Vector(shape.ActualWidth * 0.6, -shape.ActualHeight * 2.4);
			}

			// TrimEnd removes the trailing line break left by the last AppendLine.
			toolTipShap.ContentText = sb.ToString().TrimEnd(); // custom content
			toolTipShap.TitleVisibility = Visibility.Collapsed;

			if (Map != null)
			{
				// re-setup popup position
				var loc0 = Map.FromLatLngToLocal(Position);
				// Converts the pixel offset back to lat/lng so the popup keeps its place next to
				// the marker as the map moves.
				var pointE = Map.FromLocalToLatLng((int)(loc0.X + offset.X), (int)(loc0.Y + offset.Y));
				MapTooltip.Position = pointE;
			}
		}
	}

	#region Shape Event Handler

	protected override void Shape_OnMouseEnter(object sender, MouseEventArgs e)
	{
		base.Shape_OnMouseEnter(sender, e);
		// Opens the popup, stops its timer and raises it to the top while hovered; leave
		// re-enables the timer and lowers it to Z_ORDER_TOOLTIP.
		MapTooltip.IsOpen = true;
		MapTooltip.IsTimerEnabled = false;
		MapTooltip.ZIndex = Z_ORDER_TOP;
		if (IsMovable)
			((GStyleMarkShape)Shape).Cursor = Cursors.Hand;
	}

	protected override void Shape_OnMouseLeave(object sender, MouseEventArgs e) {
		base.Shape_OnMouseLeave(sender, e);
		MapTooltip.IsTimerEnabled = true;
		MapTooltip.ZIndex = Z_ORDER_TOOLTIP;
		if (IsMovable)
			((GStyleMarkShape)Shape).Cursor = null;
	}

	/// <summary>
	/// Overrides without calling base, so the public left-button, move and release events are not
	/// raised for this marker.
	/// </summary>
	protected override void Shape_OnMouseLButtonDown(object sender, MouseButtonEventArgs e)
	{
		var shape = Shape;
		// Starts a drag only for movable markers not already holding mouse capture, and turns off
		// map dragging meanwhile.
		if (IsMovable && !shape.IsMouseCaptured)
		{
			var point = e.GetPosition(Map);
			Mouse.Capture(shape);
			MapCanDrag = false;
		}
	}

	protected override void Shape_OnMouseLButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (Shape.IsMouseCaptured)
		{
			Mouse.Capture(null);
			// null restores the map-drag setting saved when the drag began.
			MapCanDrag = null;
			IsDragging = false;
		}
	}

	protected override void Shape_OnMouseMove(object sender, MouseEventArgs e)
	{
		if (!IsMovable) return;
		var shape = Shape;
		if (e.LeftButton == MouseButtonState.Pressed && shape.IsMouseCaptured)
		{
			IsDragging = true;
			var gMap = Map;
			var point = e.GetPosition(gMap);
			// Moves the marker so its anchor sits at the cursor's lat/lng.
			Position = gMap.FromLocalToLatLng((int)point.X, (int)point.Y);
		}
	}

	#endregion
}
