using GMap.NET;
using ObreLin.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;


namespace pelveVel.View
{
    /// <summary>
    /// WPF: Visual hosts are ContainerVisual, Canvas and FrameworkElement
    /// https://docs.microsoft.com/en-us/dotnet/framework/wpf/graphics-multimedia/visual-layer-overview
    /// 
    /// </summary>
    internal class VisualPolyline : DrawingVisual
    {
        public Pen SolidStrokePen { get; set; } = null;
        public Pen DashStrokePen { get; set; } = null;
        public Pen PointStrokePen { get; set; } = null;

        /// <summary>Color used to draw. (SolidStrokePen and DashStrokePen uses the same color)</summary>
        public Color StrokeColor
        {
            get {
                var brush = SolidStrokePen?.Brush as SolidColorBrush;
                return brush != null ? brush.Color : Colors.Transparent;
            }
            set {
                var brush = SolidStrokePen?.Brush as SolidColorBrush;
                if (brush != null) {
                    // Creates a new pen and brush where the original one is frozen.
                    SolidStrokePen = WithColor(SolidStrokePen, value);
                    DashStrokePen = WithColor(DashStrokePen, value);
                    PointStrokePen = WithColor(PointStrokePen, value);
                }
            }
        }

        private static Pen WithColor(Pen pen, Color color)
        {
            if (!(pen?.Brush is SolidColorBrush brush)) return pen;
            if (!brush.IsFrozen) { brush.Color = color; return pen; }
            Pen copy = pen.Clone();
            ((SolidColorBrush)copy.Brush).Color = color;
            if (pen.IsFrozen) copy.Freeze();
            return copy;
        }

        /// <summary>Count of all points in segmented lines.</summary>
        public int PointCount => SegmentLines.Aggregate(0, (subtotal, segment) => subtotal + segment.Points.Length);

        /// <summary>
        /// GDI polyline, not Convert the GDI Point to WPF::Point manually.
        /// </summary>
        public IReadOnlyList<GtLine> SegmentLines { get; }

        /// <summary>
        /// Bounding box rect.
        /// </summary>
        public Rect Rect { get; internal set; }

        public VisualPolyline(IReadOnlyList<GtLine> lines, System.Windows.Media.Color color)
        {
            SegmentLines = lines;
            {
                this.SolidStrokePen = new Pen(new SolidColorBrush(color), 4);
                this.SolidStrokePen.Brush.Opacity = 0.7;
                this.SolidStrokePen.StartLineCap = PenLineCap.Round;
                this.SolidStrokePen.EndLineCap = PenLineCap.Round;
                this.SolidStrokePen.LineJoin = PenLineJoin.Round;
                this.SolidStrokePen.Freeze();
            }

            // In the mDashePen, use a round dash to dot the line. We'll need to start
            // the line segment in the middle of the dash to get the desired effect
            DashStyle dashStyle = new DashStyle(new double[] { 2, 2, 2, 2 }, 0);
            this.DashStrokePen = new Pen(new SolidColorBrush(color), 4);
            this.DashStrokePen.Brush.Opacity = 0.7;
            this.DashStrokePen.DashCap = System.Windows.Media.PenLineCap.Round;
            this.DashStrokePen.DashStyle = dashStyle;
            this.DashStrokePen.StartLineCap = PenLineCap.Round;
            this.DashStrokePen.EndLineCap = PenLineCap.Round;
            this.DashStrokePen.LineJoin = PenLineJoin.Bevel;
            DashStrokePen.Freeze();
            this.PointStrokePen = new Pen(new SolidColorBrush(color), 4);
            this.PointStrokePen.Brush.Opacity = 0.7;
            PointStrokePen.Freeze();
            // The default EdgeMode is Aliased and will pixelate when Line Width is 1 or 3
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        }


        public void UpdateVisual(bool bUsingGeometry) => DoUpdateVisual_1(bUsingGeometry);

