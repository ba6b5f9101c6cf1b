// Stand-in for Microsoft.Windows.Controls.IntegerUpDown of the Extended WPF Toolkit (assembly
// WPFToolkit.Extended): a numeric up/down box, a text box with an up and a down button.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Microsoft.Windows.Controls
{
    public class IntegerUpDown : ContentControl
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(int), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(int.MinValue, OnMinimumChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(int), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(int.MaxValue, OnMaximumChanged, CoerceMaximum));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, OnValueChanged, CoerceValueInRange));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>),
            typeof(IntegerUpDown));

        private readonly TextBox _textBox;

        public IntegerUpDown()
        {
            _textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
            _textBox.KeyDown += TextBox_KeyDown;
            _textBox.LostKeyboardFocus += (s, e) => CommitText();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            Grid.SetRowSpan(_textBox, 2);
            grid.Children.Add(_textBox);
            grid.Children.Add(CreateButton("\u25B2", 0, 1));
            grid.Children.Add(CreateButton("\u25BC", 1, -1));
            Content = grid;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            IsTabStop = false;
        }

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// The number shown, kept within Minimum..Maximum; null while the box is empty.
        /// </summary>
        public int? Value
        {
            get { return (int?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Raised on every change of Value, with the old and the new value.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private RepeatButton CreateButton(string glyph, int row, int step)
        {
            var button = new RepeatButton
            {
                Content = new TextBlock { Text = glyph, FontSize = 6 },
                Focusable = false,
                Padding = new Thickness(3, 0, 3, 0)
            };
            button.Click += (s, e) => Step(step);
            Grid.SetRow(button, row);
            Grid.SetColumn(button, 1);
            return button;
        }

        private void Step(int step)
        {
            CommitText();
            int current = Value ?? Clamp(0);
            if ((step > 0 && current < Maximum) || (step < 0 && current > Minimum))
            {
                // Each press steps by exactly 1 in this stub; the toolkit's control steps by its
                // Increment property, which defaults to 1.
                Value = current + step;
            }
        }

        private int Clamp(int value)
        {
            return Math.Max(Minimum, Math.Min(Maximum, value));
        }

        /// <summary>
        /// Takes the typed text as the value; text that is no number gives way to the value shown
        /// before.
        /// </summary>
        private void CommitText()
        {
            int typed;
            // Empty or blank text fails this parse, so clearing the box leaves Value unchanged and
            // puts the old number back; the toolkit's control sets Value to null for empty text.
            if (int.TryParse(_textBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out typed))
            {
                Value = typed;
            }
            ShowValue();
        }

        private void ShowValue()
        {
            int? value = Value;
            _textBox.Text = value.HasValue ? value.Value.ToString(CultureInfo.CurrentCulture) : "";
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled here; the toolkit's control also steps the value with the Up
            // and Down arrow keys.
            if (e.Key == Key.Enter)
            {
                CommitText();
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Focus given to the box itself goes on to its text.
            if (e.NewFocus == this)
            {
                _textBox.Focus();
                _textBox.SelectAll();
            }
        }

        private static void OnMinimumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(MaximumProperty);
            d.CoerceValue(ValueProperty);
        }

        private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static object CoerceMaximum(DependencyObject d, object value)
        {
            return Math.Max(((IntegerUpDown)d).Minimum, (int)value);
        }

        private static object CoerceValueInRange(DependencyObject d, object value)
        {
            int? v = (int?)value;
            return v.HasValue ? ((IntegerUpDown)d).Clamp(v.Value) : v;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (IntegerUpDown)d;
            box.ShowValue();
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }
    }
}
