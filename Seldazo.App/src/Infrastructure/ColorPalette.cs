/*
 * A color picker that keeps a two-way bound hex string in step with a grid of preset swatches.
 * Build creates the visual tree, either the grid alone or a toggle button that opens a popup
 * holding the grid, and rebuilds it whenever Inline changes. A swatch click writes Color, and the
 * property callback then runs Sync, which rings the matching swatch and refreshes the preview dot
 * and text. Swatches and Sync share the _swatches list, so Build fills the grid before it calls
 * Sync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Seldazo.Core.Localization;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Palette picker: a compact field showing the chosen color, dropping a popup with a
/// swatch grid of preset colors. Pick by clicking a swatch. Bind Color — a hex string.
/// </summary>
public sealed class ColorPalette : ContentControl
{
    /// <summary>
    /// Preset values in grid order, one swatch each. A Color that is not in this list rings no
    /// swatch.
    /// </summary>
    public static readonly string[] Colors =
    {
        // rainbow rows
        "#0F8A7E", "#26A69A", "#2E7D32", "#7CB342", "#C0CA33", "#FDD835",
        "#FFA000", "#EF6C00", "#E53935", "#C2185B", "#EC407A", "#8E24AA",
        "#7E57C2", "#3949AB", "#1E88E5", "#29B6F6", "#00838F",
        // neutrals
        "#6D4C41", "#A1887F", "#455A64", "#78909C", "#BDBDBD", "#C9A227", "#212121",
    };

    /// <summary>
    /// Two-way by default, so a swatch click flows back to the bound source. Every change,
    /// including one from the source, reruns Sync.
    /// </summary>
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(string), typeof(ColorPalette),
        new FrameworkPropertyMetadata("#0F8A7E", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((ColorPalette)d).Sync()));

    /// <summary>
    /// Changing this throws away the current tree and builds a new one.
    /// </summary>
    public static readonly DependencyProperty InlineProperty = DependencyProperty.Register(
        nameof(Inline), typeof(bool), typeof(ColorPalette),
        new PropertyMetadata(false, (d, _) => ((ColorPalette)d).Build()));

    private Border? _current;
    private TextBlock? _code;
    private Popup? _popup;
    /// <summary>
    /// Pairs each preset hex with its ring Border. Each Swatches call clears and refills it, so it
    /// tracks only the grid built last.
    /// </summary>
    private readonly List<(string Hex, Border Ring)> _swatches = new();

    public string Color
    {
        get => (string)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    /// <summary>True: swatch grid only, always visible. False: compact button + dropdown.</summary>
    public bool Inline
    {
        get => (bool)GetValue(InlineProperty);
        set => SetValue(InlineProperty, value);
    }

    /// <summary>
    /// Builds right away so the control has content before Inline is set. Setting Inline to true
    /// later rebuilds the tree.
    /// </summary>
    public ColorPalette() { Focusable = false; Build(); }

    private static Brush BrushOf(string hex)
    {
        // Null becomes an empty string. Text that fails to parse gives slate gray instead of
        // throwing.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex ?? "")); }
        catch { return Brushes.SlateGray; }
    }

    private WrapPanel Swatches(double size)
    {
        _swatches.Clear();
        var grid = new WrapPanel { FlowDirection = FlowDirection.LeftToRight };
        foreach (var hex in Colors)
        {
            // Half the size as corner radius makes the dot a circle. The ring gets a slightly
            // larger radius so it stays rounded around the padded dot.
            var dot = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = BrushOf(hex) };
            var ring = new Border
            {
                Padding = new Thickness(2), Margin = new Thickness(2),
                CornerRadius = new CornerRadius(size / 2 + 3), BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
                Child = dot, Cursor = Cursors.Hand, ToolTip = hex
            };
            // Setting Color runs Sync through the property callback. The popup closes only in
            // compact mode, and Handled stops the click from bubbling further.
            ring.MouseLeftButtonUp += (_, e) =>
            {
                Color = hex;
                if (_popup is not null) _popup.IsOpen = false;
                e.Handled = true;
            };
            _swatches.Add((hex, ring));
            grid.Children.Add(ring);
        }
        return grid;
    }

    private void Build()
    {
        if (Inline)
        {
            // Nulling the compact-mode references makes Sync and the click handler skip the popup,
            // the preview and the code text.
            _popup = null; _current = null; _code = null;
            Content = Swatches(22);
        }
        else
        {
        // Compact mode uses a rounded preview square and the hex text inside a toggle button.
        _current = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 6, 0) };
        _code = new TextBlock { FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        var trigger = new StackPanel { Orientation = Orientation.Horizontal, Children = { _current, _code } };
        var button = new ToggleButton
        {
            Content = trigger, Padding = new Thickness(6, 2, 6, 2),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = L.T("اختار اللون"),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };

        var panel = new Border
        {
            Background = Brushes.White,
            BorderBrush = Application.Current?.TryFindResource("Border") as Brush ?? Brushes.LightGray,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8), Width = 258,
            Child = Swatches(20),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = .18 }
        };
        // StaysOpen false lets a click outside the popup close it.
        _popup = new Popup { Child = panel, PlacementTarget = button, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        // The two-way link to IsOpen keeps the toggle pressed while the popup shows, and a click
        // on the toggle opens it.
        button.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsOpen") { Source = _popup, Mode = System.Windows.Data.BindingMode.TwoWay });
        // The button ignores clicks while the popup is open. This stops the click that dismisses
        // the popup from reaching the button and reopening it.
        _popup.Opened += (_, _) => button.IsHitTestVisible = false;
        _popup.Closed += (_, _) => button.IsHitTestVisible = true;

        var root = new Grid();
        root.Children.Add(button);
        root.Children.Add(_popup);
        Content = root;
        }

        // Paints the rings and the preview in the new tree for the current Color.
        Sync();
    }

    private void Sync()
    {
        // Trimming lets a value with surrounding spaces still match a swatch. Null reads as empty,
        // which matches no swatch and shows slate gray.
        var current = (Color ?? "").Trim();
        foreach (var (hex, ring) in _swatches)
            ring.BorderBrush = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase)
                ? Application.Current?.TryFindResource("TextPrimary") as Brush ?? Brushes.Black
                : Brushes.Transparent;
        if (_current is not null) _current.Background = BrushOf(current);
        if (_code is not null) _code.Text = current;
    }
}
