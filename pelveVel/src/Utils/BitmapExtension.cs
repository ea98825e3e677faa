/*
 * Converts colours and images between the WPF and System.Drawing types, and computes the region a
 * flood fill would cover. FloodFill copies the bitmap into a new one through GDI device contexts
 * and paints the connected area of the start pixel's colour with ExtFloodFill.
 * GetRegionForFloodFill runs FloodFill twice from the same point with white and with black. It
 * compares the two results pixel by pixel and collects every pixel that differs into a Region.
 */
using System;
using System.IO;
using System.Windows;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinDraw = System.Drawing;
using static ObreLin.PInvokeWrap.Win32Api.Win32;
using ObreLin.PInvokeWrap.Win32Api;
using System.Windows.Interop;

namespace pelveVel.Utils;

public static class BitmapExtension {
	// WPF & GDI with Alpha num
	public static uint ToArgb(this System.Windows.Media.Color color) {
		// Packs the channels as 0xAARRGGBB; for example A=255, R=16, G=32, B=48 gives 0xFF102030.
		return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
	}

	public static uint ToArgb(this System.Drawing.Color color) {
		return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
	}

	/// <summary>
	/// Yields 0x00BBGGRR with alpha dropped; for example R=16, G=32, B=48 gives 0x00302010, the
	/// layout GDI brush and fill calls take.
	/// </summary>
	private static uint COLORREF(this WinDraw.Color color) {
		// For GDI .NET Color and WPF do the same thing.
		// GDI+ Color in ARGB format, but GDI color in BGR format
		return ((uint)color.B << 16) | ((uint)color.G << 8) | color.R;
	}

	public static System.Drawing.Color ToGdiColor(this System.Windows.Media.Color color) {
		return WinDraw.Color.FromArgb(color.A, color.R, color.G, color.B);
	}

	public static System.Windows.Media.Color ToWpfColor(this System.Drawing.Color color) {
		return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
	}

	/// <summary>
	/// Convert a BitmapSource into a Bitmap
	/// </summary>
	/// <param name="bitmapImage"></param>
	/// <returns></returns>
	public static System.Drawing.Bitmap ToBitmap(this System.Windows.Media.Imaging.BitmapImage bitmapImage) {
		// Encodes the WPF image as BMP into memory, then rewinds so the Bitmap constructor reads
		// from the first byte.
		using var outStream = new MemoryStream();
		BitmapEncoder encoder = new BmpBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
		encoder.Save(outStream);
		outStream.Seek(0, SeekOrigin.Begin);
		return new System.Drawing.Bitmap(outStream);
	}

	/// <summary>
	/// Save a BitmapSource into a png file
	/// </summary>
	/// <param name="bitmapImage"></param>
	/// <returns></returns>
	public static void SaveBitmap(this System.Windows.Media.Imaging.BitmapImage bitmapImage, String filePath) {
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
		// FileMode.Create overwrites any existing file at filePath.
		using var fileStream = new FileStream(filePath, FileMode.Create);
		encoder.Save(fileStream);
	}

	/// <summary>
	/// Convert a Bitmap into a BitmapSource
	/// </summary>
	/// <param name="bitmap"></param>
	/// <returns></returns>
	public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(this System.Drawing.Bitmap bitmap) {
		// GetHbitmap creates a GDI handle that the caller must free; the finally deletes it even
		// when CreateBitmapSourceFromHBitmap throws. Int32Rect.Empty takes the whole bitmap.
		IntPtr hBitmap = bitmap.GetHbitmap();
		try {
			return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
				hBitmap,
				IntPtr.Zero,
				Int32Rect.Empty,
				System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()
			);
		} finally {
			DeleteObject(hBitmap);
		}
	}

	#region Flood Fill stuff

	public static WinDraw.Region GetRegionForFloodFill(this System.Drawing.Bitmap bmp, int x, int y) {
		// Pixels inside the filled area end up white in one copy and black in the other, while
		// pixels outside stay identical in both. Using two colours still catches the area when the
		// start pixel already has one of the fill colours.
		using var bmpFilled1 = bmp.FloodFill(x, y, System.Drawing.Color.White);
		using var bmpFilled2 = bmp.FloodFill(x, y, System.Drawing.Color.Black);
		Region region = null;
		for (int y0 = 0; y0 < bmp.Height; y0++) {
			bool bStart = false;
			int x0 = 0;
			// Scans each row for runs of differing pixels, with x0 holding the run start. With
			// Width 10 and pixels 3..5 differing, the run closes at x=6 as Rectangle(3,y,3,1). If
			// pixels 7..9 differ, it closes at the last column with width 9+1-7=3. The method
			// returns null when no pixel differs.
			for (int x0_0 = 0; x0_0 < bmp.Width; x0_0++) {
				WinDraw.Color c1 = bmpFilled1.GetPixel(x0_0, y0);
				WinDraw.Color c2 = bmpFilled2.GetPixel(x0_0, y0);
				bool bEquals = (c1 == c2);
				if (!bStart) {
					if (!bEquals) {
						x0 = x0_0;
						bStart = true;
					}
				}
				if (bStart) {
					if (bEquals || (x0_0 == (bmp.Width - 1))) {
						var rc = new Rectangle(x0, y0, (bEquals ? x0_0 : x0_0 + 1) - x0, 1);
						if (region == null) {
							region = new Region(rc);
						} else {
							region.Union(rc);
						}
						bStart = false;
					}
				}
			}
		}
		return region;
	}

	public static System.Drawing.Bitmap FloodFill(this System.Drawing.Bitmap bmp, int x, int y, WinDraw.Color color) {
		// ExtFloodFill with FLOODFILLSURFACE repaints the connected pixels that match this start
		// colour.
		uint colorReplaceTo = bmp.GetPixel(x, y).COLORREF();
		uint colorReplaceWith = color.COLORREF();
		var bmp2 = new System.Drawing.Bitmap(bmp.Width, bmp.Height);
		using (var g2 = Graphics.FromImage(bmp2)) {
			var hdc2 = g2.GetHdc();
			try {
				// Selects the source's HBITMAP into a memory DC and blits it with SRCCOPY, so bmp2
				// starts as a copy of bmp before the fill.
				using (var dcMem = new GdiDC(CreateCompatibleDC(hdc2))) {
					using (GdiObject.Select(bmp.GetHbitmap(), (IntPtr)dcMem)) {
						BitBlt(hdc2, 0, 0, bmp.Width, bmp.Height, (IntPtr)dcMem, 0, 0, TernaryRasterOperations.SRCCOPY);
					}
				}
				// The brush selected into hdc2 is what ExtFloodFill paints with.
				using (GdiObject.Select(CreateSolidBrush(colorReplaceWith), hdc2)) {
					// FLOODFILLSURFACE
					ExtFloodFill(hdc2, x, y, colorReplaceTo, 1u);
				}
			} finally {
				// The HDC must be released before bmp2 is used again; the finally ensures that
				// even if a GDI call throws. The caller owns the returned bitmap.
				g2.ReleaseHdc(hdc2);
			}
		}
		return bmp2;
	}

	#endregion
}
