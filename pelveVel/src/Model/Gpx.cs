/*
 * Plain data classes for GPX content: file attributes, metadata, waypoints, and tracks made of
 * segments of track points. Each GpxObject subclass sets ObjectType in its constructor, so code
 * holding a GpxObject can tell which kind it has without a type check. GpxTrackPoint extends
 * GpxPoint with receiver readings, and tracks own their segments and points through lists that
 * exist from construction.
 */
using System;
using System.Collections.Generic;
using ObreLin.Data;

namespace pelveVel.Model {
	/// <summary>
	/// ObjectType is set only by subclass constructors; a plain GpxObject keeps the enum's default
	/// value.
	/// </summary>
	public class GpxObject {
		public GpxObjectType ObjectType { get; set; }
	}

	public class GpxAttributes : GpxObject {
		public GpxAttributes() {
			ObjectType = GpxObjectType.Attributes;
		}
		
		public string Version { get; set; }
		public string Creator { get; set; }
	}

	public class GpxMetadata : GpxObject {
		public GpxMetadata() {
			ObjectType = GpxObjectType.Metadata;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public GpxPerson Author { get; set; }
		public GpxCopyright Copyright { get; set; }
		public GpxLink Link { get; set; }
		public DateTime? Time { get ; set; }
		public string Keywords { get; set; }
		public GpxBounds Bounds { get; set; }
	}

	public class GpxPerson {
		public string Name { get; set; }
		/// <summary>"id@domain"</summary>
		public string Email { get; set; }
		public GpxLink Link { get; set; }
	}

	public class GpxCopyright {
		public string Author { get; set; }
		public int? Year { get; set; }
		public string License { get; set; }
	}

	public class GpxLink {
		public string Href { get; set; }
		public string Text { get; set; }
		public string Type { get; set; }
	}

	public class GpxBounds {
		public double MinLatitude { get; set; }
		public double MinLongitude { get; set; }
		public double MaxLatitude { get; set; }
		public double MaxLongitude { get; set; }
	}

	/// <summary>A GPX waypoint (wpt); the base of the track points.</summary>
	public class GpxPoint : GpxObject {
		public GpxPoint() {
			ObjectType = GpxObjectType.WayPoint;
		}

		public double Latitude { get; set; }
		public double Longitude { get; set; }
		/// <summary>m</summary>
		public double? Elevation { get; set; }
		/// <summary>UTC</summary>
		public DateTime? Time { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		/// <summary>Holds the waypoint flags as "WpFlag:n" (AppDataModel.GetGtWaypointFlagType).</summary>
		public string Type { get; set; }

		/// <summary>Great-circle distance in km.</summary>
		public static double GetDistance(double lat1, double lon1, double lat2, double lon2) {
			// The result of GtLocationUtils.Distance is divided by 1000 to give the kilometres
			// stated above, e.g. 1500 becomes 1.5.
			return GtLocationUtils.Distance(lat1, lon1, lat2, lon2) / 1000.0;
		}
	}

	/// <summary>
	/// It declares no constructor, so the GpxPoint constructor runs and every track point reports
	/// ObjectType WayPoint.
	/// </summary>
	public class GpxTrackPoint : GpxPoint {
		/// <summary>m/s</summary>
		public double? Speed { get; set; }
		/// <summary>degrees</summary>
		public double? Course { get; set; }
		/// <summary>satellites in view; 0 is not written</summary>
		public int Satellites { get; set; }
		/// <summary>qualified satellites (CN>22); 0 is not written</summary>
		public int Satelites { get; set; }
		/// <summary>0 is not written</summary>
		public double Hdop { get; set; }
		/// <summary>%; a negative value is not written</summary>
		public int Battery { get; set; } = -1;
	}

	public class GpxTrackSegment {
		/// <summary>
		/// The getter-only list starts empty and cannot be replaced, only filled; callers add
		/// points to it in order.
		/// </summary>
		public List<GpxTrackPoint> TrackPoints { get; } = new List<GpxTrackPoint>();
	}

	public class GpxTrack : GpxObject {
		public GpxTrack() {
			ObjectType = GpxObjectType.Track;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Segments follow the same rule as TrackPoints: created empty with the track, filled in
		/// place, never reassigned.
		/// </summary>
		public List<GpxTrackSegment> Segments { get; } = new List<GpxTrackSegment>();
	}
}
