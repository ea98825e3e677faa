/*
 * Holds the display state of one rectangle cell bound in a WPF view: size, margins, fill, an
 * enabled flag, a mode and a tooltip description. Its auto-properties raise no change
 * notifications, so callers set values and then call InvokePropertyModify or InvokeToolTip to
 * refresh the bindings.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace pelveVel.ViewModel
{
    class FSRectangle : ViewModelBase
    {
        /// <summary>
        /// Both indexes start at -1 until a caller assigns them.
        /// </summary>
        public int brush_index = -1;
        public int interval_min = -1;
        public FSRectangle()
        {
            IsEnable = true;
        }

        public Rect my_rect;

        public int Index { get; set; }

        public string Description { get; set; }

        public RECT_MODE Selected { get; set; }

        public bool IsEnable { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public Thickness Margin { get; set; }

        public Thickness SelMargin { get; set; }

        private Brush _sel_border_brush = Brushes.Transparent;
        /// <summary>
        /// The stored brush is returned only while Selected is HAS_DATA or SELECTED; in any other
        /// mode the getter gives Transparent, so setting a brush alone does not make a border
        /// appear.
        /// </summary>
        public Brush SelBorderBrush
        {
            get
            {
                if (Selected == RECT_MODE.HAS_DATA ||
                    Selected == RECT_MODE.SELECTED)
                    return _sel_border_brush;
                return Brushes.Transparent;
            }
            set
            {
                _sel_border_brush = value;
            }
        }

        public Brush BorderBrush
        {
            get
            {
                if (Selected == RECT_MODE.HAS_DATA ||
                    Selected == RECT_MODE.SELECTED)
                    return Brushes.LightGray;
                return Brushes.Transparent;
            }
        }

        public Brush Fill { get; set; }

        public void InvokeToolTip()
        {
            InvokePropertyChanged("Description");
        }

        /// <summary>
        /// Selected has no notification of its own, so calling this after changing it makes both
        /// border getters re-evaluate.
        /// </summary>
        public void InvokePropertyModify()
        {
            InvokePropertyChanged("BorderBrush");
            InvokePropertyChanged("SelBorderBrush");
            InvokePropertyChanged("IsEnable");
            InvokePropertyChanged("Fill");
        }


    }

}
