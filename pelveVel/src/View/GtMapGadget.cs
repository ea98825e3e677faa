/*
 * Base class for map markers. It tracks membership in a GMapControl's marker list, forwards mouse
 * events from its Shape to public events, and manages an optional popup element. The constructor
 * listens to its own PropertyChanged: setting Shape hooks the mouse handlers, and a change in the
 * local pixel position refreshes the popup. AddToMap adds the marker and then runs OnAddedToMap,
 * which builds the popup through the OnCreateTooltip hook and subscribes to zoom and unit-change
 * events. RemoveFromMap and Dispose undo these steps.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using GMap.NET;
using GMap.NET.WindowsPresentation;

namespace pelveVel.View;

/// <summary>
/// GtMapGadget是在地图上显示的小工具的基类（也继承了GMapMarker, 坐标自动更新, 所以地图上任何有坐标的东西都可以从这里派生）.
/// <para/>它给派生类提供了：
///  1) 坐标转换: ToLocalPoint()
///  2) 本地坐标变化时更新提示: LocalPositionX和LocalPositionY
///  3) 处理鼠标事件并转发到回调函数
/// </summary>

public class GtMapGadget : GMapMarker, IDisposable
{
	#region properties for caller

	/// <summary>
	/// Z-Order of Route
	/// </summary>
	public const int Z_ORDER_ROUTES = 10;

	/// <summary>
	/// Z-Order of Focused Marker
	/// </summary>
	public const int Z_ORDER_FOCUSED = 20;

	/// <summary>
	/// Z-Order of Markers & Tooltips
	/// </summary>
	public const int Z_ORDER_MARKS = 50;

	/// <summary>
	/// Z-Order of Meter
	/// </summary>
	public const int Z_ORDER_METER = 10050;

	/// <summary>
	/// Z-Order of Tooltip
	/// </summary>
	public const int Z_ORDER_TOOLTIP = 0xfffd;

	/// <summary>
	/// Z-Order of Cursors
	/// </summary>
	public const int Z_ORDER_CURSOR = 0xfffe;

	/// <summary>
	/// Z-Order of above all
	/// </summary>
	public const int Z_ORDER_TOP = 0xffff;

	/// <summary>
	/// 是否已经加入到地图
	/// </summary>
	public bool IsAdded
	{
		get => mIsAdded;
		private set
		{
			// Raises PropertyChanged only on a real change.
			if (mIsAdded != value)
			{
				mIsAdded = value;
				OnPropertyChanged();
			}
		}
	}

	/// <summary>
	/// (get/set) 是否可用
	/// </summary>
	public bool IsEnabled
	{
		get => mIsEnabled;
		set
		{
			if (mIsEnabled != value)
			{
				mIsEnabled = value;
				OnPropertyChanged();
			}
		}
	}

	#endregion

	#region Field & Props

	/// <summary>
	/// GtMapMarker's copying constructor sets this to the marker it copies.
	/// </summary>
	internal GtMapGadget RelatedGadget { get; set; }

	private bool mIsDisposed;
	private bool mIsEnabled = true;
	private bool mIsAdded = false;

	// Tooltip
	private UIElement mPopupObject;

	#endregion

	#region MouseEvent/Handler

	public event EventHandler<MouseEventArgs> OnMouseMove;
	public event EventHandler<MouseButtonEventArgs> OnMouseLeftButtonDown;
	public event EventHandler<MouseButtonEventArgs> OnMouseLeftButtonUp;
	public event EventHandler<MouseButtonEventArgs> OnMouseRightButtonDown;
	public event EventHandler<MouseButtonEventArgs> OnMouseRightButtonUp;
	public event EventHandler<MouseButtonEventArgs> OnEventContextMenu;

	#endregion

	/// <summary>
	/// Starts at PointLatLng.Empty; the caller sets Position later.
	/// </summary>
	internal GtMapGadget() : this(PointLatLng.Empty)
	{ }

	protected GtMapGadget(PointLatLng position) : base(position)
	{
		// Routes every property change to OnEventPropertyChanged; this is how assigning Shape
		// wires the mouse handlers.
		base.PropertyChanged += Gadget_OnPropertyChanged;
	}

	#region Protected Methods Help

	/// <summary>
	/// 方便事件处理: 由事件参数计算出PointLatLng和相对于当前Marker的偏移值(注意: 不同于地图的绝对像素位置)
	/// </summary>
	/// <param name="e">触发的事件</param>
	/// <param name="point">返回相对当前当前Marker的偏移值(注意: 不同于地图的绝对像素位置)</param>
	/// <returns></returns>
	protected PointLatLng GetPositionAndLocalPoint(MouseEventArgs e, out Point point)
	{
		// Returns the cursor's lat/lng and its pixel offset from this marker. For example, a
		// cursor at (120,80) and a marker at (100,50) give the offset (20,30). Cursor pixels are
		// truncated to int before conversion.
		var posi = e.GetPosition(Map);                          // global
		var posi_latlng = Map.FromLocalToLatLng((int)posi.X, (int)posi.Y);
		var local = Map.FromLatLngToLocal(Position);            // global
		point = new Point(posi.X - local.X, posi.Y - local.Y);  // local
		return posi_latlng;
	}

	/// <summary>
	/// 给定一个经纬度值转换为相对于当前Marker的偏移值. 主要用在派生类中实现绘图功能. 
	/// (参见：GtMapMeter.OnMapPositionChanged())
	/// </summary>
	/// <param name="position">要转换的地图坐标</param>
	/// <param name="map">指定地图的实例. Null表示当前地图</param>
	/// <returns>返回相对于当前Marker的偏移值</returns>
	protected Point ToLocalPoint(PointLatLng position, GMapControl map = null)
	{
		// With map null the marker's own Map is used, so the marker must be on a map.
		var gMap = map ?? Map;
		var loc1 = gMap.FromLatLngToLocal(position);
		var loc0 = gMap.FromLatLngToLocal(Position);
		return new Point(loc1.X - loc0.X, loc1.Y - loc0.Y);
	}

	/// <summary>
	/// CallerMemberName fills in the calling property's name, so setters can call
	/// OnPropertyChanged() with no argument.
	/// </summary>
	protected new void OnPropertyChanged([CallerMemberName] string name = "")
	{
		base.OnPropertyChanged(name);
	}

	#endregion

	#region Gaget/Shape Property Handler

	private void Gadget_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		OnEventPropertyChanged(e.PropertyName);
	}

	protected virtual void OnEventPropertyChanged(string name)
	{
		switch (name)
		{
			case nameof(Shape):
				// Handlers are attached only when the new Shape is not null.
				if (Shape is { } shape)
				{
					shape.MouseEnter += Shape_OnMouseEnter;
					shape.MouseLeave += Shape_OnMouseLeave;
					shape.MouseMove += Shape_OnMouseMove;
					shape.MouseLeftButtonDown += Shape_OnMouseLButtonDown;
					shape.MouseLeftButtonUp += Shape_OnMouseLButtonUp;
					shape.MouseRightButtonDown += Shape_OnMouseRButtonDown;
					shape.MouseRightButtonUp += Shape_OnMouseRButtonUp;
				}

				break;

			case nameof(LocalPositionX):
			case nameof(LocalPositionY):
				InvalidateTooltip();
				break;
		}
	}

	#endregion

	#region IGMapMarker & Tooltip

	/// <summary>
	/// Return true iff the Gadget is a part of marker of the GMap.
	/// </summary>
	public bool IsAddedOn(GMapControl gMap)
	{
		return gMap.Markers.Contains(this);
	}

	/// <summary>
	/// Setting Gadget to container of MapMarker.
	/// </summary>
	/// <param name="gMap">Container MapMarker.</param>
	public virtual void AddToMap(GMapControl gMap)
	{
		// An early return prevents duplicate entries and a second OnAddedToMap run.
		if (IsAddedOn(gMap)) return;

		IsAdded = true;
		gMap.Markers.Add(this);
		OnAddedToMap();
	}

	/// <summary>
	/// Remove Gadget from it's container.
	/// </summary>
	public virtual void RemoveFromMap()
	{
		// Does nothing when the marker has no Map or is not in its marker list.
		if (Map == null || !IsAddedOn(Map)) return;

		IsAdded = false;
		Map.Markers.Remove(this);
		OnRemovedFromMap();
	}

	/// <summary>
	/// 触发更新提示文字
	/// </summary>
	public virtual void InvalidateTooltip()
	{
		if (mPopupObject is { } popupObj)
		{
			OnUpdateTooltip(popupObj);
			popupObj.InvalidateVisual();
		}
	}

	protected virtual void OnAddedToMap()
	{
		// The hook decides whether the popup becomes the shape's WPF ToolTip (asToolTip true) or
		// is shown by the derived class itself.
		mPopupObject = OnCreateTooltip(out var asToolTip);
		if (mPopupObject is { } popup && asToolTip)
		{
			if (Shape is FrameworkElement shapeElem)
				shapeElem.ToolTip = popup;
		}
		Map.OnMapZoomChanged += OnMapZoomLevelChanged;

		// The unit-change subscription lets OnAppMetricUnitChanged reformat the popup text.
		App.Current.AppSettingProfile.OnMetricUnitChanged += OnAppMetricUnitChanged;
	}

	protected virtual void OnRemovedFromMap()
	{
		if (mPopupObject != null)
		{
			// Clears the shape's ToolTip only if it is still this popup, then disposes the popup
			// if it supports disposal.
			if (Shape is FrameworkElement shapeElem && shapeElem.ToolTip == mPopupObject)
				shapeElem.ToolTip = null;
			(mPopupObject as IDisposable)?.Dispose();
			mPopupObject = null;
		}

		Map.OnMapZoomChanged -= OnMapZoomLevelChanged;

		// App.Current is checked for null before unsubscribing.
		if (App.Current != null)
		{
			App.Current.AppSettingProfile.OnMetricUnitChanged -= OnAppMetricUnitChanged;
		}
	}

	/// <summary>
	/// The default creates no popup.
	/// </summary>
	protected virtual UIElement OnCreateTooltip(out bool asTooltip)
	{
		asTooltip = true;
		return null;
	}

	protected virtual void OnUpdateTooltip(UIElement uiElement)
	{ }

	protected virtual void OnMapZoomLevelChanged()
	{ }

	protected virtual void OnAppMetricUnitChanged(object sender, EventArgs e)
	{
		if (mPopupObject != null)
			OnUpdateTooltip(mPopupObject);
	}

	#endregion

	#region Shape Event Handler

	protected virtual void Shape_OnMouseEnter(object sender, MouseEventArgs e)
	{
		// Lifts a hovered gadget above its peers; for example Z_ORDER_MARKS 50 becomes 10050 and
		// returns to 50 on leave. Enter and leave must stay paired.
		ZIndex += 10000;
	}

	protected virtual void Shape_OnMouseLeave(object sender, MouseEventArgs e)
	{
		ZIndex -= 10000;
	}

	protected virtual void Shape_OnMouseMove(object sender, MouseEventArgs e)
	{
		OnMouseMove?.Invoke(this, e);
	}

	protected virtual void Shape_OnMouseLButtonDown(object sender, MouseButtonEventArgs e)
	{
		OnMouseLeftButtonDown?.Invoke(this, e);
	}

	protected virtual void Shape_OnMouseLButtonUp(object sender, MouseButtonEventArgs e)
	{
		OnMouseLeftButtonUp?.Invoke(this, e);
	}

	protected virtual void Shape_OnMouseRButtonDown(object sender, MouseButtonEventArgs e)
	{
		// The context-menu event fires before the right-button-down event.
		OnEventContextMenu?.Invoke(this, e);
		OnMouseRightButtonDown?.Invoke(this, e);
	}

	protected virtual void Shape_OnMouseRButtonUp(object sender, MouseButtonEventArgs e)
	{
		OnMouseRightButtonUp?.Invoke(this, e);
	}

	#endregion

	#region Dispose

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Repeat calls do nothing. Managed cleanup runs only when disposing is true.
		if (!mIsDisposed)
		{
			if (disposing)
			{
				// Removing from the map first lets OnRemovedFromMap drop the zoom and unit
				// subscriptions.
				if (IsAdded)
					RemoveFromMap();

				base.PropertyChanged -= Gadget_OnPropertyChanged;
				if (base.Shape is { } shape)
				{
					shape.MouseEnter -= Shape_OnMouseEnter;
					shape.MouseLeave -= Shape_OnMouseLeave;
					shape.MouseMove -= Shape_OnMouseMove;
					shape.MouseLeftButtonDown -= Shape_OnMouseLButtonDown;
					shape.MouseLeftButtonUp -= Shape_OnMouseLButtonUp;
					shape.MouseRightButtonDown -= Shape_OnMouseRButtonDown;
					shape.MouseRightButtonUp -= Shape_OnMouseRButtonUp;
				}
				Clear();
			}

			mIsDisposed = true;
		}
	}

	#endregion
}
