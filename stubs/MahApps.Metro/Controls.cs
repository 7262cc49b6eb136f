// Stand-in for the MahApps.Metro package (not served here): the window, tab, toggle switch, progress ring,
// text box helper and time picker that SOLRITRA VPN's windows use, built on the plain WPF controls.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

[assembly: System.Windows.Markup.XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A plain window
    /// </summary>
    public class MetroWindow : Window
    {
    }

    /// <summary>
    /// A plain tab control
    /// </summary>
    public class MetroAnimatedTabControl : TabControl
    {
    }

    /// <summary>
    /// A plain tab item
    /// </summary>
    public class MetroTabItem : TabItem
    {
    }

    /// <summary>
    /// A switch the user turns on and off with a click; Toggled is raised on every change of IsOn, from a click or from code
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitch)d).OnIsOnChanged()));

        public static readonly RoutedEvent ToggledEvent = EventManager.RegisterRoutedEvent(nameof(Toggled), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ToggleSwitch));

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        public event RoutedEventHandler Toggled
        {
            add { AddHandler(ToggledEvent, value); }
            remove { RemoveHandler(ToggledEvent, value); }
        }

        /// <summary>
        /// Text shown beside the switch
        /// </summary>
        public object Header
        {
            get { return Content; }
            set { Content = value; }
        }

        /// <summary>
        /// Side of the switch the header stands on
        /// </summary>
        public FlowDirection ContentDirection
        {
            get { return FlowDirection; }
            set { FlowDirection = value; }
        }

        // a click turns the switch over
        protected override void OnToggle()
        {
            IsOn = !IsOn;
        }

        private void OnIsOnChanged()
        {
            IsChecked = IsOn;
            RaiseEvent(new RoutedEventArgs(ToggledEvent, this));
        }
    }

    /// <summary>
    /// A busy indicator, running while IsActive
    /// </summary>
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(true, (d, e) => ((ProgressRing)d).IsIndeterminate = (bool)e.NewValue));

        public ProgressRing()
        {
            IsIndeterminate = true;
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
    }

    /// <summary>
    /// Attached text box behaviours: a watermark shown while the text is empty, and a button that clears the text
    /// </summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached("Watermark", typeof(string), typeof(TextBoxHelper),
            new PropertyMetadata(string.Empty, (d, e) => AttachWatermark((TextBox)d)));

        public static readonly DependencyProperty ClearTextButtonProperty = DependencyProperty.RegisterAttached("ClearTextButton", typeof(bool), typeof(TextBoxHelper),
            new PropertyMetadata(false, (d, e) => UpdateClearTextButton((TextBox)d)));

        public static string GetWatermark(DependencyObject obj)
        {
            return (string)obj.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject obj, string value)
        {
            obj.SetValue(WatermarkProperty, value);
        }

        public static bool GetClearTextButton(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClearTextButtonProperty);
        }

        public static void SetClearTextButton(DependencyObject obj, bool value)
        {
            obj.SetValue(ClearTextButtonProperty, value);
        }

        private static void AttachWatermark(TextBox textBox)
        {
            textBox.TextChanged -= ShowWatermark;
            textBox.TextChanged += ShowWatermark;
            ShowWatermark(textBox, null);
        }

        // the watermark is the background of the empty text box
        private static void ShowWatermark(object sender, TextChangedEventArgs? e)
        {
            TextBox textBox = (TextBox)sender;
            if (textBox.Text.Length > 0)
            {
                textBox.ClearValue(Control.BackgroundProperty);
                return;
            }
            TextBlock watermark = new TextBlock { Text = GetWatermark(textBox), Foreground = Brushes.Gray, Margin = new Thickness(3, 1, 0, 0) };
            textBox.Background = new VisualBrush(watermark) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
        }

        private static void UpdateClearTextButton(TextBox textBox)
        {
            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null)
            {
                return;
            }
            foreach (Adorner adorner in layer.GetAdorners(textBox) ?? Array.Empty<Adorner>())
            {
                if (adorner is ClearTextButtonAdorner)
                {
                    layer.Remove(adorner);
                }
            }
            if (GetClearTextButton(textBox))
            {
                layer.Add(new ClearTextButtonAdorner(textBox));
            }
        }

        /// <summary>
        /// A small button over the right end of the text box that clears it
        /// </summary>
        private class ClearTextButtonAdorner : Adorner
        {
            private readonly Button _button;

            public ClearTextButtonAdorner(TextBox textBox) : base(textBox)
            {
                _button = new Button { Content = "\u2715", Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Focusable = false };
                _button.Click += (sender, e) => textBox.Clear();
                AddVisualChild(_button);
            }

            protected override int VisualChildrenCount
            {
                get { return 1; }
            }

            protected override Visual GetVisualChild(int index)
            {
                return _button;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                double side = AdornedElement.RenderSize.Height;
                _button.Arrange(new Rect(AdornedElement.RenderSize.Width - side, 0, side, side));
                return finalSize;
            }
        }
    }

    /// <summary>
    /// A time of day the user types as hh:mm; SelectedDateTime holds it on DateTime.MinValue, or null when the text is not a time
    /// </summary>
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedDateTimeProperty = DependencyProperty.Register(nameof(SelectedDateTime), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((TimePicker)d).ShowTime()));

        public DateTime? SelectedDateTime
        {
            get { return (DateTime?)GetValue(SelectedDateTimeProperty); }
            set { SetValue(SelectedDateTimeProperty, value); }
        }

        private void ShowTime()
        {
            if (SelectedDateTime.HasValue)
            {
                Text = SelectedDateTime.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (TimeSpan.TryParseExact(Text.Trim(), @"h\:mm", CultureInfo.InvariantCulture, out TimeSpan time))
            {
                SetCurrentValue(SelectedDateTimeProperty, DateTime.MinValue + time);
            }
            else
            {
                SetCurrentValue(SelectedDateTimeProperty, null);
            }
        }
    }
}