        private void DoUpdateVisual_0(bool bUsingGeometry)
        {
            Geometry geo = null;
            // For persistent mode issue:
            // * The mSoloidPen cache bitmap has issue:
            //   https://stackoverflow.com/questions/35883945/weird-looking-dottedline-rendering-with-wpf
            Pen pen = SolidStrokePen;

            // Keep a reference to the DrawingContext received from RenderOpen().
            // I’ve done this to simplify this demonstration. You should be much
            // more careful with DrawingContext instances in a real application.
            DrawingContext ctxt = this.RenderOpen();
            try {
                if (geo != null) {
                    ctxt.DrawGeometry(null, pen, geo);
                } else {
                    foreach (GtLine segment in SegmentLines) {
                        GtVertex[] points = segment.Points;
                        for (int i = 0; i < points.Length - 1; i++) {
                            ctxt.DrawLine(pen, points[i].GdiPoint, points[i + 1].GdiPoint);
                        }
                    }
                }
            }
            finally {
                // Close the DrawingContext to persist changes to the DrawingVisual.
                ctxt?.Close();
            }
        }

        private void DoUpdateVisual_1(bool bUsingGeometry)
        {
            using (DrawingContext ctxt = this.RenderOpen())
            // Keep a reference to the DrawingContext received from RenderOpen().
            // I’ve done this to simplify this demonstration. You should be much
            // more careful with DrawingContext instances in a real application.
            {
                // MSDN: Persistent UI elements created with WPF's Drawing, "Ink" or Shape APIs, 
                // including DrawingVisual instances, are graphically rendered to a cached bitmap 
                // when BitmapCache is included in the CacheMode property.
                //
                // For persistent mode issue:
                // * The mSolidStrokePen cache bitmap has issue:
                //   https://stackoverflow.com/questions/35883945/weird-looking-dottedline-rendering-with-wpf


                foreach (GtLine segment in SegmentLines)
                {
                    GtLine.Compos linecompo = segment.ComposParts;

                    var lines = new[]{
                        (SolidStrokePen, linecompo.SolidLines),
                        (DashStrokePen, linecompo.DashLines)
                    };

                    // Draw Center Points of StepLine
                    // ...Points is used for StepLine
                    var centerPoints = linecompo.StepPoints;

                    foreach ((Pen stroke, IReadOnlyList<IReadOnlyList<Point>> segLine) in lines)
                    {
                        if (segLine?.Any() == true)
                        {
                            if (bUsingGeometry)
                            {
                                StreamGeometry geo = new StreamGeometry();
                                using (StreamGeometryContext ctx = geo.Open())
                                {
                                    foreach (var dline in segLine)
                                    {
                                        // https://stackoverflow.com/a/11244353/1500170
                                        // this defines a line-segment starting at dline[0] (open - and I am not filling the path)
                                        ctx.BeginFigure(dline[0], false, false);
                                        // ...and this makes the line-segment extend over the rest of the points
                                        ctx.PolyLineTo(dline.Skip(1).ToList(), true, true);
                                    }
                                }
                                geo.Freeze();

                                ctxt.DrawGeometry(null, stroke, geo);
                            }
                            else
                            {
                                // Don't use DrawPoints() since it's for rendering point datas, e.g.stock prices.
                                // In wpf, the GL doesn't provide a Canvas looklike *moveTo(x,y)* API, so we need to draw
                                // discrete lines with the GDI point list.

                                // this defines a line-segment starting at dline[0] (open - and I am not filling the path)
                                // and this makes the line-segment extend over the rest of the points
                                foreach (IReadOnlyList<Point> dline in segLine)
                                {
                                    int dLen = dline.Count();
                                    for (int i = 0; i < dLen - 1; i++)
                                    {
                                        ctxt.DrawLine(stroke, dline[i], dline[i + 1]);
                                    }
                                }
                            }
                        }
                    }

                    if (centerPoints != null)
                    {
                        // Centered Point
                        foreach (Point stepPoint in centerPoints)
                        {
                            ctxt.DrawEllipse(null, PointStrokePen, stepPoint, 4.0, 4.0);
                        }
                    }
                }

            } // ctxt.Dispose()
        }


    }
}
