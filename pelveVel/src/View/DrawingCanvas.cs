using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace pelveVel.View
{
    /// <summary>
    /// Canvas provides faster rendering ability than using GMap.NET to print shapes
    /// on map, because it directly draws the hosted visuals on its own surface.
    /// </summary>
    internal class DrawingCanvas : Canvas
    {
        private const bool DRAW_GEOMETRY_ENABLED = true;

        private List<Visual> mVisuals = new List<Visual>();
        

        public DrawingCanvas()
        {
            this.Background = Brushes.Transparent;
            this.SnapsToDevicePixels = true;
            this.UseLayoutRounding = true;

            // The default EdgeMode is Aliased and will pixelate when Line Width is 1 or 3
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);   
        }

        protected override int VisualChildrenCount
        {
            get { return mVisuals.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return mVisuals[index];
        }

        /// <summary>
        /// Add line visual to canvas width position.
        /// </summary>
        /// <param name="visual"></param>
        public void AddVisual(Visual visual)
        {
            // Retain references so they aren't garbage collected.
            mVisuals.Add(visual);

            this.AddVisualChild(visual);
            this.AddLogicalChild(visual);    // Invokes MeasureOverride, ArrangeOverride
        }

        public void RemoveVisual(Visual visual)
        {
            mVisuals.Remove(visual);
            this.RemoveVisualChild(visual);
            this.RemoveLogicalChild(visual);
        }

        public DrawingVisual GetVisual(Point point)
        {
            // Retrieve the coordinates of the mouse position.

            // Perform the hit test against a given portion of the visual object tree.
            HitTestResult result = VisualTreeHelper.HitTest(this, point);

            // Perform action on hit visual object.
            return result?.VisualHit as DrawingVisual;
        }

        public void UpdateVisual(VisualPolyline visual, int mapZoomLevel, bool bitmapCached, bool reset = false)
        {
            // Reset all visuals
            if (reset && mVisuals.Count() != 0)
            {
                this.CacheMode = null;

                Array.ForEach(mVisuals.ToArray(), v => RemoveVisual(v));
            }

            // Use Cache Mode can improve rendering performance effectively
            if (bitmapCached)
            {
                if (this.CacheMode == null)
                    this.CacheMode = new BitmapCache
                    {
                        RenderAtScale = 1.0,        // increase the resolution for scale
                        SnapsToDevicePixels = true, // set to true on improved the coordination of snapping GDI point
                        EnableClearType = false
                    };
            }
            else
            {
                this.CacheMode = null;
            }

            if (!mVisuals.Contains(visual))
            {
                AddVisual(visual);
            }
            bool useGeometry = mapZoomLevel < 19;
            visual.UpdateVisual(useGeometry);
        }
    }
}
