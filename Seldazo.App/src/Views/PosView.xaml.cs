using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.App.ViewModels;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

/// <summary>
/// نقطة البيع — أربعة أشكال قابلة للتبديل:
/// - classic (الافتراضي): أصناف يمين وفاتورة يسار
/// - touch: أصناف بجانب فاتورة بعرض ثابت، وبطاقات وتصنيفات أكبر للمس
/// - cashier: الفاتورة أولاً وأعرض من الأصناف
/// - wide: أصناف فوق والفاتورة تحت، وقسم الدفع بشريط جانبي
/// قسم الدفع قابل للتمرير ليبقى ظاهراً في أي حجم شاشة.
/// </summary>
public partial class PosView : UserControl
{
    public IRelayCommand FocusSearchCommand { get; }
    public IRelayCommand FocusResultsCommand { get; }

    public PosView()
    {
        // Built before InitializeComponent so the XAML, whose key bindings may reference these
        // commands, finds them already set.
        FocusSearchCommand = new RelayCommand(() =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        });
        FocusResultsCommand = new RelayCommand(() =>
        {
            // Does nothing when the results grid is hidden or empty, so Down in the search box
            // never moves focus into nothing.
            if (ResultsGrid.IsVisible && ResultsGrid.Items.Count > 0)
            {
                ResultsGrid.SelectedIndex = 0;
                ResultsGrid.Focus();
            }
        });
        InitializeComponent();
        SkinPick.ItemsSource = Skins;
        // ApplySkin below clears and restores this flag around its own picker update, so it must
        // already be true afterwards for user picks to be handled.
        _skinReady = true;
        ApplySkin(CurrentSkin);
        Loaded += (_, _) => SearchBox.Focus();
        // تحرير الموديل عند مغادرة الصفحة.
        Unloaded += (_, _) => (DataContext as PosViewModel)?.Detach();
    }

    public const string SkinKey = "PosSkin";
    public static readonly string[] SkinKeys = "classic|touch|cashier|wide".Split('|');
    public string Skin { get; private set; } = "classic";
    private bool _skinReady;
    private DataTemplate? _classicTile;
    private Style? _classicChip;
    private PosViewModel? Vm => DataContext as PosViewModel;

    /// <summary>خيارات الشكل.</summary>
    private static List<KeyValuePair<string, string>> Skins => new()
    {
        new("classic", L.T("الشكل العادي")),
        new("touch", L.T("شاشة لمس")),
        new("cashier", L.T("الفاتورة أولاً")),
        new("wide", L.T("عرضي — الأصناف فوق")),
    };

    /// <summary>الشكل المحفوظ.</summary>
    public static string CurrentSkin
    {
        // An unknown or corrupted saved value falls back to classic instead of reaching the layout
        // code.
        get => AppSettings.Get(SkinKey, "classic") is var s && SkinKeys.Contains(s) ? s : "classic";
        set => AppSettings.Set(SkinKey, SkinKeys.Contains(value) ? value : "classic");
    }

    private void OnSkinPick(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes raised while ApplySkin sets the picker itself, and re-picking the
        // current skin, so nothing is saved or rebuilt twice.
        if (!_skinReady || SkinPick.SelectedValue is not string key || key == Skin)
            return;
        CurrentSkin = key;
        ApplySkin(key);
        SearchBox.Focus();
    }

    /// <summary>
    /// Throws if the string is not a colour the converter recognises; every caller passes a
    /// literal.
    /// </summary>
    private static SolidColorBrush B(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// نطبّق الشكل بتغيير خصائص مشتركة — ألوان PosSkin وهندسة العمود ووضع الأصناف وحجم الصور —
    /// فتتغير ملامح الشاشة كلها لا هيئتها فقط.
    /// </summary>
    public void ApplySkin(string key)
    {
        Skin = SkinKeys.Contains(key) ? key : "classic";
        _skinReady = false;
        // With the flag false, OnSkinPick returns early, so setting the picker here does not save
        // again what was just saved.
        SkinPick.SelectedValue = Skin; // معه لا تطلق تغيير الاختيار — لا تحفظ ما حُفظ توّاً
        _skinReady = true;
        // The XAML template and chip style are captured once, before any skin replaces them, so
        // switching back from touch can restore them.
        _classicTile ??= (DataTemplate)TilesList.ItemTemplate;
        _classicChip ??= CatList.ItemContainerStyle;
        var touch = Skin == "touch";
        var cashier = Skin == "cashier";
        var wide = Skin == "wide";
        var classicAccent = TryFindResource("AccentDark") as Brush ?? B("#0B6B62");
        var r = Resources;
        // An empty string in the classic row means "no skin colour": the back falls to transparent
        // and the price to the app's AccentDark resource.
        var (back, border, hover, price, total, accent) = Skin switch
        {
            "touch" => ("#F4F1FB", "#E4DCF5", "#F3EEFF", "#6D28D9", "#7C3AED", "#7C3AED"),
            "cashier" => ("#E9EEF4", "#D3DCE7", "#EAF0F8", "#1F3A5F", "#1F3A5F", "#1F3A5F"),
            "wide" => ("#F7F2EA", "#E7DCCB", "#FBF4E8", "#9A5B13", "#3B2A1A", "#9A5B13"),
            _ => ("", "#DCE2E8", "#EEF8F6", "", "#13202B", "#13202B"),
        };
        r["PosBack"] = back == "" ? Brushes.Transparent : B(back);
        r["PosText"] = B("#1F2A33");
        r["PosSurface"] = B("#FFFFFF");
        r["PosBorder"] = B(border);
        r["PosMuted"] = B("#66737F");
        r["PosHover"] = B(hover);
        r["PosPrice"] = price == "" ? classicAccent : B(price);
        r["PosTotalBack"] = B(total);
        r["PosChipOn"] = B(accent);

        // فاتورة الكاشير: شريط رأس داكن بهامش داخلي
        r["PosHead"] = cashier ? B("#1F3A5F") : (Brush)Brushes.Transparent;
        r["PosHeadPad"] = cashier ? new Thickness(10, 6, 10, 6) : new Thickness(0);

        // أبعاد البطاقات وحجم النصوص — اللمس أكثر سخاءً بكثير
        r["PosTileWidth"] = touch ? 168d : cashier ? 112d : wide ? 128d : 132d;
        r["PosTileMinHeight"] = touch ? 150d : 0d;
        r["PosTileFont"] = touch ? 15d : cashier ? 12.5 : 13d;
        r["PosTotalFont"] = touch ? 30d : cashier ? 38d : 26d;
        // فاتورة الكاشير بلا صور
        r["PosImgHeight"] = cashier ? 0d : wide ? 48d : 58d;

        // نص أبيض على شريط الكاشير الداكن
        TextElement.SetForeground(ModeBar, cashier ? Brushes.White : (Brush)r["PosText"]);

        // موضع الأصناف: عمود جانبي في اللمس، وأعلى القائمة في غيره
        DockPanel.SetDock(CatList, touch ? Dock.Left : Dock.Top);
        CatList.ItemsPanel = (ItemsPanelTemplate)r[touch ? "CatColumn" : "CatWrap"];
        CatList.ItemContainerStyle = touch ? (Style)r["ChipTouch"] : _classicChip;
        // NaN returns the width to automatic so the chips wrap across the full row.
        CatList.Width = touch ? 136 : double.NaN;
        CatList.Margin = touch ? new Thickness(0, 0, 12, 0) : new Thickness(0, 0, 0, 4);
        ScrollViewer.SetVerticalScrollBarVisibility(CatList,
            touch ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
        TilesList.ItemTemplate = touch ? (DataTemplate)r["TileTouch"] : _classicTile;

        var cols = PosLayout.ColumnDefinitions;
        var rows = PosLayout.RowDefinitions;
        if (wide)
        {
            // أصناف فوق والفاتورة تحت (صف كامل) وقسم الدفع بشريط جانبي
            cols[0].Width = new GridLength(1, GridUnitType.Star);
            // Columns 1 and 2 collapse to zero so the row-spanning panels take the full width.
            cols[1].Width = new GridLength(0);
            cols[2].Width = new GridLength(0);
            rows[0].Height = new GridLength(3, GridUnitType.Star);
            // Row 1 is a 12-unit gap between products above and the invoice below, with heights in
            // a 3:5 ratio.
            rows[1].Height = new GridLength(12);
            rows[2].Height = new GridLength(5, GridUnitType.Star);
            Place(ProductsPanel, 0, 0);
            Place(InvoicePanel, 2, 0);
            Grid.SetColumnSpan(ProductsPanel, 3);
            Grid.SetColumnSpan(InvoicePanel, 3);
            Grid.SetRowSpan(ProductsPanel, 1);
            Grid.SetRowSpan(InvoicePanel, 1);
            DockPanel.SetDock(PayScroll, Dock.Right);
            PayScroll.Margin = new Thickness(12, 0, 0, 0);
        }
        else
        {
            cols[0].Width = touch ? new GridLength(1, GridUnitType.Star)
                : cashier ? new GridLength(1.9, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);
            // Column 1 is a 12-unit gutter; rows 1 and 2 collapse so panels spanning three rows
            // fill the height.
            cols[1].Width = new GridLength(12);
            cols[2].Width = touch ? new GridLength(520)
                : cashier ? new GridLength(1, GridUnitType.Star)
                : new GridLength(1.5, GridUnitType.Star);
            rows[0].Height = new GridLength(1, GridUnitType.Star);
            rows[1].Height = new GridLength(0);
            rows[2].Height = new GridLength(0);
            // Cashier swaps the columns, putting the invoice in the wider 1.9-star column 0.
            Place(ProductsPanel, 0, cashier ? 2 : 0);
            Place(InvoicePanel, 0, cashier ? 0 : 2);
            Grid.SetColumnSpan(ProductsPanel, 1);
            Grid.SetColumnSpan(InvoicePanel, 1);
            Grid.SetRowSpan(ProductsPanel, 3);
            Grid.SetRowSpan(InvoicePanel, 3);
            DockPanel.SetDock(PayScroll, Dock.Bottom);
            // Wide mode sets a fixed payment width in OnInvoiceSize; NaN undoes it so the docked
            // bottom strip stretches.
            PayScroll.Width = double.NaN;
            PayScroll.Margin = new Thickness(0, 8, 0, 0);
        }
        FontSize = touch ? 16 : 14;
        CartGrid.RowHeight = touch ? 58 : cashier ? 40 : 44;
        CartGrid.FontSize = 14;
        // Sizes are recomputed right away because switching skins may not raise SizeChanged on the
        // invoice; e is unused there.
        OnInvoiceSize(this, null!);
    }

    private static void Place(UIElement e, int row, int col)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
    }

    /// <summary>
    /// يحدد أقصى ارتفاع لقسم الدفع بحسب ارتفاع الفاتورة ويمرّره إلى آخره؛
    /// وفي الوضع العرضي يضبط عرض شريطه الجانبي بنسبة من عرض الفاتورة.
    /// </summary>
    private void OnInvoiceSize(object sender, SizeChangedEventArgs e)
    {
        // Space taken by the mode bar and, only while visible, the return bar, subtracted from the
        // invoice height.
        var bottom = ModeBar.ActualHeight + ModeBar.Margin.Bottom
            + (ReturnBar.IsVisible ? ReturnBar.ActualHeight + ReturnBar.Margin.Bottom : 0);
        if (Skin == "wide")
            PayScroll.Width = Math.Clamp(InvoicePanel.ActualWidth * 0.46, 470, 620);
        PayScroll.MaxHeight = Skin == "wide"
            ? Math.Max(170, InvoicePanel.ActualHeight - bottom)
            : Math.Max(170, InvoicePanel.ActualHeight - bottom - 140);
        // Deferred to Loaded priority so the scroll runs after layout applies the new MaxHeight,
        // keeping the pay button in view.
        Dispatcher.BeginInvoke(() => PayScroll.ScrollToEnd(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// يفتح لوحة المفاتيح على الشاشة للخانة المذكورة في Tag:
    /// اسم الخانة ثم نوع اللوحة (num للأرقام) ثم نوع الحقل لعنوان اللوحة.
    /// </summary>
    private void OnOsk(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
            return;
        // Tag format is "name|keyboard|field"; a Tag with fewer than three parts throws here.
        var parts = tag.Split('|');
        if (FindName(parts[0]) is not TextBox box)
            return;
        var label = parts[2] switch
        {
            "phone" => L.T("هاتف العميل"),
            "name" => L.T("اسم العميل"),
            "address" => L.T("عنوان التوصيل"),
            _ => L.T("ملاحظات"),
        };
        // The lookup below runs only once this call returns, after typing finishes.
        OskWindow.Open(box, parts[1] == "num", label);
        // بعد كتابة الهاتف والاسم فارغ نبحث عن العميل
        if (parts[2] == "phone" && Vm is { } vm
            && !string.IsNullOrWhiteSpace(vm.CustomerPhone) && string.IsNullOrWhiteSpace(vm.CustomerName))
            vm.LookupCustomerCommand.Execute(null);
    }

    /// <summary>عند التركيز على الاسم وهو فارغ والهاتف مكتوب نبحث عن العميل بالهاتف.</summary>
    private void OnNameFocus(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && string.IsNullOrWhiteSpace(vm.CustomerName) && !string.IsNullOrWhiteSpace(vm.CustomerPhone))
            vm.LookupCustomerCommand.Execute(null);
    }

    /// <summary>الدبل كليك على النتائج يضيف المنتج ويعيد التركيز لخانة البحث.</summary>
    private void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm is { } vm && ResultsGrid.SelectedItem is Product p)
        {
            vm.AddResultCommand.Execute(p);
            SearchBox.Focus();
        }
    }

    /// <summary>Enter في شبكة النتائج يضيف المنتج المحدد.</summary>
    private void OnResultKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Vm is { } vm && ResultsGrid.SelectedItem is Product p)
        {
            vm.AddResultCommand.Execute(p);
            SearchBox.Focus();
            e.Handled = true;
        }
    }

    /// <summary>F2 ينقل التركيز إلى خانة البحث.</summary>
    private void OnRootKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            FocusSearchCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Enter يحدّث ربط خانة البحث فوراً، والسهم للأسفل ينقل إلى النتائج.</summary>
    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            (SearchBox.GetBindingExpression(TextBox.TextProperty))?.UpdateSource();
            return;
        }
        if (e.Key == Key.Down)
        {
            FocusResultsCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// عند ضيق مساحة الفاتورة يُخفى عمودا الوحدة والخصم، ثم عمود السعر عند ضيق أكبر.
    /// </summary>
    private void OnCartSize(object sender, SizeChangedEventArgs e)
    {
        // Two thresholds: below 640 unit and discount hide, below 540 price hides too.
        var compact = CartGrid.ActualWidth < 640;
        var priceHidden = CartGrid.ActualWidth < 540;
        var hide = compact ? Visibility.Collapsed : Visibility.Visible;
        var hidePrice = priceHidden ? Visibility.Collapsed : Visibility.Visible;
        var changed = UnitCol.Visibility != hide || PriceCol.Visibility != hidePrice;
        UnitCol.Visibility = DiscountCol.Visibility = hide;
        PriceCol.Visibility = hidePrice;
        if (Vm is { } vm)
            vm.CompactCart = compact;
        // يُعاد توزيع عرض الأعمدة عند تغيّر إظهارها أو تغيّر عرض الجدول بأكثر من 40.
        if (changed || (e.PreviousSize.Width > 0 && Math.Abs(e.PreviousSize.Width - e.NewSize.Width) > 40))
            Dispatcher.BeginInvoke(() =>
            {
                foreach (var column in CartGrid.Columns)
                {
                    var width = column.Width;
                    // Setting zero then the old width makes the grid measure star and auto columns
                    // again for the new visible set.
                    column.Width = 0;
                    column.Width = width;
                }
            }, DispatcherPriority.Loaded);
    }

    private void OnCartKey(object sender, KeyEventArgs e)
    {
        // All shortcuts act on the selected line; with none selected the key passes through.
        if (Vm is not { SelectedLine: { } line })
            return;
        switch (e.Key)
        {
            case Key.Delete:
                Vm.RemoveLineCommand.Execute(line);
                e.Handled = true;
                break;
            case Key.Enter:
                Vm.EditQtyCommand.Execute(line);
                e.Handled = true;
                break;
            case Key.D when Keyboard.Modifiers == ModifierKeys.Control:
                Vm.EditDiscountCommand.Execute(line);
                e.Handled = true;
                break;
        }
    }
}
