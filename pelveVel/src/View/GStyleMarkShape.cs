/*
 * Renders a GMap.NET marker as an image chosen by a marker style, with an optional shadow painted
 * underneath and the image anchored to the map position by a fractional pin offset. Setting
 * StyleType resolves resource file names, loads frozen bitmaps through a shared static cache and
 * passes them to SetImages. Each size change then recomputes the marker's pixel offset from that
 * pin offset. Unloading detaches the event handlers and drops the shadow and marker references.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using GMap.NET.WindowsPresentation;

using pelveVel.Utils;

namespace pelveVel.View {
	public class GStyleMarkShape : UserControl {
		/// <summary>
		/// This cache is shared by all instances and keyed by file name, and GetImage reads or adds
		/// entries only when useCache is true.
		/// </summary>
		protected static readonly Dictionary<string, ImageSource> CachedImages = new Dictionary<string, ImageSource>();

		private GStyleMarkType mStyleType;
		private ClickableImage mClkImage;
		private ImageSource mShadowImage;
		/// <summary>
		/// These are fractions of the control's width and height, which OnSizeChanged multiplies by
		/// the new size to get the marker offset.
		/// </summary>
		private Point mPinOffset;
		/// <summary>
		/// This holds the map's CanDragMap value from mouse-down so that mouse-up can restore it.
		/// </summary>
		private bool mSavedMapDrap;

		public GStyleMarkShape(GMapMarker container, GStyleMarkType type = GStyleMarkType.RED_DOT) {
			this.mClkImage = new ClickableImage();
			this.Content = this.mClkImage;

			this.StyleType = type;
			this.Marker = container;

			this.Loaded += this.OnLoaded;
			this.Unloaded += this.OnUnloaded;
			this.SizeChanged += this.OnSizeChanged;
		}

		public GStyleMarkType StyleType {
			get { return this.mStyleType; }
			// The change hook runs even when the new value equals the old one, so reassigning the
			// same style reloads the images.
			set {
				var savedType = this.mStyleType;
				this.mStyleType = value;
				OnStyleTypeChanged(savedType);
			}
		}

		public GMapMarker Marker { get; private set; }

		public bool IsMovable { get; set; } = true;

		public static void LoadImages(GStyleMarkType type, out ImageSource imageMain, out ImageSource imageShadow, out Point pinOffset, bool useCache = false) {
			GetImageFileNames(type, out var mainName, out var shadowName, out pinOffset);
			// An empty name, as the NONE style produces, yields a null image instead of a load
			// attempt.
			imageMain = (mainName.Length > 0) ? GetImage(mainName, useCache: useCache) : null;
			imageShadow = (shadowName.Length > 0) ? GetImage(shadowName, useCache: useCache) : null;
		}

		internal static ImageSource GetImage(string name, bool useCache = false) {
			if (useCache && CachedImages.TryGetValue(name, out var image)) {
				return image;
			}
			// The bitmap loads from the application's Resources/Images folder, and freezing it
			// makes it read-only so one instance can be shared by every marker using that file.
			image = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/" + name));
			image.Freeze();
			if (useCache) {
				CachedImages.Add(name, image);
			}
			return image;
		}

		public void SetImages(ImageSource imageMain, ImageSource imageShadow, Point pinOffset) {
			this.mShadowImage = imageShadow;
			this.mPinOffset = pinOffset;
			this.mClkImage.Source = imageMain;
			this.mClkImage.VerticalAlignment = VerticalAlignment.Center;
			this.mClkImage.HorizontalAlignment = HorizontalAlignment.Center;
			this.Width = this.Width;
		}

		internal static void GetImageFileNames(GStyleMarkType type, out string mainName, out string shadowName, out Point pinOffset) {
			// The main file name comes from the enum member name, so RED_DOT gives
			// mark_red_dot.png, and the switch below only picks the shadow and anchor.
			mainName = ("mark_" + Enum.GetName(typeof(GStyleMarkType), type) + ".png").ToLower();

			switch (type) {
			case GStyleMarkType.ARROW:
				shadowName = "mark_arrowshadow.png";
				// Pin offsets are fractions of the image size. Y -1.0 puts the image's bottom edge
				// on the map position, and X -0.353 puts the anchor 35.3% of the width in from the
				// left edge.
				pinOffset = new Point(-0.353, -1.0);
				break;

			case GStyleMarkType.BLUE_SMALL:
			case GStyleMarkType.BROWN_SMALL:
			case GStyleMarkType.GRAY_SMALL:
			case GStyleMarkType.GREEN_SMALL:
			case GStyleMarkType.YELLOW_SMALL:
			case GStyleMarkType.ORANGE_SMALL:
			case GStyleMarkType.PURPLE_SMALL:
			case GStyleMarkType.RED_SMALL:
			case GStyleMarkType.BLACK_SMALL:
			case GStyleMarkType.WHITE_SMALL:
				shadowName = "mark_shadow_small.png";
				pinOffset = new Point(-0.5, -1.0);
				break;

			case GStyleMarkType.GREEN_BIG_GO:
			case GStyleMarkType.YELLOW_BIG_PAUSE:
			case GStyleMarkType.RED_BIG_STOP:
				shadowName = "mark_shadow.png";
				pinOffset = new Point(-0.5, -1.0);
				break;

			case GStyleMarkType.BLUE_PUSHPIN:
			case GStyleMarkType.GREEN_PUSHPIN:
			case GStyleMarkType.YELLOW_PUSHPIN:
			case GStyleMarkType.LIGHTBLUE_PUSHPIN:
			case GStyleMarkType.PINK_PUSHPIN:
			case GStyleMarkType.PURPLE_PUSHPIN:
			case GStyleMarkType.RED_PUSHPIN:
				shadowName = "mark_pushpin_shadow.png";
				pinOffset = new Point(-0.3125, -1.0);
				break;

			case GStyleMarkType.ROUTE_START:
			case GStyleMarkType.ROUTE_START2:
				shadowName = "";
				pinOffset = new Point(-0.48, -1.0);
				break;

			case GStyleMarkType.ROUTE_LANDMARK:
				shadowName = "";
				pinOffset = new Point(-0.5, -1.0);
				break;

			case GStyleMarkType.DEBUG:
				shadowName = "";
				pinOffset = new Point(-0.5, -0.5);
				break;

			case GStyleMarkType.NONE:
				// Clearing both names makes LoadImages return null images, and the zero offset
				// leaves the marker unshifted.
				mainName = shadowName = "";
				pinOffset = new Point();
				break;

			default:
				shadowName = "mark_shadow.png";
				pinOffset = new Point(-0.48, -1.0);
				break;
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e) {
			if (this.Content is Image mainImage &&
				mainImage.Source != null &&
				mainImage.Source.CanFreeze) {
				mainImage.Source.Freeze();
			}
		}

		private void OnUnloaded(object sender, RoutedEventArgs e) {
			this.Loaded -= this.OnLoaded;
			this.Unloaded -= this.OnUnloaded;
			this.SizeChanged -= this.OnSizeChanged;

			this.mShadowImage = null;
			this.Marker = null;
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs e) {
			// For example, a 20 by 34 image with offset (-0.5, -1.0) gets Marker.Offset (-10,
			// -34), which puts its bottom centre on the map position.
			this.Marker.Offset = new Point(e.NewSize.Width * this.mPinOffset.X, e.NewSize.Height * this.mPinOffset.Y);
		}

		private void OnMouseLeave(object sender, MouseEventArgs e) {
			// This undoes the 10000 added on mouse enter, so the pair must stay balanced or the
			// marker's z-order drifts.
			Marker.ZIndex -= 10000;
		}

		private void OnMouseEnter(object sender, MouseEventArgs e) {
			Marker.ZIndex += 10000;
		}

		private void OnMouseLButtonDown(object sender, MouseButtonEventArgs e) {
			if (IsMovable && !this.IsMouseCaptured) {
				Mouse.Capture(this);
				// Map dragging is off while the marker holds the capture, so moving the mouse
				// drags the marker instead of panning the map.
				mSavedMapDrap = Marker.Map.CanDragMap;
				Marker.Map.CanDragMap = false;
			}
		}
		private void OnMouseLButtonUp(object sender, MouseButtonEventArgs e) {
			if (this.IsMouseCaptured) {
				Mouse.Capture(null);
				Marker.Map.CanDragMap = mSavedMapDrap;
			}
		}
		private void OnMouseMove(object sender, MouseEventArgs e) {
			if (!IsMovable) { return; }
			if ((e.LeftButton == MouseButtonState.Pressed) &&
				this.IsMouseCaptured) {
				var parent = Marker.Map;
				var point = e.GetPosition(parent);

				// Pointer coordinates are truncated to whole pixels before conversion.
				Marker.Position = parent.FromLocalToLatLng((int)point.X, (int)point.Y);
			}
		}

		protected virtual void OnStyleTypeChanged(GStyleMarkType oldStyle) {
			LoadImages(StyleType, out var imageMain, out var imageShadow, out var pinOffset, useCache: true);
			this.SetImages(imageMain, imageShadow, pinOffset);
		}

		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) {
			// Hit testing is delegated to the content image at the same point, falling back to the
			// default test for other content.
			if (this.Content is ClickableImage image) {
				return VisualTreeHelper.HitTest(image, hitTestParameters.HitPoint);
			}
			return base.HitTestCore(hitTestParameters);
		}

		protected override void OnRender(DrawingContext drawingContext) {
			if (this.mShadowImage != null) {
				// The shadow is drawn at its natural size from the top-left corner, and child
				// visuals render over this drawing.
				var rect = new Rect(0.0, 0.0, this.mShadowImage.Width, this.mShadowImage.Height);

				drawingContext.DrawImage(this.mShadowImage, rect);
			}
			base.OnRender(drawingContext);
		}
	}
}
