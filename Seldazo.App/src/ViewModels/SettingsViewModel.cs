/*
 * Backs the settings screen. Every observable field starts from the stored settings, feature
 * flags, module switches or service statics, so the screen opens on what is saved. The constructor
 * then sets the list-backed selections while two flags, _loaded and _labelsReady, are still false.
 * Those flags keep the change handlers from overwriting loaded values or drawing label previews
 * too early. Most edits stay on this object until Save writes them all inside one Guard.Run and
 * then restarts or notifies other screens. A few commands act at once: the scale and label tests,
 * logo pick and remove, table deletion and data reset.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Each field is seeded from AppSettings when the object is built. Edits only reach storage
    /// through Save, which trims the text fields before writing them back.
    /// </summary>
    [ObservableProperty] private string _shopName = AppSettings.ShopName;
    [ObservableProperty] private string _shopPhone = AppSettings.ShopPhone;
    /// <summary>
    /// Read from the generic key with an empty default, but Save writes it back through
    /// DailySummary.OwnerWhatsApp rather than AppSettings.
    /// </summary>
    [ObservableProperty]
    private string _ownerWhatsApp = AppSettings.Get("OwnerWhatsApp", "");
    [ObservableProperty] private string _shopAddress = AppSettings.ShopAddress;
    [ObservableProperty] private string _taxNumber = AppSettings.TaxNumber;
    [ObservableProperty] private string _commercialRegister = AppSettings.CommercialRegister;
    [ObservableProperty] private string _currency = AppSettings.Currency;

    /// <summary>
    /// Built once per screen instance. A hand-typed currency that Save adds to
    /// AppSettings.CustomCurrencies appears in this list only after the screen is rebuilt, if
    /// Markets.CurrencyOptions reads that list.
    /// </summary>
    public List<string> CurrencyOptions { get; } = Markets.CurrencyOptions();
    /// <summary>
    /// The values "ar" and "en" are what Save stores as the language and compares against
    /// L.Language to decide whether to restart.
    /// </summary>
    public List<Option<string>> Languages { get; } =
        [new("ar", "العربية"), new("en", "English")];
    /// <summary>
    /// Null at Save time counts as "ar".
    /// </summary>
    [ObservableProperty] private Option<string>? _selectedLanguage;
    /// <summary>
    /// The market the firm sells in. Choosing one applies its currency
    /// and offers its suggested tax rate.
    /// </summary>
    [ObservableProperty] private Market? _selectedMarket;
    /// <summary>
    /// Exposed straight from Markets.All; the selected entry is found in the constructor through
    /// Markets.Current.
    /// </summary>
    public IReadOnlyList<Market> MarketOptions => Markets.All;
    /// <summary>
    /// Trimmed on save.
    /// </summary>
    [ObservableProperty] private string _receiptFooter = AppSettings.ReceiptFooter;

    /// <summary>Set once the constructor has filled the screen — before that,
    /// market and business changes must not rewrite the other settings.</summary>
    private bool _loaded;

    /// <summary>
    /// Invoked from the theme swatches; a null preset does nothing. Only the two colour strings
    /// change here; whether a restart is offered is decided in Save by comparing them with the
    /// stored pair.
    /// </summary>
    [RelayCommand]
    private void PickTheme(AppTheme.Preset? p)
    {
        if (p == null) return;
        AppColor = p.Accent;
        AppInk = p.Ink;
    }

    /// <summary>Accent and ink colours, as hex strings.</summary>
    [ObservableProperty] private string _appColor =
        string.IsNullOrWhiteSpace(AppSettings.AppColor) ? AppTheme.DefaultAccent : AppSettings.AppColor;
    /// <summary>
    /// A blank stored value falls back to the default. An untouched screen therefore holds exactly
    /// the default pair, which Save recognises and stores as empty strings.
    /// </summary>
    [ObservableProperty] private string _appInk =
        string.IsNullOrWhiteSpace(AppSettings.AppInk) ? AppTheme.DefaultInk : AppSettings.AppInk;
    /// <summary>
    /// Presets passed to PickTheme come from this list.
    /// </summary>
    public IReadOnlyList<AppTheme.Preset> ThemePresets { get; } = AppTheme.Presets;
    /// <summary>
    /// The constructor picks the stored business type from this list with First, so a stored type
    /// with no option here throws.
    /// </summary>
    public List<Option<BusinessType>> BusinessTypes { get; } = Options.BusinessTypes;
    /// <summary>
    /// Set in the constructor before _loaded is true, so loading the saved type does not replace
    /// the feature flags read from Features.
    /// </summary>
    [ObservableProperty] private Option<BusinessType>? _business;

    /// <summary>
    /// Feature flags start from Features. After load, OnBusinessChanged overwrites them with a
    /// per-type preset, and Save compares them with Features to decide whether the shell must be
    /// rebuilt.
    /// </summary>
    [ObservableProperty] private bool _fTables = Features.Tables;
    [ObservableProperty] private bool _fOrderTypes = Features.OrderTypes;
    [ObservableProperty] private bool _fKitchen = Features.Kitchen;
    [ObservableProperty] private bool _fExpiry = Features.Expiry;
    [ObservableProperty] private bool _fScientific = Features.ScientificName;
    [ObservableProperty] private bool _fPacks = Features.PackUnits;
    [ObservableProperty] private bool _fWeighed = Features.Weighed;
    [ObservableProperty] private bool _fGrid = Features.ProductGrid;
    /// <summary>
    /// Shift closing and accounting are kept on their services rather than AppSettings, and both
    /// count toward modulesChanged in Save.
    /// </summary>
    [ObservableProperty] private bool _shiftCloseEnabled = ShiftService.Enabled;
    [ObservableProperty] private bool _accountingEnabled = Seldazo.Core.Services.AccountingService.Enabled;
    [ObservableProperty] private bool _modRecipes = Seldazo.Core.Services.Modules.Recipes;
    [ObservableProperty] private bool _modLoyalty = Seldazo.Core.Services.Modules.Loyalty;
    [ObservableProperty] private bool _modInstallments = Seldazo.Core.Services.Modules.Installments;
    [ObservableProperty] private bool _modSubscriptions = Seldazo.Core.Services.Modules.Subscriptions;
    [ObservableProperty] private bool _modRepairs = Seldazo.Core.Services.Modules.Repairs;
    [ObservableProperty] private bool _modBookings = Seldazo.Core.Services.Modules.Bookings;
    [ObservableProperty] private bool _modRentals = Seldazo.Core.Services.Modules.Rentals;
    [ObservableProperty] private bool _modOptical = Seldazo.Core.Services.Modules.Optical;
    [ObservableProperty] private bool _modHr = Seldazo.Core.Services.Modules.Hr;
    [ObservableProperty] private bool _modAssets = Seldazo.Core.Services.Modules.Assets;
    [ObservableProperty] private bool _modProcurement = Seldazo.Core.Services.Modules.Procurement;
    [ObservableProperty] private bool _modBi = Seldazo.Core.Services.Modules.Bi;

    /// <summary>
    /// Save rejects values outside 0 to 100. A market change can replace this value after a
    /// confirmation.
    /// </summary>
    [ObservableProperty] private decimal _taxRate = AppSettings.TaxRate;
    [ObservableProperty] private bool _taxEnabled = AppSettings.TaxEnabled;
    [ObservableProperty] private bool _pricesIncludeTax = AppSettings.PricesIncludeTax;
    [ObservableProperty] private bool _purchasePricesIncludeTax = AppSettings.PurchasePricesIncludeTax;
    [ObservableProperty] private bool _allowCreditSales = AppSettings.AllowCreditSales;
    [ObservableProperty] private bool _blockNegativeStock = AppSettings.BlockNegativeStock;
    [ObservableProperty] private bool _blockBelowCost = AppSettings.BlockBelowCost;
    [ObservableProperty] private bool _tamaraEnabled = AppSettings.TamaraEnabled;
    [ObservableProperty] private bool _tabbyEnabled = AppSettings.TabbyEnabled;

    /// <summary>
    /// Validated to 0 to 100 in Save, like the tax rate.
    /// </summary>
    [ObservableProperty] private decimal _servicePercent = AppSettings.ServicePercent;
    [ObservableProperty] private bool _serviceOnAll = AppSettings.ServiceOnAll;

    /// <summary>
    /// A single fee value, saved as is. The list form is DeliveryFees below.
    /// </summary>
    [ObservableProperty] private decimal _deliveryFee = AppSettings.DeliveryFee;

    /// <summary>
    /// Free text that Save normalises. It splits on comma, Arabic comma, space and semicolon, drops
    /// entries that Num.TryParse rejects or that are below zero, formats with at most two decimals
    /// and removes duplicates. For example, "10، 15;15 7.50" becomes "10, 15, 7.5" when each entry
    /// parses.
    /// </summary>
    [ObservableProperty] private string _deliveryFees = AppSettings.DeliveryFees;

    [ObservableProperty] private bool _posSound = AppSettings.PosSound;

    /// <summary>
    /// Trimmed on save; null is stored as an empty string.
    /// </summary>
    [ObservableProperty] private string _kitchenPrinter = AppSettings.KitchenPrinter;
    [ObservableProperty] private bool _autoKitchenPrint = AppSettings.AutoKitchenPrint;
    [ObservableProperty] private bool _kitchenAllItems = AppSettings.KitchenAllItems;

    /// <summary>
    /// Filled by LoadNumberRows with one row per invoice type: sale, sale return, purchase and
    /// purchase return, in that order.
    /// </summary>
    public ObservableCollection<NumberRow> NumberRows { get; } = new();
    /// <summary>سنة التأريخ في الأرقام التسلسلية.</summary>
    [ObservableProperty] private bool _numberWithYear = SalesService.NumberWithYear;
    /// <summary>كم خانة رقم في الفاتورة.</summary>
    [ObservableProperty] private int _numberDigits = SalesService.NumberDigits;
    /// <summary>
    /// The choices offered for the digit count.
    /// </summary>
    public IReadOnlyList<int> DigitOptions { get; } = [3, 4, 5, 6, 7, 8];
    /// <summary>
    /// Save stores true only when the logo file actually exists, whatever this checkbox says.
    /// </summary>
    [ObservableProperty] private bool _receiptLogo = AppSettings.ReceiptLogo;
    /// <summary>
    /// When saved as true, Save also records the current session user for automatic login.
    /// </summary>
    [ObservableProperty] private bool _stayLoggedIn = AppSettings.StayLoggedIn;

    /// <summary>
    /// Decoded once from the logo file at construction. PickLogo and RemoveLogo replace it
    /// afterwards.
    /// </summary>
    [ObservableProperty] private System.Windows.Media.ImageSource? _logoPreview = LoadLogo();

    /// <summary>
    /// The order matters. The market and business selections are set while _loaded is false, so
    /// their handlers neither change currency, ask about tax nor reset features. _loaded becomes
    /// true only after the numbering rows exist. The label size and mode are set while _labelsReady
    /// is false, so exactly one preview is drawn at the end.
    /// </summary>
    public SettingsViewModel()
    {
        SelectedMarket = Markets.Current;
        SelectedLanguage = Languages.First(x => x.Value == Core.Localization.L.Language);
        Business = BusinessTypes.First(b => b.Value == AppSettings.BusinessType);
        LoadNumberRows();
        _loaded = true;
        RefreshLicenseInfo();
        RefreshPorts();
        LoadTables();
        // Shows a connected message, else the scale's last error, else a plain "not connected"
        // text.
        ScaleStatus = ScaleService.Instance.IsConnected
            ? Core.Localization.L.T("متصل ✓")
            : ScaleService.Instance.LastError ?? Core.Localization.L.T("غير متصل");
        // An unknown saved size falls back to the first size. First, on the next line and in the
        // language and business-type lookups above, throws if the saved value is not in its list.
        LabelSize = LabelSizes.FirstOrDefault(s => s.Value == AppSettings.LabelSize) ?? LabelSizes[0];
        LabelMode = LabelModes.First(m => m.Value == AppSettings.LabelMode);
        // Runs before _labelsReady so the printer combo already holds the saved printer name when
        // the preview is first built.
        RefreshPrinters();
        _labelsReady = true;
        RefreshPreview();
    }

    /// <summary>
    /// Fires on user changes only once _loaded is set. A market coded "OTHER" keeps the current
    /// currency. Any other market copies its currency at once. The tax rate is replaced only if the
    /// user accepts the dialog, which shows the market name and its tax note.
    /// </summary>
    partial void OnSelectedMarketChanged(Market? value)
    {
        if (!_loaded || value == null) return;
        if (value.Code != "OTHER") Currency = value.Currency;
        if (Seldazo.App.Infrastructure.Dialogs.Confirm(
                Core.Localization.L.F("تطبيق الضريبة المقترحة لـ{0}؟\n\n{1}\n\n(يمكنك تعديلها يدوياً بعد ذلك)",
                    value.Name, value.TaxNote),
                Core.Localization.L.T("الضريبة")))
            TaxRate = value.TaxRate;
    }

    /// <summary>
    /// Applies a preset that overwrites any manual flag toggles. Restaurant turns on tables, order
    /// types and kitchen, and turns off packs, weighed and pharmacy fields. Pharmacy turns on
    /// expiry and scientific name and turns off the product grid. Supermarket turns on weighed
    /// items. Every non-Restaurant type keeps packs on, and every non-Pharmacy type keeps the grid
    /// on.
    /// </summary>
    partial void OnBusinessChanged(Option<BusinessType>? value)
    {
        if (!_loaded || value == null) return;
        var type = value.Value;
        FTables = FOrderTypes = FKitchen = type == BusinessType.Restaurant;
        FExpiry = FScientific = type == BusinessType.Pharmacy;
        // Pack units are on for every type except Restaurant.
        FPacks = type is not BusinessType.Restaurant;
        FWeighed = type == BusinessType.Supermarket;
        FGrid = type != BusinessType.Pharmacy;
    }

    /// <summary>
    /// ShowTablesSetup is computed from FTables, so its change has to be raised by hand.
    /// </summary>
    partial void OnFTablesChanged(bool value) => OnPropertyChanged(nameof(ShowTablesSetup));
    partial void OnNumberWithYearChanged(bool value) => RefreshNumberPreview();
    partial void OnNumberDigitsChanged(int value) => RefreshNumberPreview();

    /// <summary>
    /// Rebuilds the rows from SalesService's stored prefix and next sequence number. LoadedNext
    /// keeps the loaded counter so SaveNumbering can tell user edits apart. Changed points back at
    /// RefreshNumberPreview so editing a row re-renders every preview.
    /// </summary>
    private void LoadNumberRows()
    {
        NumberRows.Clear();
        foreach (var (type, label, key) in new (InvoiceType, string, string)[]
                 {
                     (InvoiceType.Sale, Core.Localization.L.T("فاتورة بيع"), "SalePrefix"),
                     (InvoiceType.SaleReturn, Core.Localization.L.T("مرتجع مبيعات"), "SaleReturnPrefix"),
                     (InvoiceType.Purchase, Core.Localization.L.T("فاتورة شراء"), "PurchasePrefix"),
                     (InvoiceType.PurchaseReturn, Core.Localization.L.T("مرتجع مشتريات"), "PurchaseReturnPrefix")
                 })
        {
            // Read once and used for both Next and LoadedNext, so an unedited row starts with the
            // two equal.
            var next = SalesService.NextSeq(type);
            NumberRows.Add(new NumberRow
            {
                Type = type, Label = label, Key = key, Prefix = SalesService.Prefix(type),
                Next = next, LoadedNext = next, Changed = RefreshNumberPreview
            });
        }
        // Rows were added with Preview empty; this fills them.
        RefreshNumberPreview();
    }

    /// <summary>
    /// Builds each preview as PREFIX-[year-]padded number. For example, prefix " inv " with the
    /// year off, 5 digits and Next 42 gives "INV-00042". A Next of 0 or below is shown as 1. With
    /// the year on, the current four-digit year and a dash are inserted after the prefix.
    /// </summary>
    private void RefreshNumberPreview()
    {
        foreach (var row in NumberRows)
        {
            var prefix = (row.Prefix ?? "").Trim().ToUpperInvariant();
            var year = NumberWithYear ? DateTime.Now.ToString("yyyy") + "-" : "";
            row.Preview = prefix + "-" + year + Math.Max(1L, row.Next).ToString("D" + NumberDigits);
        }
    }

    /// <summary>
    /// Runs inside Save's Guard.Run, so the exceptions thrown here abort the save. Prefixes are
    /// trimmed, upper-cased and reduced to ASCII letters and digits, so " in-v1 " becomes "INV1".
    /// Each must be 1 to 8 characters, and the four must differ after cleaning. For example, "s-1"
    /// and "S1" both become "S1" and are rejected.
    /// </summary>
    private void SaveNumbering()
    {
        var prefixes = NumberRows
            .Select(r => new string((r.Prefix ?? "").Trim().ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray()))
            .ToList();
        if (prefixes.Any(p => p.Length is 0 or > 8))
            throw new InvalidOperationException(Core.Localization.L.T("البادئة من حرف لـ 8 حروف أو أرقام إنجليزي"));
        if (prefixes.Distinct().Count() != prefixes.Count)
            throw new InvalidOperationException(Core.Localization.L.T("كل نوع فاتورة لازم يبقى له بادئة مختلفة"));

        // prefixes was built in the same order as NumberRows, so index i pairs each cleaned prefix
        // with its row's settings key.
        for (var i = 0; i < NumberRows.Count; i++)
            AppSettings.Set(NumberRows[i].Key, prefixes[i]);
        AppSettings.Set("InvNumYear", NumberWithYear.ToString());
        // Digits are stored clamped to 3–9. The option list only offers 3–8.
        AppSettings.Set("InvNumDigits", Math.Clamp(NumberDigits, 3, 9).ToString());
        foreach (var row in NumberRows)
        {
            // The sequence is written only when the user edited it, or when the stored counter is
            // behind it, as after a prefix change; a counter that invoices moved past it is kept.
            // Values below 1 are never written.
            if (row.Next >= 1 && (row.Next != row.LoadedNext || row.Next > SalesService.NextSeq(row.Type)))
                SalesService.SetNextSeq(row.Type, row.Next);
        }
        // Reloads so LoadedNext and the prefixes match what was just stored. Without it, a second
        // save could treat an unchanged Next as an edit.
        LoadNumberRows();
    }

    /// <summary>
    /// Not raised automatically when LogoPreview changes; PickLogo and RemoveLogo raise it
    /// explicitly.
    /// </summary>
    public bool HasLogo => LogoPreview != null;

    /// <summary>
    /// OnLoad caching reads the whole file during EndInit, so the image does not keep the file
    /// open. PickLogo can then overwrite it and RemoveLogo can delete it. IgnoreImageCache makes a
    /// file replaced at the same path decode afresh. Freeze makes the bitmap usable from any
    /// thread. A missing file or any decode error yields null.
    /// </summary>
    private static System.Windows.Media.ImageSource? LoadLogo()
    {
        try
        {
            if (!File.Exists(AppSettings.LogoPath)) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bmp.UriSource = new Uri(AppSettings.LogoPath);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// A cancelled dialog leaves everything unchanged. Otherwise the chosen image is decoded at
    /// most 600 pixels wide (height scales with it), re-encoded as PNG over the logo path, reloaded
    /// for the preview and switched on for receipts. Errors are handled by Guard.Run.
    /// </summary>
    [RelayCommand]
    private void PickLogo()
    {
        var dlg = new OpenFileDialog { Filter = Core.Localization.L.T("صور") + "|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog() != true) return;
        Guard.Run(() =>
        {
            // Normalise to a bounded PNG — a 12MP photo on every receipt and
            // giant XPS jobs is the kind of quiet disaster that shows up weeks
            // later as slow printing.
            var src = new System.Windows.Media.Imaging.BitmapImage();
            src.BeginInit();
            src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            src.UriSource = new Uri(dlg.FileName);
            src.DecodePixelWidth = 600;  // never store more than we print
            src.EndInit();

            // The logo's folder may not exist yet on a fresh install path, so it is created before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.LogoPath)!);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            using (var fs = File.Create(AppSettings.LogoPath))
                enc.Save(fs);

            LogoPreview = LoadLogo();
            ReceiptLogo = true;
            OnPropertyChanged(nameof(HasLogo));
        });
    }

    /// <summary>
    /// Deletes the stored logo file at once, not at Save, and turns the receipt logo off.
    /// </summary>
    [RelayCommand]
    private void RemoveLogo()
    {
        Guard.Run(() =>
        {
            if (File.Exists(AppSettings.LogoPath)) File.Delete(AppSettings.LogoPath);
            LogoPreview = null;
            ReceiptLogo = false;
            OnPropertyChanged(nameof(HasLogo));
        });
    }

    /// <summary>
    /// Editable copies of the dining tables. An Id of 0 marks a row added on this screen and not
    /// yet stored.
    /// </summary>
    public ObservableCollection<TableEdit> Tables { get; } = [];

    /// <summary>
    /// Copies the stored tables into editable rows, turning a null area into an empty string for
    /// the text box.
    /// </summary>
    private void LoadTables()
    {
        Tables.Clear();
        foreach (var t in OrderService.GetTables(false))
            Tables.Add(new TableEdit { Id = t.Id, Name = t.Name, Area = t.Area ?? "",
                Seats = t.Seats, SortOrder = t.SortOrder, IsActive = t.IsActive });
    }

    /// <summary>
    /// Saved as is; no range check is applied here.
    /// </summary>
    [ObservableProperty] private int _expiryAlertDays = AppSettings.ExpiryAlertDays;
    [ObservableProperty] private bool _blockExpired = AppSettings.BlockExpired;
    /// <summary>يفرض تاريخ الصلاحية عند شراء الأصناف إلي يضبط لها تنبيه صلاحية.</summary>
    [ObservableProperty] private bool _requireExpiryOnPurchase =
        AppSettings.GetBool("RequireExpiryOnPurchase", true);

    //  ═══ سياسة المخزون وتذييل الفواتير ═════════════════════════════════
    [ObservableProperty] private int _slowDays = StockAlertService.SlowDays;

    //  ═══ ميزان الخضار — صيغة الباركود ═════════════════════════════════
    [ObservableProperty] private string _scalePrefixes = AppSettings.ScaleBarcodePrefixes;
    /// <summary>
    /// These barcode layout fields feed both TestScaleBarcode, which uses the unsaved values, and
    /// Save.
    /// </summary>
    [ObservableProperty] private int _scaleCodeLength = AppSettings.ScaleBarcodeCodeLength;
    [ObservableProperty] private int _scaleValueLength = AppSettings.ScaleBarcodeValueLength;
    [ObservableProperty] private bool _scaleIsPrice = AppSettings.ScaleBarcodeIsPrice;
    /// <summary>
    /// Save replaces zero or negative divisors with 1000.
    /// </summary>
    [ObservableProperty] private decimal _scaleDivisor = AppSettings.ScaleBarcodeDivisor;
    /// <summary>
    /// Input for the barcode test only; it is never saved.
    /// </summary>
    [ObservableProperty] private string _scaleTest = "";
    [ObservableProperty] private string _scaleTestResult = "";

    //  ═══ طباعة الفواتير ═══════════════════════════════════════════════
    public List<string> Papers { get; } = ["80mm", "58mm", "A4"];
    /// <summary>
    /// Chosen from Papers and saved as is.
    /// </summary>
    [ObservableProperty] private string _receiptPaper = AppSettings.ReceiptPaper;
    [ObservableProperty] private bool _printDirect = AppSettings.PrintDirect;
    [ObservableProperty] private bool _printAfterSave = AppSettings.PrintAfterSave;

    //  ═══ طباعة التيكيت ══════════════════════════════════════════
    public IReadOnlyList<Option<string>> LabelSizes => LabelPrinter.Sizes;
    /// <summary>
    /// The values "windows" and "zpl" are what ApplyLabelSettings stores and what IsZpl checks. The
    /// constructor selects the stored one with First, so any other stored value throws.
    /// </summary>
    public List<Option<string>> LabelModes { get; } =
    [
        new("windows", Core.Localization.L.T("تعريف الطابعة العادي (أي طابعة تيكيت)")),
        new("zpl", Core.Localization.L.T("Zebra ZPL مباشرة"))
    ];
    /// <summary>
    /// DPI choices offered for the label printer.
    /// </summary>
    public List<int> Dpis { get; } = [203, 300, 600];

    /// <summary>
    /// The "custom" value enables the width and height boxes. Save refuses a custom size under 15 ×
    /// 8 mm.
    /// </summary>
    [ObservableProperty] private Option<string>? _labelSize;
    [ObservableProperty] private decimal _labelWidth = AppSettings.LabelWidthMm;
    [ObservableProperty] private decimal _labelHeight = AppSettings.LabelHeightMm;
    [ObservableProperty] private bool _labelShowShop = AppSettings.LabelShowShop;
    [ObservableProperty] private bool _labelShowPrice = AppSettings.LabelShowPrice;
    [ObservableProperty] private Option<string>? _labelMode;
    /// <summary>
    /// Trimmed when applied; RefreshPrinters keeps this name in the list even when no installed
    /// printer has it.
    /// </summary>
    [ObservableProperty] private string _labelPrinterName = AppSettings.LabelPrinter;
    [ObservableProperty] private int _labelDpi = AppSettings.LabelDpi;
    /// <summary>
    /// Replaced whole by RefreshPrinters, so binding sees a new list rather than edits.
    /// </summary>
    [ObservableProperty] private List<string> _printers = [];
    /// <summary>معاينة التيكيت بالمقاس والاختيارات الحالية.</summary>
    [ObservableProperty] private object? _labelPreview;

    /// <summary>بيتعبي بعد بناء القوائم — قبلها أي تغيير مش لازم يعمل عمليات ورق.</summary>
    private bool _labelsReady;

    /// <summary>
    /// Raised by hand from OnLabelSizeChanged.
    /// </summary>
    public bool IsCustomLabel => LabelSize?.Value == "custom";
    /// <summary>
    /// Raised by hand from OnLabelModeChanged.
    /// </summary>
    public bool IsZpl => LabelMode?.Value == "zpl";

    /// <summary>
    /// Writes every label field to stored settings. With nothing selected, it falls back to size
    /// "50x25" and mode "windows". TestLabel calls it too, so a test print persists these values
    /// even without Save.
    /// </summary>
    private void ApplyLabelSettings()
    {
        AppSettings.LabelSize = LabelSize?.Value ?? "50x25";
        AppSettings.LabelWidthMm = LabelWidth;
        AppSettings.LabelHeightMm = LabelHeight;
        AppSettings.LabelShowShop = LabelShowShop;
        AppSettings.LabelShowPrice = LabelShowPrice;
        AppSettings.LabelMode = LabelMode?.Value ?? "windows";
        AppSettings.LabelPrinter = (LabelPrinterName ?? "").Trim();
        AppSettings.LabelDpi = LabelDpi;
    }

    /// <summary>بيبني نفس الصورة اللي هتطلع على التيكيت — مقاس ونص حقيقيين.</summary>
    private void RefreshPreview()
    {
        // Skipped until the constructor has finished building the lists, so the size and mode set
        // during construction do not each trigger a preview.
        if (!_labelsReady) return;
        // The preview reads the saved settings, so apply the in-progress
        // choice first — otherwise it shows the size you had, not the one
        // you just picked. This does NOT emit barcode paper.
        var snapshot = (
            AppSettings.LabelSize, AppSettings.LabelWidthMm, AppSettings.LabelHeightMm,
            AppSettings.LabelShowShop, AppSettings.LabelShowPrice);
        try
        {
            AppSettings.LabelSize = LabelSize?.Value ?? "50x25";
            AppSettings.LabelWidthMm = LabelWidth;
            AppSettings.LabelHeightMm = LabelHeight;
            AppSettings.LabelShowShop = LabelShowShop;
            AppSettings.LabelShowPrice = LabelShowPrice;
            // Only the five size and content values are swapped in. Mode, printer and DPI keep
            // their stored values while the preview is built.
            LabelPreview = LabelPrinter.Preview();
        }
        finally
        {
            // Put the saved settings back — only Save or a test print applies them.
            (AppSettings.LabelSize, AppSettings.LabelWidthMm, AppSettings.LabelHeightMm,
                AppSettings.LabelShowShop, AppSettings.LabelShowPrice) = snapshot;
        }
    }

    /// <summary>
    /// If the stored printer is missing from the installed list, it is inserted at the top. The
    /// combo can then still display it instead of showing an empty choice.
    /// </summary>
    [RelayCommand]
    private void RefreshPrinters()
    {
        var list = LabelPrinter.Printers();
        if (!string.IsNullOrWhiteSpace(LabelPrinterName) && !list.Contains(LabelPrinterName))
            list.Insert(0, LabelPrinterName);
        Printers = list;
    }

    /// <summary>
    /// A size change both toggles the custom-size boxes and redraws the preview.
    /// </summary>
    partial void OnLabelSizeChanged(Option<string>? value)
    {
        OnPropertyChanged(nameof(IsCustomLabel));
        RefreshPreview();
    }
    partial void OnLabelWidthChanged(decimal value) => RefreshPreview();
    partial void OnLabelHeightChanged(decimal value) => RefreshPreview();
    partial void OnLabelShowShopChanged(bool value) => RefreshPreview();
    partial void OnLabelShowPriceChanged(bool value) => RefreshPreview();
    /// <summary>
    /// A mode change only toggles the ZPL-specific fields; the preview is not redrawn.
    /// </summary>
    partial void OnLabelModeChanged(Option<string>? value) =>
        OnPropertyChanged(nameof(IsZpl));

    /// <summary>
    /// Prints one fixed sample label with a test name, a fixed barcode, a price of 2.55 and a unit,
    /// using the settings just applied. Print errors go through Guard.Run.
    /// </summary>
    [RelayCommand]
    private void TestLabel()
    {
        ApplyLabelSettings();
        Guard.Run(() => LabelPrinter.Print(
            [new LabelItem(Core.Localization.L.T("صنف تجريبي"), "2000000000015",
                2.55m, Core.Localization.L.T("قطعة"))]));
    }

    /// <summary>
    /// Parses the typed test barcode against the on-screen layout rather than the saved one. A null
    /// result means the barcode does not fit the layout. Otherwise it reports the item code and
    /// whether the value is read as price or weight.
    /// </summary>
    [RelayCommand]
    private void TestScaleBarcode()
    {
        var r = Seldazo.Core.Pricing.ScaleBarcode.Parse(
            ScaleTest, ScalePrefixes, ScaleCodeLength, ScaleValueLength, ScaleDivisor, ScaleIsPrice);
        ScaleTestResult = r == null
            ? Core.Localization.L.T("✗ الباركود ده مش مطابق للإعداد")
            : Core.Localization.L.F("✓ كود الصنف: {0} — {1}: {2}",
                r.ItemCode, r.IsPrice ? Core.Localization.L.T("السعر") : Core.Localization.L.T("الوزن"), r.Value);
    }

    /// <summary>
    /// Standard serial baud rates offered for the scale.
    /// </summary>
    public List<int> BaudRates { get; } = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];
    [ObservableProperty] private bool _scaleEnabled = AppSettings.ScaleEnabled;
    [ObservableProperty] private string _scalePort = AppSettings.ScalePort;
    [ObservableProperty] private int _scaleBaud = AppSettings.ScaleBaud;
    /// <summary>
    /// Replaced whole by RefreshPorts.
    /// </summary>
    [ObservableProperty] private List<string> _ports = [];
    [ObservableProperty] private string _scaleStatus = "";

    /// <summary>
    /// Like RefreshPrinters, a saved port that is not currently present is kept at the top so the
    /// combo still shows it.
    /// </summary>
    [RelayCommand]
    private void RefreshPorts()
    {
        var ports = Seldazo.App.Infrastructure.ScaleService.AvailablePorts().ToList();
        if (!ports.Contains(ScalePort)) ports.Insert(0, ScalePort);
        Ports = ports;
    }

    [RelayCommand]
    private void TestScale()
    {
        // Test what's ON SCREEN, not what was saved earlier — otherwise the
        // button silently reports the old port after you change the dropdown.
        AppSettings.ScaleEnabled = ScaleEnabled;
        // These three values are written to stored settings right away, so they persist even if
        // Save is never pressed.
        AppSettings.ScalePort = ScalePort;
        AppSettings.ScaleBaud = ScaleBaud;
        // When Start fails, the status shows the scale's last error. With no error, it reports a
        // failed connection or a disabled scale, depending on the checkbox.
        var ok = Seldazo.App.Infrastructure.ScaleService.Instance.Start();
        ScaleStatus = ok
            ? Core.Localization.L.T("تم فتح المنفذ ✓ — ضع وزناً على الميزان وتابع القراءة في شاشة البيع")
            : Seldazo.App.Infrastructure.ScaleService.Instance.LastError
              ?? (ScaleEnabled ? Core.Localization.L.T("تعذر الاتصال") : Core.Localization.L.T("الميزان غير مفعّل"));
    }

    /// <summary>
    /// Filled by RefreshLicenseInfo from the license manager.
    /// </summary>
    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private string _licenseDetails = "";

    /// <summary>
    /// The license window is modal. Once it closes, the licence text here is refreshed and so is
    /// the main window's, if its DataContext is the main view model.
    /// </summary>
    [RelayCommand]
    private void OpenLicense()
    {
        new Seldazo.App.Views.LicenseWindow(false)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog();
        RefreshLicenseInfo();
        // The top-bar license notice must reflect a fresh activation or an
        // uninstall, not the state from startup.
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainVm)
            mainVm.RefreshLicense();
    }

    /// <summary>
    /// Text shown while and after checking for an update.
    /// </summary>
    [ObservableProperty] private string _updateStatus = "";
    /// <summary>
    /// True only while CheckUpdate runs; the finally block clears it even when the check throws.
    /// </summary>
    [ObservableProperty] private bool _checkingUpdate;
    public string AppVersionText =>
        Core.Localization.L.F("نسخة البرنامج: {0}", Seldazo.App.Infrastructure.UpdateService.CurrentVersion);

    /// <summary>
    /// A null result from CheckAsync means no newer version exists. A result updates the status and
    /// hands the update to UpdateWindow. Any exception is logged and shown as a connection problem
    /// instead of reaching the caller.
    /// </summary>
    [RelayCommand]
    private async Task CheckUpdate()
    {
        CheckingUpdate = true;
        UpdateStatus = Core.Localization.L.T("جارٍ البحث عن تحديث...");
        try
        {
            var up = await Seldazo.App.Infrastructure.UpdateService.CheckAsync();
            if (up == null)
                UpdateStatus = Core.Localization.L.T("✔ عندك آخر نسخة");
            else
            {
                UpdateStatus = Core.Localization.L.F("فيه نسخة جديدة: {0}", up.Version);
                Seldazo.App.Infrastructure.UpdateWindow.Offer(up,
                    System.Windows.Application.Current.MainWindow);
            }
        }
        catch (Exception ex)
        {
            Seldazo.App.Infrastructure.Guard.Log(ex);
            UpdateStatus = Core.Localization.L.T("مش قادر أوصل للموقع — اتأكد من الإنترنت");
        }
        finally { CheckingUpdate = false; }
    }

    /// <summary>
    /// Needs two confirmations. First, a dialog lists the counts that will be erased and what is
    /// kept. Second, a prompt requires the confirmation word typed exactly, apart from surrounding
    /// spaces. Cancelling the prompt returns null and exits silently; a wrong word shows an error
    /// and erases nothing.
    /// </summary>
    [RelayCommand]
    private void ResetData()
    {
        var (items, invs, custs, supps) = DataResetService.Counts();
        var nl = Environment.NewLine;
        if (!Seldazo.App.Infrastructure.Dialogs.Confirm(
                Core.Localization.L.T("⚠ بدء من جديد — مسح بيانات التجربة") + nl + nl +
                Core.Localization.L.F("هيتمسح: {0} صنف — {1} فاتورة — {2} عميل — {3} مورد", items, invs, custs, supps) + nl +
                Core.Localization.L.T("ومعاهم المخزون والأقسام والمشتريات والمصروفات وحركات الخزن والقيود والورديات والعروض.") + nl + nl +
                Core.Localization.L.T("هيفضل: بيانات الشركة والإعدادات والمستخدمين والصلاحيات والخزن (برصيد 0) والترابيزات.") + nl +
                Core.Localization.L.T("قبل المسح هتتعمل نسخة احتياطية تلقائي تقدر ترجعها من «النسخ الاحتياطي».") + nl + nl +
                Core.Localization.L.T("متأكد؟"), Core.Localization.L.T("بدء من جديد")))
            return;

        // A second, deliberate confirmation — only a backup restore brings
        // the data back.
        var word = Seldazo.App.Infrastructure.Dialogs.Prompt(
            Core.Localization.L.T("تأكيد المسح"),
            Core.Localization.L.F("اكتب «{0}» عشان تأكد", DataResetService.ConfirmWord), "");
        if (word == null) return;
        if (word.Trim() != DataResetService.ConfirmWord)
        {
            Seldazo.App.Infrastructure.Dialogs.Error(Core.Localization.L.T("الكلمة مش مظبوطة — متمسحش حاجة"));
            return;
        }

        // Assigned inside the lambda. If Guard.Run reports failure, the method returns before the
        // success message and the restart.
        string? backup = null;
        if (!Guard.Run(() => backup = DataResetService.ResetAll()))
            return;

        Seldazo.App.Infrastructure.Dialogs.Info(
            Core.Localization.L.T("تم المسح ✓ — البرنامج هيفتح من جديد.") + nl + nl +
            Core.Localization.L.F("نسخة احتياطية من البيانات القديمة: {0}", Path.GetFileName(backup)));
        App.Restart();
    }

    /// <summary>
    /// Only an admin session may reset data.
    /// </summary>
    public bool CanResetData => Core.Security.Session.IsAdmin;

    /// <summary>
    /// The new row has Id 0, so it exists only on screen until Save stores it. With three rows
    /// listed, the new one gets number 4 in its name and SortOrder 4.
    /// </summary>
    [RelayCommand]
    private void AddTable()
    {
        Tables.Add(new TableEdit { Name = Core.Localization.L.F("ترابيزة {0}", Tables.Count + 1), SortOrder = Tables.Count + 1 });
    }

    /// <summary>
    /// A row never stored is just removed from the list. A stored row is deleted from the database
    /// immediately, and on success the list is reloaded from storage, replacing its current
    /// contents.
    /// </summary>
    [RelayCommand]
    private void DeleteTable(TableEdit? t)
    {
        if (t == null) return;
        if (t.Id == 0) { Tables.Remove(t); return; }
        if (Guard.Run(() => OrderService.DeleteTable(t.Id))) LoadTables();
    }

    /// <summary>
    /// Follows the table-service flag; its change is raised from OnFTablesChanged.
    /// </summary>
    public bool ShowTablesSetup => FTables;

    /// <summary>
    /// Validation stops at the first error: shop name, tax rate, service percent, then currency.
    /// All writes run inside one Guard.Run. If it fails, for example on bad prefixes or a too-small
    /// custom label, nothing after it runs: no scale restart, no messages and no restart.
    /// </summary>
    [RelayCommand]
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(ShopName)) { Seldazo.App.Infrastructure.Dialogs.Error(Core.Localization.L.T("اسم المحل مطلوب")); return; }
        if (TaxRate < 0 || TaxRate > 100) { Seldazo.App.Infrastructure.Dialogs.Error(Core.Localization.L.T("نسبة الضريبة غير صحيحة")); return; }
        if (ServicePercent < 0 || ServicePercent > 100) { Seldazo.App.Infrastructure.Dialogs.Error(Core.Localization.L.T("نسبة الخدمة غير صحيحة")); return; }
        if (string.IsNullOrWhiteSpace(Currency)) { Seldazo.App.Infrastructure.Dialogs.Error(Core.Localization.L.T("اكتب رمز العملة")); return; }

        // A null selection counts as Arabic.
        var newLanguage = SelectedLanguage?.Value ?? "ar";
        var languageChanged = newLanguage != Core.Localization.L.Language;
        // An empty / default-only colour pair leaves the pack untouched — so
        // a shop that never touches colours never has one invented for it.
        // A colour is saved only if it PARSES as a colour — never "leave
        // the old value" in a place where the user can't see it happened.
        var colorUntouched = string.Equals(AppColor, AppTheme.DefaultAccent, StringComparison.OrdinalIgnoreCase)
            && string.Equals(AppInk, AppTheme.DefaultInk, StringComparison.OrdinalIgnoreCase);
        // A colour that fails AppTheme.Parse is stored as an empty string rather than keeping its
        // old value. The untouched default pair is also stored as empty strings.
        var newColor = colorUntouched ? "" : (AppTheme.Parse(AppColor) is { } ac ? AppTheme.Hex(ac) : "");
        var newInk = colorUntouched ? "" : (AppTheme.Parse(AppInk) is { } ai ? AppTheme.Hex(ai) : "");
        // Compared with the stored pair so a restart is offered only when the saved colours
        // actually change.
        bool themeChanged = !string.Equals(newColor, AppSettings.AppColor, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(newInk, AppSettings.AppInk, StringComparison.OrdinalIgnoreCase);

        // Set inside the Guard.Run lambda and read after it to decide on the modules message.
        bool modulesChanged = false;
        if (!Guard.Run(() =>
        {
        AppSettings.ShopName = ShopName.Trim();
        AppSettings.ShopPhone = ShopPhone.Trim();
        DailySummary.OwnerWhatsApp = OwnerWhatsApp;
        AppSettings.ShopAddress = ShopAddress.Trim();
        AppSettings.TaxNumber = TaxNumber.Trim();
        AppSettings.CommercialRegister = CommercialRegister.Trim();
        // With no market selected, "EG" is stored.
        AppSettings.Market = SelectedMarket?.Code ?? "EG";
        AppSettings.Language = newLanguage;
        // Stored trimmed. The custom-currency step below compares the same trimmed text.
        AppSettings.Currency = Currency.Trim();
        // A hand-typed currency the list doesn't know is REMEMBERED — otherwise
        // the combo shows a value that isn't in its own items, and the next save
        // silently loses it.
        if (!Markets.IsKnownCurrency(Currency.Trim())
            && !AppSettings.CustomCurrencies.Contains(Currency.Trim()))
            AppSettings.CustomCurrencies =
                [.. AppSettings.CustomCurrencies, Currency.Trim()];
        AppSettings.ReceiptFooter = ReceiptFooter.Trim();
        AppSettings.AppColor = newColor;
        AppSettings.AppInk = newInk;
        // A changed business type, feature or module flag rebuilds the shell
        // once the settings are saved.
        var bt = Business?.Value ?? BusinessType.Supermarket;
        // This comparison must run before the writes below. Afterwards the stored values equal the
        // screen and no change would be seen. The tax switch is checked here as well as the
        // feature and module flags.
        if (bt != AppSettings.BusinessType || FTables != Features.Tables || FOrderTypes != Features.OrderTypes
            || FKitchen != Features.Kitchen || FExpiry != Features.Expiry
            || FScientific != Features.ScientificName || FPacks != Features.PackUnits
            || FWeighed != Features.Weighed || FGrid != Features.ProductGrid
            || TaxEnabled != AppSettings.TaxEnabled
            || ShiftService.Enabled != ShiftCloseEnabled
            || Seldazo.Core.Services.AccountingService.Enabled != AccountingEnabled
            || ModRecipes != Seldazo.Core.Services.Modules.Recipes
            || ModLoyalty != Seldazo.Core.Services.Modules.Loyalty
            || ModInstallments != Seldazo.Core.Services.Modules.Installments
            || ModSubscriptions != Seldazo.Core.Services.Modules.Subscriptions
            || ModRepairs != Seldazo.Core.Services.Modules.Repairs
            || ModBookings != Seldazo.Core.Services.Modules.Bookings
            || ModRentals != Seldazo.Core.Services.Modules.Rentals
            || ModOptical != Seldazo.Core.Services.Modules.Optical
            || ModHr != Seldazo.Core.Services.Modules.Hr
            || ModAssets != Seldazo.Core.Services.Modules.Assets
            || ModProcurement != Seldazo.Core.Services.Modules.Procurement
            || ModBi != Seldazo.Core.Services.Modules.Bi)
        {
            modulesChanged = true;
        }
        // A null business selection is stored as Supermarket.
        AppSettings.BusinessType = bt;
        Features.Tables = FTables;
        Features.OrderTypes = FOrderTypes;
        Features.Kitchen = FKitchen;
        Features.Expiry = FExpiry;
        Features.ScientificName = FScientific;
        Features.PackUnits = FPacks;
        Features.Weighed = FWeighed;
        Features.ProductGrid = FGrid;
        ShiftService.Enabled = ShiftCloseEnabled;
        Seldazo.Core.Services.AccountingService.Enabled = AccountingEnabled;
        Seldazo.Core.Services.Modules.Recipes = ModRecipes;
        Seldazo.Core.Services.Modules.Loyalty = ModLoyalty;
        Seldazo.Core.Services.Modules.Installments = ModInstallments;
        Seldazo.Core.Services.Modules.Subscriptions = ModSubscriptions;
        Seldazo.Core.Services.Modules.Repairs = ModRepairs;
        Seldazo.Core.Services.Modules.Bookings = ModBookings;
        Seldazo.Core.Services.Modules.Rentals = ModRentals;
        Seldazo.Core.Services.Modules.Optical = ModOptical;
        Seldazo.Core.Services.Modules.Hr = ModHr;
        Seldazo.Core.Services.Modules.Assets = ModAssets;
        Seldazo.Core.Services.Modules.Procurement = ModProcurement;
        Seldazo.Core.Services.Modules.Bi = ModBi;
        // The tax rate is stored even when tax is disabled, so re-enabling tax later brings it
        // back.
        AppSettings.TaxRate = TaxRate;
        AppSettings.TaxEnabled = TaxEnabled;
        AppSettings.PricesIncludeTax = PricesIncludeTax;
        AppSettings.PurchasePricesIncludeTax = PurchasePricesIncludeTax;
        AppSettings.AllowCreditSales = AllowCreditSales;
        AppSettings.BlockNegativeStock = BlockNegativeStock;
        AppSettings.BlockBelowCost = BlockBelowCost;
        AppSettings.TamaraEnabled = TamaraEnabled;
        AppSettings.TabbyEnabled = TabbyEnabled;
        AppSettings.ServicePercent = ServicePercent;
        AppSettings.ServiceOnAll = ServiceOnAll;
        AppSettings.DeliveryFee = DeliveryFee;
        // Delivery fees are RATES, not questions — a mistyped one becomes a
        // number option that is quietly wrong for months. Normalise on save.
        AppSettings.DeliveryFees = string.Join(", ",
            (DeliveryFees ?? "").Split([',', '،', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Num.TryParse(s, out var n) && n >= 0 ? n.ToString("0.##",
                    System.Globalization.CultureInfo.InvariantCulture) : null)
                .Where(s => s != null)
                .Distinct());
        // The sound setting is saved as is.
        AppSettings.PosSound = PosSound;
        AppSettings.KitchenPrinter = (KitchenPrinter ?? "").Trim();
        AppSettings.AutoKitchenPrint = AutoKitchenPrint;
        AppSettings.KitchenAllItems = KitchenAllItems;
        // Rows with a blank name are skipped. Each remaining row is passed to SaveTable with its
        // Id, where 0 marks a row added on this screen.
        foreach (var t in Tables.Where(t => !string.IsNullOrWhiteSpace(t.Name)))
            OrderService.SaveTable(new DiningTable { Id = t.Id, Name = t.Name, Area = t.Area,
                Seats = t.Seats, SortOrder = t.SortOrder, IsActive = t.IsActive });

        AppSettings.ExpiryAlertDays = ExpiryAlertDays;
        AppSettings.BlockExpired = BlockExpired;
        // Stored through the generic setter, matching how the field was read with GetBool.
        AppSettings.Set("RequireExpiryOnPurchase", RequireExpiryOnPurchase.ToString());
        StockAlertService.SlowDays = SlowDays;
        // A blank prefix must not erase a working rule — "2" is the EAN-13
        // weighed convention and the safe default.
        AppSettings.ScaleBarcodePrefixes = string.IsNullOrWhiteSpace(ScalePrefixes) ? "2" : ScalePrefixes.Trim();
        // Code and value lengths are stored as entered; only the prefix and divisor get fallbacks.
        AppSettings.ScaleBarcodeCodeLength = ScaleCodeLength;
        AppSettings.ScaleBarcodeValueLength = ScaleValueLength;
        AppSettings.ScaleBarcodeIsPrice = ScaleIsPrice;
        // A zero or negative divisor would make the value meaningless, so 1000 is stored instead.
        AppSettings.ScaleBarcodeDivisor = ScaleDivisor <= 0 ? 1000m : ScaleDivisor;
        // Can throw on an invalid prefix, which ends the whole Guard.Run. The settings written
        // before this point stay written.
        SaveNumbering();
        AppSettings.ReceiptPaper = ReceiptPaper;
        AppSettings.PrintDirect = PrintDirect;
        AppSettings.PrintAfterSave = PrintAfterSave;
        // A checked box with no logo file on disk is stored as false.
        AppSettings.ReceiptLogo = ReceiptLogo && File.Exists(AppSettings.LogoPath);
        AppSettings.StayLoggedIn = StayLoggedIn;
        // A remembered session is picked up on the NEXT start — record the
        // current user now.
        if (StayLoggedIn && Core.Security.Session.User != null)
            AppSettings.RememberAutoLogin(Core.Security.Session.UserId);
        // Saved here; the scale is started or stopped after the Guard.Run succeeds.
        AppSettings.ScaleEnabled = ScaleEnabled;
        AppSettings.ScalePort = ScalePort;
        AppSettings.ScaleBaud = ScaleBaud;
        // Checked this late, so every setting before it is already stored when a too-small custom
        // label aborts the save.
        if (LabelSize?.Value == "custom" &&
            (LabelWidth < 15 || LabelHeight < 8))
            throw new InvalidOperationException(Core.Localization.L.T("مقاس التيكيت صغير جداً"));
        // Writes the label size, content, mode, printer and DPI to stored settings.
        ApplyLabelSettings();

        // The audit entry records the business type, the tax rate (0 when tax is disabled),
        // whether prices include tax and whether credit sales are allowed.
        Core.Services.AuditService.Log(Core.Localization.L.T("تعديل الإعدادات"),
            Core.Localization.L.F("النشاط: {0} — الضريبة {1}% — شاملة: {2} — البيع الآجل: {3}",
                Display.Of(bt), TaxEnabled ? TaxRate : 0,
                PricesIncludeTax ? Core.Localization.L.T("نعم") : Core.Localization.L.T("لا"),
                AllowCreditSales ? Core.Localization.L.T("مسموح") : Core.Localization.L.T("ممنوع")));
        }))
            return;

        // Start / stop per the new setting without a restart; refresh the
        // table setup list in case the table-service flag changed too.
        ScaleService.Instance.Start();
        // Reloaded so new tables get their stored Ids. Otherwise a second save would pass Id 0 for
        // them again.
        LoadTables();
        // Logo, moves, name, tables and the currency change every sale screen.
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
        // A language change takes precedence over a theme change and restarts without asking.
        // Because it returns, the modules message below is not sent.
        if (languageChanged)
        {
            Seldazo.App.Infrastructure.Dialogs.Info(newLanguage == "en"
                ? "Settings saved. The program will restart now in English."
                : "تم حفظ الإعدادات. سيتم إعادة تشغيل البرنامج الآن باللغة العربية.");
            App.Restart();
            return;
        }
        else if (themeChanged)
        {
            // Colours resolve once at startup — so say "restart", not just "saved".
            if (Seldazo.App.Infrastructure.Dialogs.Confirm(
                    Core.Localization.L.T("تم حفظ الإعدادات. الألوان الجديدة بتظهر بعد إعادة تشغيل البرنامج — إعادة التشغيل دلوقتي؟")))
            {
                // Accepting the restart returns before the modules message; declining falls
                // through to it.
                App.Restart();
                return;
            }
        }
        else
        {
            // Shown only when neither language nor colours changed.
            Seldazo.App.Infrastructure.Dialogs.Info(Core.Localization.L.T("تم حفظ الإعدادات"));
        }
        // Sent only when a business type, feature, tax switch or module flag differed from the
        // stored value.
        if (modulesChanged)
            WeakReferenceMessenger.Default.Send(new ModulesChangedMessage());
    }

    /// <summary>
    /// The full customer, edition and device-limit details are shown only for an active licence
    /// with a payload. In any other state, the text explains how to move the licence to another
    /// device.
    /// </summary>
    private void RefreshLicenseInfo()
    {
        LicenseStatus = Seldazo.App.Licensing.LicenseManager.StatusText;
        var p = Seldazo.App.Licensing.LicenseManager.Payload;
        LicenseDetails = Seldazo.App.Licensing.LicenseManager.State == Core.Licensing.LicenseState.Active && p != null
            ? Core.Localization.L.F("العميل: {0}", p.Customer) + " — " + Core.Localization.L.F("الإصدار: {0} — الأجهزة المسموحة: {1}", p.EditionName, p.MaxDevices)
            : Core.Localization.L.T("لنقل الترخيص لجهاز تاني: «إلغاء التفعيل من هذا الجهاز» من نافذة الترخيص، وبعدين فعّل بنفس المفتاح على الجهاز الجديد.");
    }

    /// <summary>One invoice type's numbering: prefix, next sequence and a live preview.</summary>
    public sealed partial class NumberRow : ObservableObject
    {
        /// <summary>
        /// Key is the stored-settings key that SaveNumbering writes this row's prefix under.
        /// LoadedNext is the counter as loaded, used to detect user edits. Changed is the parent's
        /// preview refresh.
        /// </summary>
        public InvoiceType Type { get; init; }
        public string Label { get; init; } = "";
        public string Key { get; init; } = "";
        public long LoadedNext { get; set; }
        public Action? Changed { get; set; }

        [ObservableProperty] private string _prefix = "";
        [ObservableProperty] private long _next = 1;
        [ObservableProperty] private string _preview = "";

        /// <summary>
        /// Editing either the prefix or the next number calls the parent. The parent then rebuilds
        /// every row's preview, not just this one.
        /// </summary>
        partial void OnPrefixChanged(string value) => Changed?.Invoke();
        partial void OnNextChanged(long value) => Changed?.Invoke();
    }
}
