using System;

namespace pelveVel.Model {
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
}
