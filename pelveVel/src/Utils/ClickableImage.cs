/*
 * Image whose hit testing counts only where the pixel under the pointer has alpha of at least 30,
 * so clicks on transparent parts reach whatever lies beneath.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace pelveVel.Utils {
	/// <summary>
	/// 알파채널이 30 이상일 때만 이벤트가 활성되는 Image
	/// </summary>
	public class ClickableImage : Image {
		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) {
			var bmpSource = (BitmapSource)Source;
			if (bmpSource.Format != PixelFormats.Bgra32)
				bmpSource = new FormatConvertedBitmap(bmpSource, PixelFormats.Bgra32, null, 0);
			// The hit point is scaled from display size to bitmap pixels and clamped to the last
			// pixel, e.g. 50 of 100 display units on a 200-pixel bitmap gives x 100.
			int x = (int) Math.Min((hitTestParameters.HitPoint.X / ActualWidth) * bmpSource.PixelWidth, bmpSource.PixelWidth - 1);
			int y =(int) Math.Min((hitTestParameters.HitPoint.Y / ActualHeight) * bmpSource.PixelHeight, bmpSource.PixelHeight - 1);
			var pixel = new byte[4];
			bmpSource.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
			// Converting to Bgra32 above makes byte 3 the alpha; returning null reports no hit.
			if (pixel[3] >= 30) {
				return new PointHitTestResult(this, hitTestParameters.HitPoint);
			}
			return null;
		}
	}
}
