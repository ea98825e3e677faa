/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * Something placed on the map: the control shows Shape with its top-left corner at the local pixel
 * of Position moved by Offset (LocalPositionX/Y), stacked by ZIndex.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace GMap.NET.WindowsPresentation
{
    public class GMapMarker : INotifyPropertyChanged
    {
        private UIElement mShape;
        private PointLatLng mPosition;
        private Point mOffset;
        private int mZIndex;
        private int mLocalPositionX;
        private int mLocalPositionY;

        public GMapMarker(PointLatLng pos)
        {
            mPosition = pos;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The control this marker was last added to; set when it enters GMapControl.Markers and
        /// kept after it leaves.
        /// </summary>
        public GMapControl Map { get; internal set; }

        public UIElement Shape
        {
            get => mShape;
            set
            {
                if (mShape != value)
                {
                    mShape = value;
                    OnPropertyChanged(nameof(Shape));
                    UpdateLocalPosition();
                }
            }
        }

        public PointLatLng Position
        {
            get => mPosition;
            set
            {
                if (mPosition != value || mPosition.IsEmpty != value.IsEmpty)
                {
                    mPosition = value;
                    UpdateLocalPosition();
                    OnPropertyChanged(nameof(Position));
                }
            }
        }

        /// <summary>Pixel offset of the shape's top-left corner from the local point of Position.</summary>
        public Point Offset
        {
            get => mOffset;
            set
            {
                if (mOffset != value)
                {
                    mOffset = value;
                    UpdateLocalPosition();
                    OnPropertyChanged(nameof(Offset));
                }
            }
        }

        public int ZIndex
        {
            get => mZIndex;
            set
            {
                if (mZIndex != value)
                {
                    mZIndex = value;
                    OnPropertyChanged(nameof(ZIndex));
                }
            }
        }

        public int LocalPositionX
        {
            get => mLocalPositionX;
            internal set
            {
                if (mLocalPositionX != value)
                {
                    mLocalPositionX = value;
                    OnPropertyChanged(nameof(LocalPositionX));
                }
            }
        }

        public int LocalPositionY
        {
            get => mLocalPositionY;
            internal set
            {
                if (mLocalPositionY != value)
                {
                    mLocalPositionY = value;
                    OnPropertyChanged(nameof(LocalPositionY));
                }
            }
        }

        /// <summary>Disposes the shape when it is disposable and drops it.</summary>
        public void Clear()
        {
            (mShape as IDisposable)?.Dispose();
            Shape = null;
        }

        internal void UpdateLocalPosition()
        {
            if (Map != null)
            {
                var local = Map.FromLatLngToLocal(mPosition);
                LocalPositionX = (int)(local.X + mOffset.X);
                LocalPositionY = (int)(local.Y + mOffset.Y);
            }
        }
    }
}
