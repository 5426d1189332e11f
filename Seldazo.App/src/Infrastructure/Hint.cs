/*
 * Attaches placeholder text to a TextBox by drawing it in the adorner layer, leaving the box's
 * template alone. Setting the attached property hooks the box's load, text, focus and visibility
 * events to Refresh. Refresh removes any existing hint adorner and adds a new one only while the
 * box is visible and empty. The adorner is not hit-testable, so clicks reach the box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Seldazo.Core.Localization;

namespace Seldazo.App.Infrastructure;

/// <summary>A placeholder shown over a text field while it's visible and blank.</summary>
public static class Hint
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Hint),
            new PropertyMetadata(null, OnChanged));

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        // Unsubscribing before subscribing keeps each handler attached once, even when the
        // property is set again.
        box.Loaded -= Refresh; box.Loaded += Refresh;
        box.TextChanged -= Refresh; box.TextChanged += Refresh;
        box.GotFocus -= Refresh; box.GotFocus += Refresh;
        box.LostFocus -= Refresh; box.LostFocus += Refresh;
        box.IsVisibleChanged -= OnVisibleChanged; box.IsVisibleChanged += OnVisibleChanged;

        // Mirror to ToolTip when the box has none of its own.
        if (string.IsNullOrEmpty(box.ToolTip as string)) box.ToolTip = e.NewValue;

        // A box that has already loaded will not raise Loaded again, so it is refreshed here.
        if (box.IsLoaded) Refresh(box, new RoutedEventArgs());
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Refresh(sender, new RoutedEventArgs());

    private static void Refresh(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box) return;
        var layer = AdornerLayer.GetAdornerLayer(box);
        // Without an adorner layer nothing can be drawn, so the hint waits for a later event.
        if (layer is null) return;

        // Removing every old hint first stops repeated refreshes from stacking copies. GetAdorners
        // returns null when there are none.
        foreach (var old in layer.GetAdorners(box)?.OfType<HintAdorner>().ToList() ?? new List<HintAdorner>())
            layer.Remove(old);

        if (box.IsVisible && string.IsNullOrEmpty(box.Text))
        {
            var text = GetText(box);
            if (!string.IsNullOrEmpty(text)) layer.Add(new HintAdorner(box, text));
        }
    }

    private sealed class HintAdorner : Adorner
    {
        private readonly TextBlock _hint;

        public HintAdorner(TextBox box, string text) : base(box)
        {
            IsHitTestVisible = false;
            _hint = new TextBlock
            {
                Text = text,
                FlowDirection = L.IsEnglish ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
                FontFamily = box.FontFamily,
                FontSize = Math.Max(11, box.FontSize - 1),
                Foreground = new SolidColorBrush(Color.FromRgb(154, 165, 176)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false
            };
            AddVisualChild(_hint);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _hint;

        protected override Size MeasureOverride(Size constraint)
        {
            var size = ((FrameworkElement)AdornedElement).RenderSize;
            // Measures the hint 20 px narrower than the box to leave 10 px margins. A box under 20
            // px wide gives zero width.
            _hint.Measure(new Size(Math.Max(0, size.Width - 20), size.Height));
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = ((FrameworkElement)AdornedElement).RenderSize;
            // Places the hint at x=10, clipped to the same width and centred vertically. A 30 px
            // box with a 16 px line puts it at y=7.
            double w = Math.Min(_hint.DesiredSize.Width, Math.Max(0, size.Width - 20));
            double h = _hint.DesiredSize.Height;
            _hint.Arrange(new Rect(10, Math.Max(0, (size.Height - h) / 2), w, h));
            return size;
        }
    }
}
