/*
 * Backs the fixed-asset screen. It lists assets from AssetService by status and search text, loads
 * the selected row into editable text fields, and sends saves, monthly depreciation runs and
 * disposals back to the service. Selecting a row drives the form: OnSelectedChanged refills every
 * edit field and the schedule, then raises change notices for the computed properties that read
 * Selected. Refresh reloads rows and category totals and tries to reselect the same asset by Id.
 * RefreshPending recounts unposted depreciation up to DepUntil. Service calls go through
 * Guard.Run, and a false result ends the command before any refresh or message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>
/// Fixed Assets: catalogue, per-category depreciation and disposal (sale or loss).
/// </summary>
public partial class AssetsViewModel : ObservableObject
{
    public ObservableCollection<AssetRow> Rows { get; } = [];
    public ObservableCollection<AssetDepreciation> Schedule { get; } = [];
    public ObservableCollection<AssetCategorySummary> Categories { get; } = [];

    /// <summary>
    /// Each value is passed to AssetService.List as the status filter. The empty value is the
    /// show-all choice at index 3, which DisposeAsset selects by position, so reordering this list
    /// changes that command.
    /// </summary>
    public List<Option<string>> Filters { get; } =
    [
        new("active", L.T("في الخدمة")),
        new("sold", L.T("اتباع")),
        new("scrapped", L.T("اتستبعد")),
        new("", L.T("الكل")),
    ];
    public List<Option<string>> CategoryOptions { get; } = AssetService.Categories
        .Select(c => new Option<string>(c.Key, AssetService.CategoryName(c.Key))).ToList();
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();
    /// <summary>Pay-from choices when capitalising a NEW asset. The first option means the asset
    /// already existed and nothing was paid for it; the rest are the active accounts.</summary>
    public List<Option<int?>> PayFromChoices { get; } =
        new List<Option<int?>> { new(null, L.T("— أصل موجود قبل كده (من غير ما يخرج فلوس) —")) }
        .Concat(AccountService.GetActive().Select(a => new Option<int?>(a.Id, a.Name))).ToList();

    [ObservableProperty] private Option<string>? _filter;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private AssetRow? _selected;
    [ObservableProperty] private string _summary = "";

    // Editing — a fresh asset (by default being added) or the selected one
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private Option<string>? _category;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _serial = "";
    [ObservableProperty] private string _location = "";
    [ObservableProperty] private string _custodian = "";
    [ObservableProperty] private DateTime _purchaseDate = DateTime.Today;
    /// <summary>
    /// Numeric inputs are kept as text for binding. Save converts them with Num.Parse, and the int
    /// cast truncates Life to whole months.
    /// </summary>
    [ObservableProperty] private string _cost = "";
    [ObservableProperty] private string _salvage = "0";
    [ObservableProperty] private string _life = "60";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private Option<int?>? _payFrom;

    // Disposal
    [ObservableProperty] private string _disposePrice = "0";
    [ObservableProperty] private DateTime _disposeDate = DateTime.Today;
    [ObservableProperty] private Option<int?>? _disposeAccount;
    [ObservableProperty] private string _disposeNotes = "";

    // Monthly run
    [ObservableProperty] private DateTime _depUntil = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
    [ObservableProperty] private string _pendingText = "";

    /// <summary>
    /// These computed properties read Selected but have no generated notifications, so
    /// OnSelectedChanged raises them by name.
    /// </summary>
    public bool HasSelected => Selected != null;
    public bool IsNew => Selected == null;
    public bool CanDispose => Selected?.IsActive == true;
    public bool CanEdit => Selected == null || Selected.IsActive;
    public string FormTitle => Selected != null ? L.F("تعديل: {0}", Selected.Asset.Name) : L.T("أصل جديد");
    public string SelectedInfo => Selected != null
        ? L.F("{0} — {1}\nالتكلفة {2:N2} — مجمع الإهلاك {3:N2} — القيمة الدفترية {4:N2} {5}\nالقسط الشهري {6:N2} — {7}",
            Selected.Asset.Code, Selected.CategoryText, Selected.Asset.Cost, Selected.Accumulated, Selected.BookValue,
            AppSettings.Currency, Selected.Monthly, Selected.StatusText)
        + (Selected.Asset.DisposedAt is { } d ? L.F("\nاتقفل {0:yyyy/MM/dd} — بـ {1:N2}", d, Selected.Asset.DisposalPrice) : "")
        : "";

    public AssetsViewModel()
    {
        // First throws if no category has the key "equipment". Assigning Category here runs
        // OnCategoryChanged while Selected is null.
        Category = CategoryOptions.First(c => c.Value == "equipment");
        // Prefers the first active account; the option for an asset that already existed is chosen
        // only when there are no active accounts.
        PayFrom = PayFromChoices.Count > 1 ? PayFromChoices[1] : PayFromChoices[0];
        DisposeAccount = AccountChoices[0];
        // Filter starts null, so this assignment fires OnFilterChanged, which performs the first
        // Refresh.
        Filter = Filters[0];
        RefreshPending();
    }

    private void RefreshPending()
    {
        var (n, total) = AssetService.Pending(DepUntil);
        PendingText = n == 0
            ? L.T("مفيش إهلاك متأخر — كله متسجل")
            : L.F("فيه {0} قسط متأخر بإجمالي {1:N2} {2} لحد شهر {3:yyyy-MM}.", n, total, AppSettings.Currency, DepUntil);
    }

    private void Refresh(int? keep = null)
    {
        // An explicit keep Id takes priority, as after saving a new asset. If the asset no longer
        // passes the filter or search, Selected becomes null and the form resets to a new asset.
        var id = keep ?? Selected?.Asset.Id;
        Rows.Clear();
        foreach (var r in AssetService.List(Filter?.Value, Search)) Rows.Add(r);
        Selected = id is int k ? Rows.FirstOrDefault(r => r.Asset.Id == k) : null;

        Categories.Clear();
        foreach (var c in AssetService.Summary()) Categories.Add(c);
        // These totals come from AssetService.Summary, which takes no filter or search, so they do
        // not follow the listed rows.
        Summary = L.F("{0} أصل في الخدمة — التكلفة {1:N2} — مجمع الإهلاك {2:N2} — القيمة الدفترية {3:N2} {4}",
            Categories.Sum(c => c.Count), Categories.Sum(c => c.Cost),
            Categories.Sum(c => c.Accumulated), Categories.Sum(c => c.BookValue), AppSettings.Currency);
    }

    [RelayCommand]
    private void NewAsset()
    {
        Selected = null; // OnSelectedChanged loads the form with sensible defaults
    }

    [RelayCommand]
    private void Save()
    {
        // Id 0 marks a new asset; an edited one keeps its Id for AssetService.Save.
        var input = new FixedAsset
        {
            Id = Selected?.Asset.Id ?? 0,
            Name = Name,
            Category = Category?.Value ?? "other",
            Code = Code,
            Serial = Serial,
            Location = Location,
            Custodian = Custodian,
            PurchaseDate = PurchaseDate,
            Cost = Num.Parse(Cost),
            Salvage = Num.Parse(Salvage),
            LifeMonths = (int)Num.Parse(Life),
            Notes = Notes,
        };
        FixedAsset? saved = null;
        // The pay-from account is sent only for a new asset; edits always pass null. saved is set
        // inside the lambda, and the later saved! relies on Guard.Run returning true only after it
        // ran.
        if (!Guard.Run(() => saved = AssetService.Save(input, Selected is null ? PayFrom?.Value : null))) return;
        // Matches sold, scrapped and a null filter, switching them to the active list.
        if (Filter?.Value is not ("" or "active")) Filter = Filters[0]; // make the saved asset visible
        Refresh(saved!.Id);
        RefreshPending();
        // input.Id still holds the pre-save value, so 0 selects the added message.
        Dialogs.Info(input.Id == 0 ? L.T("تم إضافة الأصل") : L.T("تم حفظ التعديل"));
    }

    [RelayCommand]
    private void Depreciate()
    {
        var (n, total) = (0, 0m);
        // Returns the number of installments posted up to DepUntil and their total.
        if (!Guard.Run(() => (n, total) = AssetService.Depreciate(DepUntil))) return;
        Dialogs.Info(n == 0
            ? L.T("مفيش إهلاك متأخر — كله متسجل")
            : L.F("تم تسجيل {0} قسط إهلاك بإجمالي {1:N2}", n, total));
        Refresh(); RefreshPending();
    }

    [RelayCommand]
    private void DisposeAsset()
    {
        if (Selected == null) return;
        var price = Num.Parse(DisposePrice);
        if (!Dialogs.Confirm(price > 0
            ? L.F("بيع «{0}» بـ {1:N2}؟ مش هيتحسب عليه إهلاك بعد كده.", Selected.Asset.Name, price)
            : L.F("استبعاد «{0}» (تالف / اتشال)؟ القيمة الدفترية {1:N2} هتتسجل خسارة.", Selected.Asset.Name, Selected.BookValue)))
            return;
        decimal gain = 0;
        // Captured first because the Filter change below reloads Rows and replaces Selected.
        var id = Selected.Asset.Id;
        if (!Guard.Run(() => gain = AssetService.Dispose(id, price, DisposeAccount?.Value, DisposeDate, DisposeNotes))) return;
        // A negative result is a loss and is shown as a positive amount, e.g. -250 shows as a loss
        // of 250.00.
        Dialogs.Info(gain >= 0 ? L.F("تم — ربح {0:N2}", gain) : L.F("تم — خسارة {0:N2}", -gain));
        Filter = Filters[3]; // show all so the sold asset stays visible
        Refresh(id); RefreshPending();
    }

    /// <summary>
    /// Changing the filter or search reloads the list and keeps the selection while the asset is
    /// still listed.
    /// </summary>
    partial void OnFilterChanged(Option<string>? value) => Refresh();
    partial void OnSearchChanged(string value) => Refresh();

    partial void OnSelectedChanged(AssetRow? value)
    {
        Schedule.Clear();
        if (value != null)
            foreach (var s in AssetService.Schedule(value.Asset.Id)) Schedule.Add(s);

        var a = value?.Asset;
        Name = a?.Name ?? "";
        // Falls back to the first option when the stored category key is not offered.
        Category = CategoryOptions.FirstOrDefault(c => c.Value == (a?.Category ?? "equipment")) ?? CategoryOptions[0];
        Code = a?.Code ?? "";
        Serial = a?.Serial ?? "";
        Location = a?.Location ?? "";
        Custodian = a?.Custodian ?? "";
        PurchaseDate = a?.PurchaseDate ?? DateTime.Today;
        // "0.##" drops trailing zeros, e.g. 1500.50 becomes "1500.5". It rounds anything past two
        // decimals.
        Cost = a != null ? a.Cost.ToString("0.##") : "";
        Salvage = (a?.Salvage ?? 0m).ToString("0.##");
        // This runs after the Category assignment above. For a new asset, 60 replaces any life
        // that OnCategoryChanged just set.
        Life = (a?.LifeMonths ?? 60).ToString();
        Notes = a?.Notes ?? "";
        DisposePrice = "0";
        DisposeNotes = "";
        // Notifies every property derived from Selected so bound controls re-read it.
        foreach (var p in new[] { nameof(HasSelected), nameof(IsNew), nameof(CanDispose), nameof(CanEdit), nameof(FormTitle), nameof(SelectedInfo) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// The key always comes from CategoryOptions, which is built from AssetService.Categories, so
    /// First finds a match.
    /// </summary>
    partial void OnCategoryChanged(Option<string>? value)
    {
        // Only a fresh asset borrows the category's default useful life — editing one leaves it alone
        if (Selected == null && value != null)
            Life = AssetService.Categories.First(c => c.Key == value.Value).Life.ToString();
    }

    /// <summary>
    /// Picking another month recomputes the pending text at once.
    /// </summary>
    partial void OnDepUntilChanged(DateTime value) => RefreshPending();
}
