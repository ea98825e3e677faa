/*
 * Extends the WPF slider with a value tooltip anchored at its thumb. After the template is
 * applied, it builds a tooltip holding a colour dot and a text, and UpdateToolTip fills both from
 * ValueConverter or from the formatted Value. Opening the tooltip through IsToolTipOpen also
 * starts a ten-second timer whose tick closes it again. A popup opened this way is placed against
 * the window rather than the thumb, so after a short delay UpdateToolTip nudges the popup offset;
 * this makes the custom placement callback run again and centre the tip beside the thumb. The
 * tooltip window is made non-topmost each time it opens.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using pelveVel.Utils;

namespace pelveVel.View
{
    internal class GtMapSlider : Slider
    {
        // Minimal conversion logic (Color, String) = convert(Double);
        // which can be specified in order to display info in a ToolTip.
        public Func<double, (Color color, string text)> ValueConverter { get; set; }

        public GtMapSlider() { }

        private Thumb mThumb;
        public Thumb Thumb
        {
            get
            {
                // Looked up once from the template and cached; it stays null, and is looked up
                // again on each read, until the applied template holds a Track named PART_Track.
                if (mThumb == null)
                {   // Slider.Thumb is not a public property, but can be accessed through the content.
                    Track track = Template.FindName("PART_Track", this) as Track;
                    mThumb = track?.Thumb;
                }
                return mThumb;
            }
        }

        /// <summary>
        /// Selects the side used by ToolTipPlacementCallback; None makes OnApplyTemplate skip
        /// building the tooltip, and makes the callback return no placement.
        /// </summary>
        public AutoToolTipPlacement ThumbToolTipPlacement { get; set; }

        private ToolTip mAutoToolTip;
        public ToolTip AutoToolTip
        {
            get
            {
                if (mAutoToolTip == null)
                {   // Slider._autoToolTip is not a public property.
                    // Reads the Slider's private tooltip field by reflection and caches the
                    // result; if the field is not found, mi is null and the property returns null.
                    FieldInfo mi = typeof(Slider).GetField("_autoToolTip", BindingFlags.NonPublic | BindingFlags.Instance);
                    mAutoToolTip = mi?.GetValue(this) as ToolTip;
                }
                return mAutoToolTip;
            }

            set
            {
                // Writes the same private field so the Slider itself uses the given instance, then
                // caches it locally.
                FieldInfo mi = typeof(Slider).GetField("_autoToolTip", BindingFlags.NonPublic | BindingFlags.Instance);
                mi?.SetValue(this, value);
                mAutoToolTip = value;
            }
        }

        // Alternative to AutoToolTip.
        private ToolTip mThumbToolTip;
        public ToolTip ThumbToolTip
        {
            get
            {
                if (mThumbToolTip == null)
                {
                    // Falls back to whatever tooltip the thumb already carries, as long as it is a
                    // ToolTip.
                    mThumbToolTip = Thumb?.ToolTip as ToolTip;
                }
                return mThumbToolTip;
            }

            set
            {
                // Reading Thumb makes the template lookup run, and the tooltip is attached to the
                // thumb found there, before the value is stored.
                var thumb = Thumb;
                if (thumb != null)
                {
                    thumb.ToolTip = value;
                }
                mThumbToolTip = value;
            }
        }

        // To make NonTopmostTooltip actually gets useful
        // an entirely process-wise dialog (such as a MAP control) must be set to non-topmost first,
        // and set topmost again when it loses focus, etc.
        // See GtMapFragment.MapInteractEnable();
        private void InitThumbToolTip()
        {
            // Placement is computed by ToolTipPlacementCallback relative to the thumb; the 5-pixel
            // vertical offset is also added to the window position in NonTopmostTooltip.OnOpened.
            var tip = new NonTopmostTooltip //A workaround, though.
            {
                Placement = PlacementMode.Custom,
                PlacementTarget = Thumb,
                CustomPopupPlacementCallback = ToolTipPlacementCallback,
                VerticalOffset = 5,
            };
            // UpdateToolTip finds the Ellipse and the TextBlock by type inside this panel, so the
            // content must stay a Panel holding one of each.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
            };
            panel.Children.Add(new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(Colors.Transparent),
            });
            panel.Children.Add(new TextBlock { Margin = new Thickness(6, 0, 0, 0) });
            tip.Content = panel;
            ThumbToolTip = tip;
            // Fills the text once with the tooltip closed, so it already has content before the
            // first show.
            UpdateToolTip(false);
        }

        public bool IsToolTipOpen
        {
            get => ThumbToolTip?.IsOpen ?? false;
            set
            {   // An extra internal AutoToolTipTimer turns to true for 5 seconds when pressed; we simply set it to false.
                if (ThumbToolTip is ToolTip tip)
                {
                    tip.IsOpen = value;
                    // Opening also arms the auto-close timer, and closing stops it; the timer only
                    // starts when the tooltip already reports open, so IsOpen must be set first.
                    IsToolTipTimerEnabled = value;
                }
            }
        }

        private DispatcherTimer mTimer;
        public bool IsToolTipTimerEnabled
        {
            get => mTimer?.IsEnabled ?? false;
            set
            {
                if (mTimer == null)
                {
                    mTimer = new DispatcherTimer();
                    mTimer.Tick += OnTimerExpired;
                }
                // Restarting resets the countdown, so each UpdateToolTip(true) call moves the
                // automatic close another ten seconds later.
                if (value && IsToolTipOpen)
                {
                    mTimer.Stop();
                    mTimer.Interval = TimeSpan.FromSeconds(10);
                    mTimer.Start();
                }
                else
                {
                    mTimer.Stop();
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (ThumbToolTipPlacement != AutoToolTipPlacement.None)
            {
                InitThumbToolTip();
            }
        }

        private void OnTimerExpired(object sender, EventArgs args)
        {
            // Works as a one-shot: the tooltip closes and the timer stops, and it will not tick
            // again until the tooltip is reopened.
            ThumbToolTip.IsOpen = false;
            IsToolTipTimerEnabled = false;
        }

        public void UpdateToolTip(bool show)
        {
            if (ThumbToolTip is ToolTip tip)
            {
                (Color color, string text) = GetToolTipText();

                // TextBlock can be accessed through a Panel.
                var oval = UiUtils.FindChild<Ellipse>((Panel)tip.Content);
                // Both lookups cast the content to Panel, so a ThumbToolTip whose content is
                // anything else throws here.
                var text_ = UiUtils.FindChild<TextBlock>((Panel)tip.Content);
                // Changes the colour of the brush created in InitThumbToolTip in place; a
                // transparent colour hides the dot.
                if (oval != null)
                {
                    (oval.Fill as SolidColorBrush).Color = color;
                }
                if (text_ != null)
                {
                    text_.Text = text;
                }

                // For ToolTip.IsOpen, the location is only relative to the toplevel windows,
                // NOT the Thumb PlacementTarget! To work around this,
                // we force the tooltip to move to its ideal location.
                IsToolTipOpen = show;
                // Only an opened tooltip is repositioned, and only after the delay in
                // RepositionToolTip.
                if (show)
                {
                    RepositionToolTip(tip, bAsync: true);
                }
            }
        }

        /// <summary>
        /// Does nothing while the tooltip is closed; defer=true waits the same 20 ms used after
        /// opening.
        /// </summary>
        public void RepositionToolTip(bool defer = false)
        {
            if (ThumbToolTip is ToolTip tip &&
                tip.IsOpen)
            {
                RepositionToolTip(tip, defer);
            }
        }

        private static async void RepositionToolTip(ToolTip tooltip, bool bAsync)
        {   // A workaround: `tip.IsOpen = true` causes an internal recalculation,
            // with its outcome still pending at this point;
            // thus we must defer the actual reposition a bit.
            if (bAsync)
            {
                await System.Threading.Tasks.Task.Delay(20);
            }

            if (tooltip.Parent is Popup popup)
            {
                // Changing HorizontalOffset makes the popup recompute its position and call
                // ToolTipPlacementCallback again; setting it back leaves the final offset
                // unchanged.
                double x = popup.HorizontalOffset;
                popup.HorizontalOffset = x + 1;
                popup.HorizontalOffset = x;
            }
        }

        private (Color, string) GetToolTipText()
        {
            if (ValueConverter != null)
            {
                return ValueConverter(Value);
            }
            // Clones the current culture's number format so that changing the precision does not
            // alter the shared instance; e.g. precision 2 and Value 1234.567 give "1,234.57" in an
            // en-US culture.
            var info = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
            info.NumberDecimalDigits = AutoToolTipPrecision;
            return (Colors.Transparent, Value.ToString("N", info));
        }

        /// <summary>
        /// Offsets are relative to the thumb's top-left corner; e.g. with a 11×18 thumb and a 60×20
        /// popup, horizontal TopLeft yields (−24.5, −20), centring the tip directly above the
        /// thumb.
        /// </summary>
        private CustomPopupPlacement[] ToolTipPlacementCallback(
            Size popupSize, Size targetSize, Point offset)
        {
            switch (ThumbToolTipPlacement)
            {
                case AutoToolTipPlacement.TopLeft:
                    if (Orientation == Orientation.Horizontal)  //above
                    {
                        return new[]
                        {
                            new CustomPopupPlacement(
                                new Point((targetSize.Width - popupSize.Width) * 0.5,
                                         -popupSize.Height - 0),
                                PopupPrimaryAxis.Horizontal)
                        };
                    }
                    else  //left
                    {
                        return new[]
                        {
                            new CustomPopupPlacement(
                                new Point(-popupSize.Width,
                                         (targetSize.Height - popupSize.Height) * 0.5),
                                PopupPrimaryAxis.Vertical)
                        };
                    }

                case AutoToolTipPlacement.BottomRight:
                    if (Orientation == Orientation.Horizontal)  //beneath
                    {
                        return new[]
                        {
                            new CustomPopupPlacement(
                                new Point((targetSize.Width - popupSize.Width) * 0.5,
                                         targetSize.Height),
                                PopupPrimaryAxis.Horizontal)
                        };
                    }
                    else  //right
                    {
                        return new[]
                        {
                            new CustomPopupPlacement(
                                new Point(targetSize.Width,
                                         (targetSize.Height - popupSize.Height) * 0.5),
                                PopupPrimaryAxis.Vertical)
                        };
                    }

                case AutoToolTipPlacement.None:
                default:
                    return new CustomPopupPlacement[0];
            }
        }

    } // GtMapSlider

    internal class NonTopmostTooltip : ToolTip
    {
        protected override void OnOpened(RoutedEventArgs e)
        {
            base.OnOpened(e);
            // The tooltip lives in its own popup window, whose handle is read from the
            // presentation source once it has opened.
            var source = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this);
            var handle = source.Handle;
            var rect = default(ObreLin.PInvokeWrap.Win32Api.Win32.RECT);
            if (ObreLin.PInvokeWrap.Win32Api.Win32.GetWindowRect(handle, ref rect))
            {
                int left = rect.Left + (int)HorizontalOffset,
                    top = rect.Top + (int)VerticalOffset,
                    width = rect.Right - rect.Left,
                    height = rect.Bottom - rect.Top;
                // Skips the move when the window reports a zero left or top edge, or a size that
                // is not positive.
                if (rect.Left == 0 || rect.Top == 0 || width <= 0 || height <= 0)
                {
                    return;
                }
                // Clears the topmost flag at the computed position while keeping the window's
                // size; SWP_NOACTIVATE leaves keyboard focus where it was.
                ObreLin.PInvokeWrap.Win32Api.Win32.SetWindowPos(handle, ObreLin.PInvokeWrap.Win32Api.Win32.HWND_NOTOPMOST,
                    left, top, width, height, ObreLin.PInvokeWrap.Win32Api.Win32.WindowPosFlags.SWP_NOACTIVATE);
            }
        }
    }

}
