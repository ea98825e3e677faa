/*
 * Implements a ToolTip whose look comes from a default style keyed to its own type. Title text,
 * content text, an icon source and three visibility switches are dependency properties that a
 * template can bind to. When the template is applied, the control looks up four named parts and
 * keeps references to them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace pelveVel.View {
	/// <summary>
	/// These attributes declare the named parts a replacement template is expected to supply, and
	/// OnApplyTemplate fetches them by the same names.
	/// </summary>
	[TemplatePart(Name = PART_TooltipTitle, Type = typeof(TextBlock))]
	[TemplatePart(Name = PART_TooltipContents, Type = typeof(TextBlock))]
	[TemplatePart(Name = PART_TooltipIcon, Type = typeof(Image))]
	[TemplatePart(Name = PART_TooltipCloseIcon, Type = typeof(Image))]
	public class BallonToolTip : ToolTip {
		/// <summary>
		/// All six are registered in the static constructor. The visibility properties default to
		/// Collapsed, so title, icon and close icon stay hidden until set to Visible, and the text
		/// properties default to an empty string.
		/// </summary>
		public static readonly DependencyProperty TitleTextProperty;
		public static readonly DependencyProperty TitleVisibilityProperty;
		public static readonly DependencyProperty ContentTextProperty;
		public static readonly DependencyProperty IconSourceProperty;
		public static readonly DependencyProperty IconVisibilityProperty;
		public static readonly DependencyProperty CloseIconVisibilityProperty;
		/// <summary>
		/// These part names are shared by the attributes above and the GetTemplateChild lookups, so
		/// renaming one side without the other loses the part.
		/// </summary>
		private const string PART_TooltipTitle = "PART_TooltipTitle";
		private const string PART_TooltipContents = "PART_TooltipContents";
		private const string PART_TooltipIcon = "PART_TooltipIcon";
		private const string PART_TooltipCloseIcon = "PART_TooltipCloseIcon";
		/// <summary>
		/// OnApplyTemplate fills these, and each stays null when the template has no part of that
		/// name or the part is not of the expected type.
		/// </summary>
		private TextBlock mTitleBlock;
		private TextBlock mContentsBlock;
		private Image mIconControl;
		private Image mCloseControl;

		static BallonToolTip() {
			TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(BallonToolTip), new UIPropertyMetadata(string.Empty));
			TitleVisibilityProperty = DependencyProperty.Register("TitleVisibility", typeof(Visibility), typeof(BallonToolTip), new UIPropertyMetadata(Visibility.Collapsed));
			ContentTextProperty = DependencyProperty.Register("ContentText", typeof(string), typeof(BallonToolTip), new UIPropertyMetadata(string.Empty));
			IconSourceProperty = DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(BallonToolTip), new UIPropertyMetadata(null));
			IconVisibilityProperty = DependencyProperty.Register("IconVisibility", typeof(Visibility), typeof(BallonToolTip), new UIPropertyMetadata(Visibility.Collapsed));
			CloseIconVisibilityProperty = DependencyProperty.Register("CloseIconVisibility", typeof(Visibility), typeof(BallonToolTip), new UIPropertyMetadata(Visibility.Collapsed));
			// The default style is looked up by this type rather than by ToolTip, so the control's
			// template comes from a style keyed to BallonToolTip.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(BallonToolTip), new FrameworkPropertyMetadata(typeof(BallonToolTip)));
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

		public ImageSource IconSource {
			get { return (ImageSource)GetValue(IconSourceProperty); }
			set { SetValue(IconSourceProperty, value); }
		}

		public Visibility IconVisibility {
			get { return (Visibility)GetValue(IconVisibilityProperty); }
			set { SetValue(IconVisibilityProperty, value); }
		}

		public Visibility CloseIconVisibility {
			get { return (Visibility)GetValue(CloseIconVisibilityProperty); }
			set { SetValue(CloseIconVisibilityProperty, value); }
		}

		public override void OnApplyTemplate() {
			// The base call runs first so the template's visual tree exists before the parts are
			// fetched, and `as` yields null instead of throwing on a type mismatch.
			base.OnApplyTemplate();

			this.mTitleBlock = this.GetTemplateChild(PART_TooltipTitle) as TextBlock;
			this.mContentsBlock = this.GetTemplateChild(PART_TooltipContents) as TextBlock;
			this.mIconControl = this.GetTemplateChild(PART_TooltipIcon) as Image;
			this.mCloseControl = this.GetTemplateChild(PART_TooltipCloseIcon) as Image;
		}
	}
}
