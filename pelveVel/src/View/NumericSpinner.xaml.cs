/*
 * Integer up/down control with Value, Step, Minimum and Maximum dependency properties. Values
 * assigned through the Value property are clamped by _modifyDataIfInvalid before SetCurrentValue
 * stores them, and every effective change raises ValueChanged from the metadata callback. The
 * template's up and down buttons, and the Up and Down keys, step Value by Step and stop at the
 * bounds. The text-box handlers reject non-digit input, re-clamp after edits and binding updates,
 * and refill an empty box with Minimum.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pelveVel.View
{
    public partial class NumericSpinner : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The default is 0. WPF calls the callback only when the effective value changes, with
        /// both old and new values in the args. Bindings and SetValue write the property directly
        /// and skip the clamping in the CLR setter, so the text-box handlers clamp again.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(NumericSpinner), new UIPropertyMetadata(0, (o, e) =>
            {
                (o as NumericSpinner).RaiseValueChangedEvent(e);
            }));

        public event EventHandler<DependencyPropertyChangedEventArgs> ValueChanged;

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set
            {
                value = _modifyDataIfInvalid(value);
                // SetCurrentValue keeps any binding on Value in place; a local SetValue would
                // replace it.
                SetCurrentValue(ValueProperty, value);
            }
        }

        void RaiseValueChangedEvent(DependencyPropertyChangedEventArgs e)
        {
            if (null != ValueChanged)
            {
                ValueChanged(this, e);
            }
        }

        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register("Step", typeof(int), typeof(NumericSpinner), new UIPropertyMetadata(1));

        public int Step
        {
            get { return (int)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(int), typeof(NumericSpinner), new UIPropertyMetadata(Int32.MaxValue));

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(int), typeof(NumericSpinner), new UIPropertyMetadata(Int32.MinValue));

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        /// Matches any run of characters that are not digits, so a minus sign or a decimal point is
        /// rejected as well.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex _regex = new System.Text.RegularExpressions.Regex("[^0-9]+");


        System.Windows.Controls.Primitives.RepeatButton _UpButton;
        System.Windows.Controls.Primitives.RepeatButton _DownButton;

        public NumericSpinner()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template must contain RepeatButtons named PART_UpButton and PART_DownButton,
            // because their Click events are subscribed next.
            _UpButton = this.Template.FindName("PART_UpButton", this) as System.Windows.Controls.Primitives.RepeatButton;
            _DownButton = this.Template.FindName("PART_DownButton", this) as System.Windows.Controls.Primitives.RepeatButton;

            _UpButton.Click += new RoutedEventHandler(btup_Click);
            _DownButton.Click += new RoutedEventHandler(btdown_Click);
        }

        private void btup_Click(object sender, RoutedEventArgs e)
        {
            // For example, with Value 8, Step 5 and Maximum 10, 8 + 5 = 13, which the setter
            // clamps to 10. Nothing happens once Value has reached Maximum.
            if(Value < Maximum)
            {
                Value += Step;

                if (Value > Maximum)
                {
                    Value = Maximum;
                }
            }
        }

        private void btdown_Click(object sender, RoutedEventArgs e)
        {
            // This mirrors the up step: with Value 2, Step 5 and Minimum 0, 2 − 5 = −3, which is
            // clamped to 0.
            if (Value > Minimum)
            {
                Value -= Step;

                if (Value < Minimum)
                {
                    Value = Minimum;
                }
            }

            ObreLin.Log.DebugFormat(App.LTAG, "btdown_Click() ... {0}", Value);
        }

        private void valueTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "PreviewTextInput()");
            ObreLin.Log.DebugFormat(App.LTAG, "             SENDER:    {0}", sender.ToString());
            ObreLin.Log.DebugFormat(App.LTAG, "             EVT_ARGS:  {0}", e.ToString());
            ObreLin.Log.DebugFormat(App.LTAG, "             ORG-VALUE: {0}", Value);
            ObreLin.Log.DebugFormat(App.LTAG, "             INPUT-CH:  {0}", e.Text);

            // Setting Handled drops the typed text whenever it contains a non-digit, so "7" gets
            // through but "a" or "-" does not.
            e.Handled = _regex.IsMatch(e.Text);
        }

        private void valueTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            ObreLin.Log.DebugFormat(App.LTAG, "PreviewKeyDown()");
            ObreLin.Log.DebugFormat(App.LTAG, "             SENDER:    {0}", sender.ToString());
            ObreLin.Log.DebugFormat(App.LTAG, "             EVT_ARGS:  {0}", e.ToString());
            ObreLin.Log.DebugFormat(App.LTAG, "             ORG-VALUE: {0}", Value);
            ObreLin.Log.DebugFormat(App.LTAG, "             TextBox-CH:{0}", textBox.Text);

            if (e.Key == Key.Up)
            {
                // The arrow keys reuse the button handlers, which ignore their event args, so null
                // is passed.
                btup_Click(sender, null);
            }
            else if (e.Key == Key.Down)
            {
                btdown_Click(sender, null);
            }
            else if (e.Key == Key.Space)
            {
                // Space is blocked here on its own, apart from the digit filter, so spaces cannot
                // be inserted.
                e.Handled = true;
            }
        }

        private void valueTextBox_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "SourceUpdated()");
            _checkDataIsValid(sender, e);
        }

        private void valueTextBox_BindingSourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "BindingSourceUpdated()");
            _checkDataIsValid(sender, e);
        }

        private void valueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            // Without text, an out-of-range Value is pulled to the nearer bound.
            Value = _modifyDataIfInvalid(Value, "");

            if (string.IsNullOrEmpty(textBox.Text))
            {
                // Clearing the box writes Minimum back. For example, with Minimum 1 the box shows
                // "1"; with the default Minimum it shows int.MinValue.
                textBox.Text = string.Format("{0}", Minimum);
            }
        }

        private void _checkDataIsValid(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            ObreLin.Log.DebugFormat(App.LTAG, "             SENDER:    {0}", sender.ToString());
            ObreLin.Log.DebugFormat(App.LTAG, "             EVT_ARGS:  {0}", e.ToString());
            ObreLin.Log.DebugFormat(App.LTAG, "             ORG-VALUE: {0}", textBox.Text);
            ObreLin.Log.DebugFormat(App.LTAG, "             NEW-VALUE: {0}", Value);

            // The box text is passed along, so an out-of-range Value is replaced by the parsed
            // text where possible.
            Value = _modifyDataIfInvalid(Value, textBox.Text);

            ObreLin.Log.DebugFormat(App.LTAG, "_checkDataIsValid() ... {0}", Value);
        }

        /// <summary>
        /// A value inside [Minimum, Maximum] is returned unchanged. Otherwise non-empty text is
        /// parsed with int.Parse, so it must be a valid int, and the parsed number is then clamped.
        /// For example, with range 0–100 and value 150, text "42" gives 42, text "250" gives 100,
        /// and no text gives 100.
        /// </summary>
        private int _modifyDataIfInvalid( int value, string text="")
        {
            if (value < Minimum || value > Maximum)
            {
                if (!string.IsNullOrEmpty(text))
                {
                    value = int.Parse(text);

                    if (value < Minimum || value > Maximum)
                    {
                        value = (value < Minimum) ? Minimum : Maximum;
                    }
                }
                else
                {
                    value = (value < Minimum) ? Minimum : Maximum;
                }
            }

            return value;
        }
    }
}
