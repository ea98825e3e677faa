/*
 * Reads a GPX file (1.1, and the 1.0 form whose track points hold speed and course directly):
 * the gpx element's version and creator into Attributes when the reader is made, then the
 * metadata, waypoints and tracks as GpxObjects. Elements are matched by local name, so the
 * extensions of any writer that name speed, course, qsat or battery are taken. Values are given as
 * the file holds them: the speed's unit follows the creator (see GpxWriter). A file that is not
 * well-formed XML, or whose root is not gpx, throws (XmlException, FormatException), which the
 * importers report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace pelveVel.Model {
	public class GpxReader : IDisposable {
		private readonly Stream mStream;
		private readonly XElement mRoot;

		public GpxReader(Stream stream) {
			mStream = stream;
			// The whole document is parsed here; the stream is kept only so Dispose can close it.
			mRoot = XDocument.Load(stream).Root;
			// Only the local name is checked, so a root in either the 1.0 or the 1.1 namespace is
			// accepted.
			if (mRoot?.Name.LocalName != "gpx")
				throw new FormatException("The file is not a GPX file.");
			// A missing attribute gives null through the string cast.
			Attributes = new GpxAttributes {
				Version = (string)mRoot.Attribute("version"),
				Creator = (string)mRoot.Attribute("creator"),
			};
		}

		public GpxAttributes Attributes { get; }

		public List<GpxObject> ReadBody() {
			var objects = new List<GpxObject>();
			// Only direct children of gpx are read, in file order; other elements such as rte or
			// extensions are skipped.
			foreach (var element in mRoot.Elements()) {
				switch (element.Name.LocalName) {
				case "metadata":
					objects.Add(ReadMetadata(element));
					break;
				case "wpt":
					objects.Add(ReadPoint(element, new GpxPoint()));
					break;
				case "trk":
					objects.Add(ReadTrack(element));
					break;
				}
			}
			return objects;
		}

		private static GpxMetadata ReadMetadata(XElement element) {
			var metadata = new GpxMetadata {
				Name = Text(element, "name"),
				Description = Text(element, "desc"),
				Link = ReadLink(Child(element, "link")),
				Time = Time(element),
				Keywords = Text(element, "keywords"),
			};
			var author = Child(element, "author");
			if (author != null) {
				var email = Child(author, "email");
				metadata.Author = new GpxPerson {
					Name = Text(author, "name"),
					Email = email == null ? null : $"{(string)email.Attribute("id")}@{(string)email.Attribute("domain")}",
					Link = ReadLink(Child(author, "link")),
				};
			}
			var copyright = Child(element, "copyright");
			if (copyright != null) {
				metadata.Copyright = new GpxCopyright {
					Author = (string)copyright.Attribute("author"),
					Year = Text(copyright, "year") is string year ? XmlConvert.ToInt32(year) : (int?)null,
					License = Text(copyright, "license"),
				};
			}
			var bounds = Child(element, "bounds");
			if (bounds != null) {
				// The double cast of a missing attribute throws ArgumentNullException, and text
				// that is not a number throws FormatException.
				metadata.Bounds = new GpxBounds {
					MinLatitude = (double)bounds.Attribute("minlat"),
					MinLongitude = (double)bounds.Attribute("minlon"),
					MaxLatitude = (double)bounds.Attribute("maxlat"),
					MaxLongitude = (double)bounds.Attribute("maxlon"),
				};
			}
			return metadata;
		}

		private static GpxTrack ReadTrack(XElement element) {
			var track = new GpxTrack {
				Name = Text(element, "name"),
				Description = Text(element, "desc"),
			};
			// A trk without trkseg gives a track with no segments; segments and points keep file
			// order.
			foreach (var segElement in element.Elements().Where(e => e.Name.LocalName == "trkseg")) {
				var segment = new GpxTrackSegment();
				foreach (var ptElement in segElement.Elements().Where(e => e.Name.LocalName == "trkpt")) {
					segment.TrackPoints.Add(ReadPoint(ptElement, new GpxTrackPoint()));
				}
				track.Segments.Add(segment);
			}
			return track;
		}

		private static T ReadPoint<T>(XElement element, T point) where T : GpxPoint {
			// lat and lon are required: a missing one throws, as with bounds.
			point.Latitude = (double)element.Attribute("lat");
			point.Longitude = (double)element.Attribute("lon");
			point.Elevation = Number(element, "ele");
			point.Time = Time(element);
			point.Name = Text(element, "name");
			point.Description = Text(element, "desc");
			point.Type = Text(element, "type");
			if (point is GpxTrackPoint trackPoint) {
				var extensions = Child(element, "extensions");
				// When absent, sat and hdop give 0 and battery gives -1, the values GpxWriter
				// leaves out, so such points stay free of them when written again.
				trackPoint.Satellites = (int)(Number(element, "sat") ?? 0);
				trackPoint.Hdop = Number(element, "hdop") ?? 0;
				// A direct child, the 1.0 form, wins over the extension; with no extensions
				// element Child returns null and so does Number.
				trackPoint.Speed = Number(element, "speed") ?? Number(extensions, "speed");
				trackPoint.Course = Number(element, "course") ?? Number(extensions, "course");
				// Satelites is filled from qsat, apart from Satellites, which comes from sat.
				trackPoint.Satelites = (int)(Number(extensions, "qsat") ?? 0);
				trackPoint.Battery = (int)(Number(extensions, "battery") ?? -1);
			}
			return point;
		}

		private static GpxLink ReadLink(XElement element) {
			if (element == null)
				return null;
			return new GpxLink {
				Href = (string)element.Attribute("href"),
				Text = Text(element, "text"),
				Type = Text(element, "type"),
			};
		}

		private static XElement Child(XElement element, string localName) {
			// The first child with that local name in any namespace; a null element gives null,
			// which lets the callers chain lookups.
			return element?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
		}

		private static string Text(XElement element, string localName) {
			return Child(element, localName)?.Value;
		}

		private static double? Number(XElement element, string localName) {
			string text = Text(element, localName);
			// The text is trimmed and parsed the XML way, culture-independent; text that is not a
			// number throws FormatException.
			return text == null ? (double?)null : XmlConvert.ToDouble(text.Trim());
		}

		private static DateTime? Time(XElement element) {
			string text = Text(element, "time");
			// The result is returned as UTC; text that is not an XML date-time throws
			// FormatException.
			return text == null ? (DateTime?)null : XmlConvert.ToDateTime(text.Trim(), XmlDateTimeSerializationMode.Utc);
		}

		public void Dispose() {
			// Closes the stream passed to the constructor, unlike GpxWriter, which leaves its
			// stream open.
			mStream.Dispose();
		}
	}
}
