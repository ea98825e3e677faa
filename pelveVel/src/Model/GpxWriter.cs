/*
 * Writes GPX 1.1: the metadata, waypoints and tracks of a GpxObject list, in the list's order
 * (metadata first, as GPX requires). The creator names this program, whose files carry speeds in
 * km/h (ImportGW1Status and the GPX import read them so): a track point's Speed, held in m/s, is
 * written multiplied by 3.6. Speed, course, qualified satellites and battery, which GPX 1.1 has no
 * element for, go into the point's extensions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace pelveVel.Model {
	public class GpxWriter : IDisposable {
		public const string GPX_NAMESPACE = "http://www.topografix.com/GPX/1/1";
		/// <summary>
		/// GpxReader matches extension elements by local name, so this namespace and prefix matter
		/// only to other readers.
		/// </summary>
		public const string EXT_NAMESPACE = "urn:pelveVel:gpx-extensions";
		public const string EXT_PREFIX = "gt";
		public const string CREATOR = "DorveTo http://www.dorveto.com/";

		private readonly XmlWriter mWriter;

		/// <summary>The stream stays open after Dispose; the caller closes it.</summary>
		public GpxWriter(Stream stream) {
			// UTF8Encoding(false) writes no byte order mark.
			mWriter = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true });
		}

		public void WriteBody(List<GpxObject> objects) {
			mWriter.WriteStartDocument();
			mWriter.WriteStartElement("gpx", GPX_NAMESPACE);
			mWriter.WriteAttributeString("version", "1.1");
			mWriter.WriteAttributeString("creator", CREATOR);
			// Declares the gt prefix once on the root so each extension element can use it without
			// its own declaration.
			mWriter.WriteAttributeString("xmlns", EXT_PREFIX, null, EXT_NAMESPACE);
			foreach (var obj in objects) {
				// Objects of any other type are skipped; a GpxPoint that is not metadata or a
				// track is written as a waypoint.
				switch (obj) {
				case GpxMetadata metadata:
					WriteMetadata(metadata);
					break;
				case GpxTrack track:
					WriteTrack(track);
					break;
				case GpxPoint point:
					WritePoint("wpt", point);
					break;
				}
			}
			mWriter.WriteEndElement();
			mWriter.WriteEndDocument();
			// Pushes the buffered XML into the stream, which stays open after this writer is
			// disposed.
			mWriter.Flush();
		}

		private void WriteMetadata(GpxMetadata metadata) {
			mWriter.WriteStartElement("metadata", GPX_NAMESPACE);
			WriteText("name", metadata.Name);
			WriteText("desc", metadata.Description);
			if (metadata.Author != null) {
				mWriter.WriteStartElement("author", GPX_NAMESPACE);
				WriteText("name", metadata.Author.Name);
				// Written only when the address splits into exactly two parts: "a@b" gives id "a"
				// and domain "b", while "a@b@c" or an address without '@' leaves the email out.
				string[] email = metadata.Author.Email?.Split('@');
				if (email?.Length == 2) {
					mWriter.WriteStartElement("email", GPX_NAMESPACE);
					mWriter.WriteAttributeString("id", email[0]);
					mWriter.WriteAttributeString("domain", email[1]);
					mWriter.WriteEndElement();
				}
				WriteLink(metadata.Author.Link);
				mWriter.WriteEndElement();
			}
			if (metadata.Copyright != null) {
				mWriter.WriteStartElement("copyright", GPX_NAMESPACE);
				// author is a required GPX attribute, so an empty string stands in for null.
				mWriter.WriteAttributeString("author", metadata.Copyright.Author ?? "");
				if (metadata.Copyright.Year.HasValue)
					WriteText("year", metadata.Copyright.Year.Value.ToString(CultureInfo.InvariantCulture));
				WriteText("license", metadata.Copyright.License);
				mWriter.WriteEndElement();
			}
			WriteLink(metadata.Link);
			WriteTime(metadata.Time);
			WriteText("keywords", metadata.Keywords);
			if (metadata.Bounds != null) {
				mWriter.WriteStartElement("bounds", GPX_NAMESPACE);
				mWriter.WriteAttributeString("minlat", XmlConvert.ToString(metadata.Bounds.MinLatitude));
				mWriter.WriteAttributeString("minlon", XmlConvert.ToString(metadata.Bounds.MinLongitude));
				mWriter.WriteAttributeString("maxlat", XmlConvert.ToString(metadata.Bounds.MaxLatitude));
				mWriter.WriteAttributeString("maxlon", XmlConvert.ToString(metadata.Bounds.MaxLongitude));
				mWriter.WriteEndElement();
			}
			mWriter.WriteEndElement();
		}

		private void WriteTrack(GpxTrack track) {
			mWriter.WriteStartElement("trk", GPX_NAMESPACE);
			WriteText("name", track.Name);
			WriteText("desc", track.Description);
			foreach (var segment in track.Segments) {
				mWriter.WriteStartElement("trkseg", GPX_NAMESPACE);
				foreach (var point in segment.TrackPoints) {
					WritePoint("trkpt", point);
				}
				mWriter.WriteEndElement();
			}
			mWriter.WriteEndElement();
		}

		/// <summary>The child elements in the order GPX 1.1 (wptType) sets.</summary>
		private void WritePoint(string tag, GpxPoint point) {
			var trackPoint = point as GpxTrackPoint;
			mWriter.WriteStartElement(tag, GPX_NAMESPACE);
			mWriter.WriteAttributeString("lat", XmlConvert.ToString(point.Latitude));
			mWriter.WriteAttributeString("lon", XmlConvert.ToString(point.Longitude));
			if (point.Elevation.HasValue)
				WriteText("ele", XmlConvert.ToString(point.Elevation.Value));
			WriteTime(point.Time);
			WriteText("name", point.Name);
			WriteText("desc", point.Description);
			WriteText("type", point.Type);
			if (trackPoint != null) {
				// sat and hdop go out only above 0, since 0 is what GpxReader gives when they are
				// absent.
				if (trackPoint.Satellites > 0)
					WriteText("sat", XmlConvert.ToString(trackPoint.Satellites));
				if (trackPoint.Hdop > 0)
					WriteText("hdop", XmlConvert.ToString(trackPoint.Hdop));
				// Every track point gets an extensions element, empty when none of the values
				// below is set.
				mWriter.WriteStartElement("extensions", GPX_NAMESPACE);
				if (trackPoint.Speed.HasValue)
					mWriter.WriteElementString(EXT_PREFIX, "speed", EXT_NAMESPACE, XmlConvert.ToString(trackPoint.Speed.Value * 3.6));
				if (trackPoint.Course.HasValue)
					mWriter.WriteElementString(EXT_PREFIX, "course", EXT_NAMESPACE, XmlConvert.ToString(trackPoint.Course.Value));
				if (trackPoint.Satelites > 0)
					mWriter.WriteElementString(EXT_PREFIX, "qsat", EXT_NAMESPACE, XmlConvert.ToString(trackPoint.Satelites));
				// -1, GpxReader's value for an absent battery, is left out, while 0 is written.
				if (trackPoint.Battery >= 0)
					mWriter.WriteElementString(EXT_PREFIX, "battery", EXT_NAMESPACE, XmlConvert.ToString(trackPoint.Battery));
				mWriter.WriteEndElement();
			}
			mWriter.WriteEndElement();
		}

		private void WriteLink(GpxLink link) {
			if (link == null)
				return;
			mWriter.WriteStartElement("link", GPX_NAMESPACE);
			mWriter.WriteAttributeString("href", link.Href ?? "");
			WriteText("text", link.Text);
			WriteText("type", link.Type);
			mWriter.WriteEndElement();
		}

		private void WriteTime(DateTime? time) {
			if (time.HasValue)
				WriteText("time", time.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.FFF'Z'", CultureInfo.InvariantCulture));
		}

		private void WriteText(string tag, string text) {
			// null leaves the element out; an empty string still writes an empty element.
			if (text != null)
				mWriter.WriteElementString(tag, GPX_NAMESPACE, text);
		}

		public void Dispose() {
			// Finishes and closes the XmlWriter without closing the stream.
			mWriter.Dispose();
		}
	}
}
