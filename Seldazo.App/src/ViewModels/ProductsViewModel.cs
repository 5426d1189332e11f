/*
 * Backs the products screen, which covers the product list, stock adjustments, stock movements,
 * expiring batches, stock counting and category editing. Filter properties reload the list through
 * their change handlers. Commands prompt through Dialogs and call InventoryService inside
 * Guard.Run, and most of them reload only when Guard.Run returns true. After changes that other
 * screens may care about, they broadcast ProductsChangedMessage on the weak messenger. The
 * selected product feeds the batch list, the stock adjustment and the movement filter, and
 * SelectedBatch is shared by the adjustment and write-off commands.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.App.Views;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class ProductsViewModel : ObservableObject
{
    // صلاحيات الشاشة
    public bool CanManage { get; } = Session.Can(Perm.ProductsManage);
    /// <summary>
    /// These flags are read once, when the view model is built, so later changes to Session or
    /// Features do not reach this instance.
    /// </summary>
    public bool CanAdjust { get; } = Session.Can(Perm.InventoryAdjust);
    public bool ShowCost { get; } = Session.Can(Perm.InventoryCost);
    public bool ShowExpiry { get; } = Features.Expiry;
    public bool ShowScientific { get; } = Features.ScientificName;
    public bool ShowKitchen { get; } = Features.Kitchen;
    public string Currency { get; } = AppSettings.Currency;

    // ---------- الأصناف ----------
    public List<Category> Categories { get; private set; } = [];

    /// <summary>
    /// Every filter below except the search text reloads the list on any change, so each edit runs
    /// a fresh query.
    /// </summary>
    [ObservableProperty] private Category? _filterCategory;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _lowOnly;
    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private List<Product> _products = [];
    [ObservableProperty] private Product? _selected;
    [ObservableProperty] private string _summary = "";

    partial void OnFilterCategoryChanged(Category? value) => Load();

    partial void OnSearchChanged(string value)
    {
        // A one-character search does not query and keeps the previous list. For example, "a" does
        // nothing, "ab" reloads, and clearing the box reloads everything.
        if (value.Length == 0 || value.Length >= 2) Load();
    }

    partial void OnLowOnlyChanged(bool value) => Load();

    partial void OnIncludeInactiveChanged(bool value) => Load();

    [RelayCommand]
    private void ClearFilters()
    {
        // Each assignment that actually changes a value fires its own handler, so clearing can run
        // Load up to three times. IncludeInactive is left as it is.
        Search = "";
        FilterCategory = null;
        LowOnly = false;
    }

    /// <summary>
    /// The text must be six or more characters after trimming, all of them digits, and the list
    /// must be empty. For example, " 123456 " qualifies, while "12345" and "12a456" do not.
    /// char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    public bool CanAddScanned => CanManage && Products.Count == 0
                                 && Search.Trim().Length >= 6 && Search.Trim().All(char.IsDigit);

    public string AddScannedText => L.F("+ إضافة صنف بالباركود {0}", Search.Trim());

    /// <summary>
    /// Both properties are raised here because Load assigns a new list after every search change
    /// that queries, which keeps them in step with Search.
    /// </summary>
    partial void OnProductsChanged(List<Product> value)
    {
        OnPropertyChanged(nameof(CanAddScanned));
        OnPropertyChanged(nameof(AddScannedText));
    }

    public ProductsViewModel()
    {
        // Categories and their row counts load before the product list.
        LoadCategories();
        Load();
    }

    private void LoadCategories()
    {
        Categories = InventoryService.GetCategories(false);
        OnPropertyChanged(nameof(Categories));
        // عدد أصناف كل قسم (للشاشة)
        var all = InventoryService.Search(new ProductFilter { IncludeInactive = true, Take = 1_000_000 });
        var counts = all.GroupBy(p => p.CategoryId ?? 0).ToDictionary(g => g.Key, g => g.Count());
        // The grid rows are rebuilt from scratch, so any unsaved category edits are discarded on
        // every reload. A tax rate of 14.000 shows as "14" and 2.5 shows as "2.5".
        CategoryRows.Clear();
        foreach (var c in Categories)
            CategoryRows.Add(new CategoryEdit
            {
                Id = c.Id, Name = c.Name, Color = c.Color, TaxRate = c.TaxRate?.ToString("0.##") ?? "",
                ShowInPos = c.ShowInPos, PrintToKitchen = c.PrintToKitchen, IsActive = c.IsActive,
                SortOrder = c.SortOrder, Count = counts.GetValueOrDefault(c.Id),
            });
    }

    [RelayCommand]
    private void Load()
    {
        // The search text is passed untrimmed.
        Products = InventoryService.Search(new ProductFilter
        {
            Search = Search, CategoryId = FilterCategory?.Id, LowOnly = LowOnly,
            IncludeInactive = IncludeInactive,
        });
        // The value totals count only stock-tracked products with positive quantity, so zero or
        // negative stock is left out. For example, 10 units at 5 plus 3 units at 2 give a sale
        // value of 56. The cost total is appended only when cost may be shown.
        var active = Products.Where(p => p.TrackStock && p.StockQty > 0).ToList();
        Summary = L.F("{0} صنف — {1} قرب يخلص — قيمة البيع {2:N2}",
            Products.Count, Products.Count(p => p.IsLow), active.Sum(p => p.StockQty * p.SellPrice))
            + (ShowCost ? L.F(" — التكلفة {0:N2}", active.Sum(p => p.StockCost)) : "");
    }

    [RelayCommand]
    private void Add()
    {
        // Six or more characters, all digits, are handed to the editor as a barcode. Unlike
        // CanAddScanned, this text is not trimmed. A null result from the editor means nothing was
        // saved.
        var p = ProductWindow.Edit(null,
            Search.All(char.IsDigit) && Search.Length >= 6 ? Search : null);
        if (p is null) return;
        Load();
        Selected = Products.FirstOrDefault(x => x.Id == p.Id);
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
    }

    [RelayCommand]
    private void Edit(Product? p)
    {
        // The command parameter takes priority over the selection. The product is fetched again by
        // Id so the editor starts from current data, and a missing product or a cancelled editor
        // returns without reloading.
        p ??= Selected;
        if (p is null) return;
        var fresh = InventoryService.GetProduct(p.Id);
        if (fresh is null) return;
        if (ProductWindow.Edit(fresh) is null) return;
        Load();
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null) return;
        if (!Dialogs.Confirm(L.F("حذف «{0}»؟ (لو عليه حركة هيتوقف بس)", Selected.Name))) return;
        // A true result means the product was deleted and false means it was deactivated instead.
        // The message is shown inside the guarded call, and the list reloads on success.
        if (Guard.Run(() => Dialogs.Info(InventoryService.DeleteOrDeactivate(Selected.Id)
            ? L.T("تم حذف الصنف") : L.T("الصنف عليه حركة — اتوقف بدل الحذف"))))
            Load();
    }

    [RelayCommand]
    private void QuickPrice()
    {
        if (Selected is null) return;
        var p = Dialogs.PromptNumber(Selected.Name, L.T("سعر البيع الجديد"), Selected.SellPrice);
        if (p is null) return;
        if (Guard.Run(() => InventoryService.SetPrice(Selected.Id, p.Value))) Load();
    }

    // ---------- تسوية المخزون ----------
    [RelayCommand]
    private void Adjust(string? kind)
    {
        if (Selected is null) { Dialogs.Error(L.T("اختار صنف الأول")); return; }
        // The product is fetched again so the hint shows current stock and the cost prompt
        // defaults to the current average cost.
        var p = InventoryService.GetProduct(Selected.Id)!;
        // Any other parameter, including null, becomes a plain Adjustment.
        var reason = kind switch
        {
            "opening" => MovementReason.OpeningBalance,
            "damage" => MovementReason.Damaged,
            "use" => MovementReason.Consumption,
            _ => MovementReason.Adjustment,
        };
        var hint = reason == MovementReason.Adjustment ? L.F("الكمية (+ للإضافة، − للخصم) — الرصيد الحالي {0}", p.StockText)
                                                   : L.F("الكمية ({0}) — الرصيد الحالي {1}", p.Unit, p.StockText);
        var qty = Dialogs.PromptNumber(Display.Of(reason) + " — " + p.Name, hint);
        // A cancelled prompt or a zero quantity ends the command before anything is saved.
        if (qty is null or 0) return;

        decimal? cost = null;
        string? batchNo = null;
        DateTime? expiry = null;
        int? batchId = null;
        // Damage and internal use take stock out whatever sign was typed (InventoryService.Adjust).
        var incoming = qty > 0 && reason is not (MovementReason.Damaged or MovementReason.Consumption);

        // التكلفة بتتسأل لما الكمية بتدخل المخزن (افتتاحي أو تسوية موجبة)
        if (qty > 0 && reason is MovementReason.OpeningBalance or MovementReason.Adjustment && ShowCost)
            cost = Dialogs.PromptNumber(p.Name, L.T("تكلفة الوحدة"), p.AverageCost) ?? p.AverageCost;

        // For expiry-tracked products, incoming stock must carry an expiry date. Outgoing stock
        // uses the chosen batch only when that batch belongs to this product, and otherwise
        // batchId stays null.
        if (p.TrackExpiry)
        {
            if (incoming)
            {
                // إدخال بضاعة → تشغيلة جديدة بتاريخ صلاحيتها
                batchNo = Dialogs.Prompt(p.Name, L.T("رقم التشغيلة (اختياري)")) ;
                // The date is parsed with the invariant culture, so "2027/05/31" is accepted. A
                // blank or unparsable date ends the command after the cost and batch prompts have
                // already been answered.
                var expText = Dialogs.Prompt(p.Name, L.T("تاريخ الانتهاء (yyyy/MM/dd)"));
                if (string.IsNullOrWhiteSpace(expText) ||
                    !DateTime.TryParse(expText, System.Globalization.CultureInfo.InvariantCulture, out var d))
                {
                    Dialogs.Error(L.T("اكتب تاريخ الانتهاء صح (مثلاً 2027/05/31)")); return;
                }
                expiry = d;
            }
            else
            {
                // خصم/إعدام/استهلاك → بتشغيلة معينة (لو اخترت واحدة) وإلا FEFO
                if (SelectedBatch?.Batch.ProductId == p.Id) batchId = SelectedBatch.Batch.Id;
            }
        }

        // Opening balances get a fixed note. For the other kinds, a null answer aborts, while an
        // empty note is accepted.
        var notes = reason == MovementReason.OpeningBalance ? L.T("رصيد افتتاحي")
                    : Dialogs.Prompt(p.Name, L.T("السبب / البيان"));
        if (notes is null) return;

        // The quantity goes through with the sign as typed. After success, the product is selected
        // again in the reloaded list.
        if (Guard.Run(() => InventoryService.Adjust(p.Id, qty.Value, reason, notes, cost, batchNo, expiry, batchId)))
        {
            Load();
            Selected = Products.FirstOrDefault(x => x.Id == p.Id);
            WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
        }
    }

    [RelayCommand]
    private void PrintLabel(string? pack)
    {
        if (Selected is null) return;
        // A cancelled prompt or a count below 1 stops here. The count is capped at 500 and
        // truncated, so 2.7 prints 2 labels and 800 prints 500, all of them the same item.
        var count = Dialogs.PromptNumber(Selected.Name, L.T("عدد التيكيتات"), 1);
        if (count is null or < 1) return;
        // Only the parameter "pack" passes true; any other value passes false.
        var item = LabelItem.Of(Selected, pack == "pack");
        Guard.Run(() => PrintService.PrintLabels(Enumerable.Repeat(item, (int)Math.Min(count.Value, 500)).ToList()));
    }

    // Excel
    [RelayCommand]
    private void ExportExcel()
        => Guard.Run(() => ProductExcel.ExportTemplate(Products));

    /// <summary>
    /// This is the same exporter as the Excel export, but it is given null instead of the filtered
    /// product list.
    /// </summary>
    [RelayCommand]
    private void ExportTemplate()
        => Guard.Run(() => ProductExcel.ExportTemplate(null));

    [RelayCommand]
    private void ImportExcel()
    {
        // After a successful import, both categories and products are reloaded.
        if (!Guard.Run(ProductExcel.Import)) return;
        LoadCategories();
        Load();
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
    }

    // ---------- حركة المخزون ----------
    [ObservableProperty] private DateTime _from = DateTime.Today.AddDays(-30);
    /// <summary>
    /// Together with From, which defaults to 30 days back, the default range ends today. The range
    /// applies only when LoadMovements runs.
    /// </summary>
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private bool _onlySelected;
    [ObservableProperty] private List<MovementRow> _movements = [];

    [RelayCommand]
    private void LoadMovements()
    {
        // With OnlySelected on and nothing selected, null is passed, which is the same as not
        // filtering by product.
        var rows = InventoryService.GetMovements(From, To, OnlySelected ? Selected?.Id : null);
        Movements = rows.Select(m => new MovementRow(m)).ToList();
    }

    // ---------- الصلاحية ----------
    [ObservableProperty] private int _expiryDays = AppSettings.ExpiryAlertDays;
    [ObservableProperty] private List<BatchRow> _expiring = [];
    [ObservableProperty] private BatchRow? _selectedBatch;
    /// <summary>تشغيلات الصنف المختار (للإعدام/الخصم من تشغيلة بعينها)</summary>
    [ObservableProperty] private List<BatchRow> _selectedBatches = [];

    partial void OnSelectedChanged(Product? value)
    {
        // Batches are refetched on every selection change for expiry-tracked products and emptied
        // for all others.
        SelectedBatches = value is { TrackExpiry: true } ? InventoryService.GetBatches(value.Id, true) : [];
    }

    [RelayCommand]
    private void LoadExpiring() => Expiring = InventoryService.Expiring(ExpiryDays);

    [RelayCommand]
    private void WriteOffBatch()
    {
        // The batch's whole quantity is written off as a negative Damaged adjustment tied to its
        // batch Id, with no cost, batch number or expiry. Both the expiring list and the products
        // are then refreshed.
        var b = SelectedBatch;
        if (b is null) return;
        if (!Dialogs.Confirm(L.F("إعدام {0} من «{1}» تشغيلة {2}؟", Units.Qty(b.Qty), b.ProductName, b.BatchNo))) return;
        if (Guard.Run(() => InventoryService.Adjust(b.Batch.ProductId, -b.Qty, MovementReason.Damaged,
                L.F("إعدام تشغيلة {0} — صلاحية {1:yyyy/MM/dd}", b.BatchNo, b.ExpiryDate), null, null, null, b.Batch.Id)))
        { LoadExpiring(); Load(); }
    }

    // ---------- الجرد ----------
    public ObservableCollection<CountRowVm> CountRows { get; } = new();
    [ObservableProperty] private Category? _countCategory;
    [ObservableProperty] private string _countNotes = "";

    /// <summary>
    /// LoadCategories fills this collection from the constructor, which works because property
    /// initializers run before the constructor body.
    /// </summary>
    public ObservableCollection<CategoryEdit> CategoryRows { get; } = new();

    [RelayCommand]
    private void LoadCount()
    {
        // The rebuild drops all typed counts. A null category means every category, and only
        // stock-tracked products are kept.
        CountRows.Clear();
        var rows = InventoryService.Search(new ProductFilter { CategoryId = CountCategory?.Id });
        foreach (var p in rows.Where(p => p.TrackStock))
            CountRows.Add(new CountRowVm { Product = p });
    }

    [ObservableProperty] private string _countScan = "";
    [ObservableProperty] private string _countScanInfo = "";
    [ObservableProperty] private bool _countScanBad;
    [ObservableProperty] private CountRowVm? _selectedCountRow;

    [RelayCommand]
    private void ScanCount()
    {
        // The scan box is cleared at once so the next scan starts empty. A prefix such as "3*"
        // multiplies the count, while a star at position 0 or a non-positive number leaves the
        // whole text as the code.
        var code = CountScan.Trim();
        CountScan = "";
        if (code == "") return;
        if (CountRows.Count == 0) LoadCount();
        var factor = 1m;
        int star = code.IndexOf('*');
        if (star > 0 && Num.TryParse(code[..star], out var n) && n > 0) { factor = n; code = code[(star + 1)..].Trim(); }
        // باركود الصنف أو الكرتونة
        var row = CountRows.FirstOrDefault(r => r.Product.Barcode == code || r.Product.Code == code);
        if (row is null)
        {
            var byPack = CountRows.FirstOrDefault(r => !string.IsNullOrEmpty(r.Product.PackBarcode) && r.Product.PackBarcode == code);
            if (byPack is not null) { row = byPack; factor *= byPack.Product.PackQty > 0 ? byPack.Product.PackQty : 1; }
        }
        if (row is null)
        {
            CountScanBad = true;
            CountScanInfo = L.F("الكود ده مش في قايمة الجرد: {0}", code);
            System.Media.SystemSounds.Hand.Play();
            return;
        }
        // Scans accumulate onto the existing count, which is stored as invariant text with up to
        // three decimals. For example, 1.5 plus 2 gives "3.5".
        row.Counted = ((row.CountedValue ?? 0) + factor).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        SelectedCountRow = row;
        CountScanBad = false;
        CountScanInfo = row.Name + ": " + row.Counted;
    }

    [RelayCommand]
    private void ApplyCount()
    {
        // Rows left blank are not part of the count and are not sent.
        var lines = CountRows.Where(r => r.CountedValue.HasValue)
            .Select(r => new CountLine(r.Product.Id, r.CountedValue!.Value)).ToList();
        if (lines.Count == 0)
        {
            Dialogs.Error(L.T("اكتب الكمية المعدودة لصنف واحد على الأقل"));
            return;
        }
        // Rows with a null Diff match neither pattern, so they are not counted as differences.
        var diffCnt = CountRows.Count(r => r.Diff is > 0 or < 0);
        if (!Dialogs.Confirm(L.F("تسجيل الجرد لـ {0} صنف ({1} فيهم فرق)؟", lines.Count, diffCnt))) return;
        if (Guard.Run(() =>
        {
            // On success, reloading the count list clears every counted value.
            var (count, loss, gain) = InventoryService.ApplyCount(lines, CountNotes);
            Dialogs.Info(L.F("تم: {0} صنف اتسوى — عجز {1:N2} — زيادة {2:N2}", count, loss, gain));
        }))
        {
            LoadCount();
            Load();
        }
    }

    [RelayCommand]
    private void AddCategory()
    {
        var name = Dialogs.Prompt(L.T("قسم جديد"), L.T("اسم القسم"));
        if (string.IsNullOrWhiteSpace(name)) return;
        // New categories start active and shown in the POS, and kitchen printing follows the
        // Kitchen feature flag.
        if (Guard.Run(() => InventoryService.SaveCategory(new Category
        {
            Name = name, IsActive = true, ShowInPos = true, PrintToKitchen = Features.Kitchen,
        }))) LoadCategories();
    }

    [RelayCommand]
    private void SaveCategories()
    {
        // Rows are saved one at a time. A trailing "%" is stripped, so "14%" becomes 14. A
        // non-numeric rate returns before the reload, leaving the earlier rows saved. Otherwise,
        // the reload and the message happen even when some saves failed.
        var ok = true;
        foreach (var r in CategoryRows)
        {
            decimal? tax = null;
            if (!string.IsNullOrWhiteSpace(r.TaxRate))
            {
                if (!Num.TryParse(r.TaxRate.TrimEnd('%'), out var t))
                {
                    Dialogs.Error(L.F("ضريبة القسم «{0}» مش رقم", r.Name));
                    return;
                }
                tax = t;
            }
            ok &= Guard.Run(() => InventoryService.SaveCategory(new Category
            {
                Id = r.Id, Name = r.Name, Color = r.Color, TaxRate = tax,
                ShowInPos = r.ShowInPos, PrintToKitchen = r.PrintToKitchen, IsActive = r.IsActive, SortOrder = r.SortOrder,
            }));
        }
        if (ok) Dialogs.Info(L.T("تم حفظ الأقسام"));
        LoadCategories();
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
    }

    [RelayCommand]
    private void DeleteCategory(CategoryEdit? c)
    {
        // A null parameter or a declined confirmation stops the command.
        if (c is null || !Dialogs.Confirm(L.F("حذف القسم «{0}»؟", c.Name))) return;
        if (Guard.Run(() => InventoryService.DeleteCategory(c.Id))) LoadCategories();
    }
}
