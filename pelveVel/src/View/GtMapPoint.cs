/*
 * Pairs a geographic position with a screen point in one mutable object, exposing their
 * coordinates as settable properties; the object counts as empty whenever the position is empty.
 */
using System.Windows;

using GMap.NET;

namespace pelveVel.View {
	public class GtMapPoint {
		public PointLatLng Position;
		public Point Point;

		public GtMapPoint(PointLatLng position) {
			this.Position = position;
		}

		public GtMapPoint(PointLatLng position, Point point) {
			this.Position = position;
			this.Point = point;
		}

		public bool IsEmpty {
			get { return this.Position.IsEmpty; }
		}

		/// <summary>
		/// Position and Point are fields rather than properties, so these setters change the stored
		/// struct in place.
		/// </summary>
		public double Lat {
			get { return this.Position.Lat; }
			set { this.Position.Lat = value; }
		}

		public double Lng {
			get { return this.Position.Lng; }
			set { this.Position.Lng = value; }
		}

		public double X {
			get { return this.Point.X; }
			set { this.Point.X = value; }
		}

		public double Y {
			get { return this.Point.Y; }
			set { this.Point.Y = value; }
		}

		public void Clear() {
			this.Position = PointLatLng.Empty;
			this.Point = new Point();
		}

		public override string ToString() {
			return $"{{Position={this.Position}, Point={this.Point}, IsEmpty={this.IsEmpty}}}";
		}
	}
}
