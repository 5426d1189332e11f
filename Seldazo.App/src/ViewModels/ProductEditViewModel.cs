/*
 * Backs the add/edit product form, and can also correct a saved product's stock directly. The
 * constructor loads an existing product, or sets defaults for a new one. It also reads the
 * product's recipe lines to detect the one-component "portion" case, where selling one unit
 * deducts from another stocked item. Save validates the fields and stores the product. Only after
 * that does it write the image, the portion recipe and any variants, because each of these needs
 * the saved Id. SetStock works apart from the form: it compares a typed count with the stored
 * stock and records the difference as an adjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>تعديل الصنف + تعديل الرصيد السريع لما نفتحها من قايمة الأصناف</summary>
public partial class ProductEditViewModel : ObservableObject
{
    /// <summary>
    /// Zero means the product has not been saved yet. Save replaces it with the saved Id, so a
    /// later Save updates the same product instead of adding another.
    /// </summary>
    private int _id;

    public bool IsNew => _id == 0;
    public string Title => IsNew ? L.T("صنف جديد") : L.T("تعديل صنف");
    /// <summary>
    /// Uses the TrackStock value captured when the form opened, so ticking stock tracking in an
    /// unsaved form does not enable this command.
    /// </summary>
    public bool CanSetStock => !IsNew && _trackedOnOpen && Session.Can(Perm.InventoryAdjust);

    [RelayCommand]
    private void SetStock()
    {
        // Reloads the stored product instead of using the form fields, so the difference is
        // measured against the stock that is actually saved.
        var p = InventoryService.GetProduct(_id);
        if (p == null)
        {
            return;
        }
        // Products that track expiry are refused here, because changing their stock requires
        // choosing a batch.
        if (p.TrackExpiry)
        {
            Dialogs.Error(L.T("الصنف ده ليه تشغيلات وصلاحية — عدّل رصيده من «تسوية» في قائمة الأصناف عشان تختار التشغيلة."));
            return;
        }
        var actual = Dialogs.PromptNumber(p.Name, L.F("الرصيد الفعلي دلوقتي ({0}) — الرصيد في البرنامج {1}", p.Unit, p.StockText), p.StockQty);
        // A cancelled prompt or a negative count ends the command without recording anything.
        if (actual == null || actual < 0)
        {
            return;
        }
        // For example, stored 12 and counted 10 gives -2, which is recorded as an adjustment of
        // -2. Equal values record nothing.
        var diff = actual.Value - p.StockQty;
        if (diff == 0)
        {
            return;
        }
        if (!Dialogs.Confirm(L.F("تسجيل تسوية {0:+#,0.###;-#,0.###} {1} على «{2}» عشان الرصيد يبقى {3:#,0.###}؟", diff, p.Unit, p.Name, actual.Value)))
        {
            return;
        }
        // The average cost is passed only when stock increases; decreases pass null. If Guard.Run
        // returns false, the label is not refreshed and no message is sent.
        if (!Guard.Run(() => InventoryService.Adjust(p.Id, diff, MovementReason.Adjustment, L.T("تعديل الرصيد من شاشة الصنف"), diff > 0 ? p.AverageCost : null)))
        {
            return;
        }
        // If the product can no longer be loaded, the old text is kept. The message lets other
        // views that listen for ProductsChangedMessage reload.
        StockText = InventoryService.GetProduct(_id)?.StockText ?? StockText;
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
    }

    /// <summary>نسبة الربح من السعر والتكلفة</summary>
    public decimal Margin => SellPrice > 0 && CostPrice > 0 ? System.Math.Round((SellPrice - CostPrice) / SellPrice * 100, 1) : 0;
    /// <summary>
    /// Margin is 0 unless both prices are positive. For example, sell 50 and cost 40 gives
    /// (50-40)/50*100 = 20.0, shown as 20%.
    /// </summary>
    public string MarginText => L.F("هامش الربح {0:0.#}%", Margin);

    public string StockLabel => L.F("الرصيد الحالي: {0}", StockText);

    public string TaxHint => L.F("فاضي = نسبة القسم أو العامة ({0:0.##}%)", AppSettings.TaxRate);

    public ProductEditViewModel(Product? p = null, string? barcode = null)
    {
        // Set before LoadPortion runs, because that method excludes this Id from the candidates
        // and reads the recipe lines for it.
        _id = p?.Id ?? 0;
        LoadPortion();
        Variants = new VariantEditorViewModel(p);
        // VariantOf stays null for products without a parent, which keeps IsVariant false. A
        // parent that cannot be loaded gives "", which still counts as a variant.
        if (p?.ParentId is { } pid)
        {
            VariantOf = InventoryService.GetProduct(pid)?.Name ?? "";
        }
        if (p == null)
        {
            Barcode = barcode ?? "";
            Unit = UnitsList.FirstOrDefault() ?? L.T("قطعة");
            // Only new products get these defaults. Expiry tracking starts on only for pharmacies
            // with the feature enabled, and stock tracking starts off for the Services business
            // type.
            TrackExpiry = Features.Expiry && AppSettings.BusinessType == BusinessType.Pharmacy;
            TrackStock = AppSettings.BusinessType is not BusinessType.Services;
            return;
        }
        _id = p.Id;
        Name = p.Name;
        Barcode = p.Barcode ?? "";
        Code = p.Code ?? "";
        ScientificName = p.ScientificName ?? "";
        Brand = p.Brand ?? "";
        // Matched by Id against the loaded Categories list, so the selection is one of its items.
        // It becomes null if the category is not in that list.
        Category = Categories.FirstOrDefault(c => c.Id == p.CategoryId);
        Unit = p.Unit;
        SellPrice = p.SellPrice;
        CostPrice = p.CostPrice;
        WholesalePrice = p.WholesalePrice;
        MinSellPrice = p.MinSellPrice;
        // A null tax rate becomes empty text, which Save turns back into null. A rate of 12.5 is
        // shown as "12.5" and 14 as "14".
        TaxRateText = p.TaxRate?.ToString("0.##") ?? "";
        PackUnit = p.PackUnit ?? "";
        PackQty = p.PackQty;
        PackPrice = p.PackPrice;
        PackBarcode = p.PackBarcode ?? "";
        TrackStock = p.TrackStock;
        IsWeighed = p.IsWeighed;
        TrackExpiry = p.TrackExpiry;
        TrackSerial = p.TrackSerial;
        MinQty = p.MinQty;
        Location = p.Location ?? "";
        Supplier = Suppliers.FirstOrDefault(s => s.Id == p.SupplierId);
        ShowInPos = p.ShowInPos;
        PrintToKitchen = p.PrintToKitchen;
        Notes = p.Notes ?? "";
        IsActive = p.IsActive;
        StockText = p.StockText;
        // Captured once here, and read by CanSetStock.
        _trackedOnOpen = p.TrackStock;
        _image = ProductImageService.Get(p.Id);
        ImagePreview = ProductImages.ToImage(_image);
    }

    // ───── صورة الصنف
    private byte[]? _image;
    /// <summary>
    /// Save writes image storage only when this is true, so an untouched image is never rewritten.
    /// </summary>
    private bool _imageChanged;
    [ObservableProperty] private ImageSource? _imagePreview;
    public bool HasImage => ImagePreview != null;

    partial void OnImagePreviewChanged(ImageSource? value) => OnPropertyChanged(nameof(HasImage));

    [RelayCommand]
    private void PickImage()
    {
        var dlg = new OpenFileDialog { Filter = L.T("الصور") + "|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif" };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        Guard.Run(() =>
        {
            byte[] data;
            // Any failure while reading the file becomes an InvalidOperationException with a
            // localized message. In that case _image, _imageChanged and the preview are left
            // unchanged.
            try
            {
                data = ProductImages.FromFile(dlg.FileName);
            }
            catch (System.Exception)
            {
                throw new System.InvalidOperationException(L.T("الملف ده مش صورة أو نوعه مش مدعوم"));
            }
            _image = data;
            _imageChanged = true;
            ImagePreview = ProductImages.ToImage(data);
        });
    }

    [RelayCommand]
    private void RemoveImage()
    {
        // Flagging the change makes Save call ProductImageService.Set with null for this product.
        _image = null;
        _imageChanged = true;
        ImagePreview = null;
    }

    [RelayCommand]
    private void GenerateBarcode() => Guard.Run(() => Barcode = InventoryService.NextBarcode());

    /// <summary>
    /// The products a portion can draw from. LoadPortion fills this list.
    /// </summary>
    public List<Product> StockedProducts { get; private set; } = new();
    public VariantEditorViewModel Variants { get; }
    public string? VariantOf { get; }
    public bool IsVariant => VariantOf != null;
    /// <summary>
    /// Variants and portions cannot themselves have variants. OnIsPortionChanged refreshes this
    /// value.
    /// </summary>
    public bool CanVariants => !IsVariant && !IsPortion;
    public List<Category> Categories { get; } = InventoryService.GetCategories(false);
    public List<Supplier> Suppliers { get; } = SupplierService.GetActive();
    public string[] UnitsList { get; } = SeedService.UnitsFor(AppSettings.BusinessType).Select(u => L.T(u)).ToArray();
    public bool ShowPacks { get; } = Features.PackUnits;
    public bool ShowExpiry { get; } = Features.Expiry;
    public bool ShowWeighed { get; } = Features.Weighed;
    public bool ShowScientific { get; } = Features.ScientificName;
    public bool ShowKitchen { get; } = Features.Kitchen;
    // التكلفة والتوريد سر التاجر — ما نوريهمهاش لحد يبيع وبس
    public bool ShowCost { get; } = Session.Can(Perm.InventoryCost) || Session.Can(Perm.PurchasesManage);
    public string Currency { get; } = AppSettings.Currency;
    public bool TaxEnabled { get; } = AppSettings.TaxEnabled;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _barcode = "";
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _scientificName = "";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private Category? _category;
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private decimal _sellPrice;
    [ObservableProperty] private decimal _costPrice;
    [ObservableProperty] private decimal _wholesalePrice;
    [ObservableProperty] private decimal _minSellPrice;
    /// <summary>
    /// Starts at half a unit. LoadPortion overwrites it when the product already has a one-line
    /// recipe.
    /// </summary>
    [ObservableProperty] private decimal _portionQty = 0.5m;
    [ObservableProperty] private string _taxRateText = "";
    [ObservableProperty] private string _packUnit = "";
    [ObservableProperty] private decimal _packQty;
    [ObservableProperty] private decimal _packPrice;
    [ObservableProperty] private string _packBarcode = "";
    [ObservableProperty] private bool _trackStock = true;
    [ObservableProperty] private bool _isWeighed;
    [ObservableProperty] private bool _trackExpiry;
    [ObservableProperty] private bool _trackSerial;
    [ObservableProperty] private decimal _minQty;
    [ObservableProperty] private string _location = "";
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private bool _showInPos = true;
    /// <summary>
    /// Null is a third state beside true and false. It is copied unchanged to and from the product.
    /// </summary>
    [ObservableProperty] private bool? _printToKitchen = null;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _isActive = true;

    /// <summary>
    /// Margin and MarginText are computed values, so they are raised by hand whenever either price
    /// changes.
    /// </summary>
    partial void OnSellPriceChanged(decimal value)
    {
        OnPropertyChanged(nameof(Margin));
        OnPropertyChanged(nameof(MarginText));
    }

    partial void OnCostPriceChanged(decimal value)
    {
        OnPropertyChanged(nameof(Margin));
        OnPropertyChanged(nameof(MarginText));
    }

    /// <summary>الرصيد الافتتاحي (بيدخل كتسوية رسمية بالتكلفة) — بس لما الصنف يتضاف، بعد كده الرصيد بيتغير بالمشتريات والتسوية</summary>
    [ObservableProperty] private decimal _openingQty;
    /// <summary>
    /// BatchNo and Expiry go to SaveProduct together with OpeningQty.
    /// </summary>
    [ObservableProperty] private string _batchNo = "";
    [ObservableProperty] private DateTime? _expiry;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StockLabel))] private string _stockText = "";
    private bool _trackedOnOpen;

    /// <summary>جزء من صنف وبيتخصم من رصيده لما اللي ييجي يتباع (جبنة عسم بالفطار: سندوتش بيخصم 0.5 كجم من الجبنة بدل خصم من رصيده هو)</summary>
    [ObservableProperty] private bool _isPortion;
    [ObservableProperty] private Product? _portionOf;
    /// <summary>
    /// Records that a portion recipe existed on open. If the user unticks IsPortion, Save still
    /// calls RecipeService.Save, with an empty list, to remove it.
    /// </summary>
    private bool _hadPortion;
    /// <summary>
    /// Set when the recipe has more than one line. This disables portion editing, so Save never
    /// replaces that recipe.
    /// </summary>
    public bool HasFullRecipe { get; private set; }
    public bool CanPortion => !HasFullRecipe;
    public string PortionHint => PortionOf != null ? L.F("كل 1 بيتباع من الصنف ده بيخصم {0:0.###} {1} من «{2}» (رصيده {3})", PortionQty, PortionOf.Unit, PortionOf.Name, PortionOf.StockText) : L.T("اختار الصنف اللي بيتخصم منه");

    /// <summary>
    /// Ticking portion turns stock tracking off. Unticking it does not turn tracking back on.
    /// </summary>
    partial void OnIsPortionChanged(bool value)
    {
        if (value)
        {
            TrackStock = false;
        }
        OnPropertyChanged(nameof(CanVariants));
    }

    partial void OnPortionOfChanged(Product? value) => OnPropertyChanged(nameof(PortionHint));

    partial void OnPortionQtyChanged(decimal value) => OnPropertyChanged(nameof(PortionHint));

    /// <summary>ربع/نص حبة/نص كوب — حتة في دقيقة وأنت قاعد</summary>
    [RelayCommand]
    private void SetPortion(string? q)
    {
        // Text that cannot be parsed leaves PortionQty unchanged.
        if (Num.TryParse(q, out var d))
        {
            PortionQty = d;
        }
    }

    private void LoadPortion()
    {
        // Candidates are every product that tracks stock except this one, ordered by name.
        StockedProducts = InventoryService.Search(new ProductFilter()).Where(x => x.TrackStock && x.Id != _id).OrderBy(x => x.Name).ToList();
        if (_id == 0)
        {
            return;
        }
        var lines = RecipeService.Lines(_id);
        // مكون واحد بكمية بسيطة = جزء من صنف بيتخصم من رصيده. غير كده وصفة على الأكل.
        if (lines.Count == 1)
        {
            _hadPortion = true;
            IsPortion = true;
            // PortionOf becomes null if the component no longer tracks stock, because it is then
            // missing from StockedProducts.
            PortionOf = StockedProducts.FirstOrDefault(x => x.Id == lines[0].Component.Id);
            PortionQty = lines[0].Row.Qty;
        }
        else if (lines.Count > 1)
        {
            HasFullRecipe = true;
        }
    }

    public Product? Saved { get; private set; }
    /// <summary>
    /// Raised with true after a successful save and with false on cancel.
    /// </summary>
    public event System.Action<bool>? Close;

    [RelayCommand]
    private void Save()
    {
        decimal? tax = null;
        // A trailing percent sign is allowed, so "14%" parses as 14. Empty text stores null.
        if (!string.IsNullOrWhiteSpace(TaxRateText))
        {
            if (!Num.TryParse(TaxRateText.TrimEnd('%'), out var t))
            {
                Dialogs.Error(L.T("نسبة الضريبة مش رقم"));
                return;
            }
            tax = t;
        }
        var input = new Product
        {
            Id = _id, Name = Name, Barcode = Barcode, Code = Code, ScientificName = ScientificName,
            Brand = Brand, CategoryId = Category?.Id, Unit = Unit, SellPrice = SellPrice,
            CostPrice = CostPrice, WholesalePrice = WholesalePrice, MinSellPrice = MinSellPrice, TaxRate = tax,
            PackUnit = PackUnit, PackQty = PackQty, PackPrice = PackPrice, PackBarcode = PackBarcode,
            TrackStock = TrackStock, IsWeighed = IsWeighed, TrackExpiry = TrackExpiry,
            TrackSerial = TrackSerial, MinQty = MinQty, Location = Location,
            SupplierId = Supplier?.Id, ShowInPos = ShowInPos, PrintToKitchen = PrintToKitchen, Notes = Notes, IsActive = IsActive
        };
        if (IsPortion)
        {
            if (PortionOf == null)
            {
                Dialogs.Error(L.T("اختار الصنف اللي بيتخصم من مخزونه"));
                return;
            }
            if (PortionQty <= 0)
            {
                Dialogs.Error(L.T("اكتب الكمية اللي بتتخصم (مثلاً 0.5 للنص)"));
                return;
            }
            // مافيش مخزون مستقل للجزء نفسه — ده بياخد من الصنف الأصلي
            input.TrackStock = false;
        }
        // Variants are generated only for a new product that is not a portion or variant and has
        // variants defined.
        var withVariants = IsNew && CanVariants && Variants.Any;
        if (withVariants && Variants.TooMany)
        {
            Dialogs.Error(L.F("أقصى {0} شكل للصنف الواحد", VariantService.MaxVariants));
            return;
        }
        // الرصيد الافتتاحي بيدخل بتاريخ انتهاء محدد — صنف ليه صلاحية لازم ييجي بتاريخه
        if (IsNew && OpeningQty > 0 && TrackExpiry && Expiry == null && !withVariants)
        {
            Dialogs.Error(L.T("الصنف ليه صلاحية — اكتب تاريخ انتهاء الرصيد الافتتاحي"));
            return;
        }
        Product? saved = null;
        // The opening quantity goes in only for a new product without variants; otherwise 0 is
        // passed. CostPrice goes with it.
        if (!Guard.Run(() => saved = InventoryService.SaveProduct(input, IsNew && !withVariants ? OpeningQty : 0,
            CostPrice, BatchNo, Expiry)))
        {
            return;
        }
        // The new Id is kept even if a later step fails, so saving again updates this product.
        if (saved != null)
        {
            _id = saved.Id;
        }
        // الصورة بعد ما الصنف يتحفظ (لازم الـ id) — ولو ما اتغيرتش الصورة ما نلمسش التخزين أصلاً
        if (_imageChanged && saved != null
            && !Guard.Run(() => ProductImageService.Set(saved.Id, _image)))
        {
            // The product is already stored at this point. Returning keeps the form open without
            // raising Close.
            return;
        }
        // الجزء بيتحفظ كوصفة بمكون واحد — ولو اتلغى بنمسح الوصفة
        if (saved != null && CanPortion && (IsPortion || _hadPortion)
            && !Guard.Run(() => RecipeService.Save(saved.Id, IsPortion
                ? new[] { (PortionOf!.Id, PortionQty) } : Array.Empty<(int, decimal)>())))
        {
            // Only a product without a full recipe gets here. It saves either the single component
            // line or an empty list that clears the old portion.
            return;
        }
        // أصناف الوحدات بتتعمل بعد الحفظ عشان كل شكل يرتبط بصنف أب فعلي
        if (withVariants && saved != null)
        {
            // The information message appears only when GenerateFor returns a count rather than
            // null.
            var made = Variants.GenerateFor(saved.Id);
            if (made is { } n)
            {
                Dialogs.Info(L.F("تم حفظ الصنف — واتعمل {0} شكل: افتح الصنف تاني عشان تكتب الباركود والسعر لكل شكل لو مختلف، والرصيد بيدخل بالمشتريات أو التسوية.", n));
            }
        }
        // Saved is set just before Close(true), so whoever handles the event can read it.
        Saved = saved;
        Close?.Invoke(true);
    }

    /// <summary>
    /// Closes without saving. Saved stays null.
    /// </summary>
    [RelayCommand] private void Cancel() => Close?.Invoke(false);
}
