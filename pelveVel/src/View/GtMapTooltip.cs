/*
 * Wraps a GtMapTooltipShap as a map gadget tied to an owner gadget. The open, pinned and timer
 * state lives in the shape, and these properties only read and write it. Writes are dropped while
 * the gadget is disabled. Opening adds the tooltip to the owner's map when it is not on it yet.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;

using GMap.NET;
using GMap.NET.WindowsPresentation;

using pelveVel.Model;
using System.Windows.Controls;
using pelveVel;
using ObreLin;
using Point = System.Windows.Point;
using ObreLin.Data;
using GMap.NET.Projections;
using System.Security.Policy;

namespace pelveVel.View
{
	public class GtMapTooltip : GtMapGadget
	{
		public GtMapGadget Owner { get; private set; }

		public bool IsOpen
		{
			get
			{ 
				return ((GtMapTooltipShap)Shape).IsOpen; 
			}
			// The tooltip is added to the owner's map even when disabled. After that, an open
			// request always writes and raises IsOpen, while a close writes only if the tooltip is
			// currently open.
			set
			{
				if (Owner.Map != null)
				{
					if (!this.IsAddedOn(Owner.Map))
						AddToMap(Owner.Map);
				}

				bool iState = IsOpen;
                if (IsEnabled)
                {
                    if (value || value != iState)
                    {
                        ((GtMapTooltipShap)Shape).IsOpen = value;
                        OnPropertyChanged("IsOpen");
                    }
                }
			}
		}

		public bool IsPinned
		{
			get
			{
				return ((GtMapTooltipShap)Shape).IsPinned;
			}
			// Unlike IsOpen, this raises IsPinned only on a real change.
			set
			{

				bool oldValue = ((GtMapTooltipShap)Shape).IsPinned;
				if (IsEnabled && oldValue != value)
				{
					((GtMapTooltipShap)Shape).IsPinned = value;
					OnPropertyChanged("IsPinned");
				}
			}
		}

		public bool IsTimerEnabled
		{
			get
			{
				return ((GtMapTooltipShap)Shape).IsTimerEnabled;
			}
			set
			{
				if (IsEnabled)
				{
					((GtMapTooltipShap)Shape).IsTimerEnabled = value;
				}

			}
		}


		public GtMapTooltip(GtMapGadget owner, bool open, bool pinned, PointLatLng point)
			: base(point)
		{
			// Owner and Shape are set before IsOpen because its setter reads Owner.Map and casts
			// Shape.
			GtMapTooltipShap markerShap = new GtMapTooltipShap(this, open, pinned);
			markerShap.DataContext = this;
			Owner = owner;
			Shape = markerShap;
			ZIndex = Z_ORDER_TOOLTIP;
			IsOpen = open;
		}


		protected override void OnEventPropertyChanged(string name)
		{
			base.OnEventPropertyChanged(name);

			switch(name)
			{
				case "IsOpen":
					OnIsOpenChanged();
					break;

				case "IsPinned":
					OnIsPinnedChanged();
					break;
			}
		}

		private void OnIsOpenChanged()
		{
		}

		private void OnIsPinnedChanged()
		{
		}

		protected override void Shape_OnMouseEnter(object sender, MouseEventArgs e)
		{
		}

		protected override void Shape_OnMouseLeave(object sender, MouseEventArgs e)
		{
		}
	}
}
