/*
 * Shows a map tooltip that opens and collapses through IsOpen and closes itself five seconds after
 * opening unless pinned. Opening, construction and pin toggling all go through
 * OnPinnedStateChanged, which swaps the pin icon and starts or stops a DispatcherTimer created on
 * first use. The timer's tick closes the tooltip. Dispose detaches and discards the timer and the
 * marker reference.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace pelveVel.View {
	public partial class GtMapTooltipShap : UserControl, IDisposable {
		public static readonly DependencyProperty IsOpenProperty;
		public static readonly DependencyProperty TitleTextProperty;
		public static readonly DependencyProperty TitleVisibilityProperty;
		public static readonly DependencyProperty ContentTextProperty;
		private const int SHOW_DURATION_SECONDS = 5;
		/// <summary>
		/// The field is nullable so that the first IsPinned assignment always counts as a change
		/// and sets the icon and timer.
		/// </summary>
		private bool? mIsPinned;
		private DispatcherTimer mTimer;

		static GtMapTooltipShap() {
			IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(GtMapTooltipShap), new UIPropertyMetadata(false, OnIsOpenChanged));
			TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(GtMapTooltipShap), new UIPropertyMetadata(string.Empty));
			TitleVisibilityProperty = DependencyProperty.Register("TitleVisibility", typeof(Visibility), typeof(GtMapTooltipShap), new UIPropertyMetadata(Visibility.Collapsed));
			ContentTextProperty = DependencyProperty.Register("ContentText", typeof(string), typeof(GtMapTooltipShap), new UIPropertyMetadata(string.Empty));
		}

		public GtMapTooltipShap(GtMapTooltip marker, bool open, bool pined) {
			this.InitializeComponent();
			// Visibility is compared directly because assigning IsOpen its default of false raises
			// no change callback. If the XAML starts Visible and open is false, the explicit call
			// below collapses the control.
			var oldOpen = this.Visibility == Visibility.Visible;
			this.Marker = marker;
			this.IsOpen = open;
			this.IsPinned = pined;
			if (oldOpen != open) {
				OnIsOpenChanged(this, new DependencyPropertyChangedEventArgs(IsOpenProperty, oldOpen, open));
			}
		}

		public GtMapTooltip Marker { get; private set; }

		public bool IsOpen {
			get { return (bool)GetValue(IsOpenProperty); }
			set { SetValue(IsOpenProperty, value); }
		}

		public bool IsPinned {
			get { return mIsPinned == true; }
			set {
				if (mIsPinned != value) {
					mIsPinned = value;
					OnPinnedStateChanged();
				}
			}
		}

		public string TitleText {
			get { return (string)GetValue(TitleTextProperty); }
			set { SetValue(TitleTextProperty, value); }
		}

		public Visibility TitleVisibility {
			get { return (Visibility)GetValue(TitleVisibilityProperty); }
			set { SetValue(TitleVisibilityProperty, value); }
		}

		public string ContentText {
			get { return (string)GetValue(ContentTextProperty); }
			set { SetValue(ContentTextProperty, value); }
		}

		public bool IsTimerEnabled {
			get { return mTimer?.IsEnabled ?? false; }
			set {
				if (mTimer == null) {
					mTimer = new DispatcherTimer();
					mTimer.Tick += OnTimerExpired;
				}
				// Every enable request restarts the full five-second countdown, but only while the
				// tooltip is open and unpinned, and every other case stops the timer.
				if (value && IsOpen && !IsPinned) {
					mTimer.Stop();
					mTimer.Interval = TimeSpan.FromSeconds(SHOW_DURATION_SECONDS);
					mTimer.Start();
				} else {
					mTimer.Stop();
				}
			}
		}

		private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var map = (GtMapTooltipShap)d;
			if ((bool)e.NewValue) {
				map.Visibility = Visibility.Visible;
				// Reapplying the pin state here makes reopening an unpinned tooltip restart its
				// countdown.
				map.OnPinnedStateChanged();
			} else {
				map.Visibility = Visibility.Collapsed;
			}
		}

		private void OnPinnedStateChanged() {
			var pined = this.IsPinned;
			var iconFile = pined ? "pin.png" : "unpin.png";

			this.PinStateIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/" + iconFile));
			this.IsTimerEnabled = !pined;
		}

		private void OnClickPinButton(object sender, RoutedEventArgs e) {
			this.IsPinned = !this.IsPinned;
		}

		private void OnTimerExpired(object sender, EventArgs args) {
			this.IsOpen = false;
			this.IsTimerEnabled = false;
		}

		public void Dispose() {
			if (mTimer != null) {
				// Tick is detached before stopping. Setting IsTimerEnabled after Dispose would
				// create a new timer, because the setter builds one whenever the field is null.
				mTimer.Tick -= OnTimerExpired;
				mTimer.Stop();
				mTimer = null;
			}
			this.Marker = null;
		}
	}
}
