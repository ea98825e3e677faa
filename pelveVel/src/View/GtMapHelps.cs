/*
 * Extension helpers that convert waypoints and map points to WPF and GMap coordinates, plus the
 * transition rules for PlayState and the marker style for each state.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using System.Windows;
using ObreLin.PInvokeWrap.Win32Api;
using static ObreLin.PInvokeWrap.Win32Api.Win32;

namespace pelveVel.View;

internal static class GtMapHelps
{
	public static PointLatLng toPointLatLng(this ObreLin.Data.GtWaypoint waypoint)
	{
		return new PointLatLng(waypoint.Latitude, waypoint.Longitude);
	}

	public static Point ToPointOfMap(this GMapControl map, PointLatLng position)
	{
		var localPoint = map.FromLatLngToLocal(position);
		return new Point(localPoint.X, localPoint.Y);
	}

	public static Point ToPoint(this GPoint src)
	{
		return new Point(src.X, src.Y);
	}

	/// <summary>
	/// Writes through ref into the caller's GPoint, truncating toward zero; for example 3.7 becomes
	/// 3.
	/// </summary>
	public static void FromPoint(ref this GPoint src, Point point)
	{
		src.X = (long)point.X;
		src.Y = (long)point.Y;
	}
}

public static class GtMapCursorExtension
{
	/// <summary>
	/// Any change to STOP or PLAYING is allowed, PAUSED only from PLAYING, and the same state
	/// never; for example STOP to PAUSED is false.
	/// </summary>
	public static bool CanState(this PlayState oldState, PlayState newState)
	{
		var result = false;
		if (newState != oldState)
		{
			switch (newState)
			{
				case PlayState.STOP:
				case PlayState.PLAYING:
					result = true;
					break;
				case PlayState.PAUSED:
					result = oldState == PlayState.PLAYING;
					break;
			}
		}
		return result;
	}

	public static PlayState Toggle(this PlayState oldState)
	{
		// PAUSED and STOP go to PLAYING; any other state goes to PAUSED.
		return (oldState == PlayState.PAUSED || oldState == PlayState.STOP) ? PlayState.PLAYING : PlayState.PAUSED;
	}

	internal static GStyleMarkType MarkType(this PlayState state)
	{
		switch (state)
		{
			case PlayState.PLAYING:
				return GStyleMarkType.GREEN_BIG_GO;
			case PlayState.PAUSED:
				return GStyleMarkType.YELLOW_BIG_PAUSE;
			// STOP
			default:
				return GStyleMarkType.RED_BIG_STOP;
		}
	}

}
