/*
 * Prepares everything the dashboard screen shows. The constructor subscribes to
 * ProductsChangedMessage and calls Refresh, which loads DashboardService data and turns it into
 * pre-sized chart bars, ranked top-product rows, alerts and a refresh time, so the view only
 * binds. Permission and feature flags, the greeting and the getting-started checklist are computed
 * once, when the view model is created. The checklist steps and HideStart decide ShowStart, while
 * GoTo and SendSummary hand off to MainViewModel navigation and a WhatsApp link.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;
namespace Seldazo.App.ViewModels;

public partial class DashboardViewModel : ObservableObject, IRecipient<ProductsChangedMessage>
{
    private readonly MainViewModel _main;

    /// <summary>
    /// These flags are fixed when the view model is created, so later session or setting changes do
    /// not update them.
    /// </summary>
    public bool ShowFinancials { get; } = Session.Can(Perm.DashboardFinancials);   // الكاشير مايشوفش الأرقام المالية
    public bool ShowCost { get; } = Session.Can(Perm.InventoryCost);               // ومايشوفش سعر التكلفة في التنبيهات
    public bool ShowExpiry { get; } = Features.Expiry;
    public bool ShowOrders { get; } = Features.Tables || Features.OrderTypes;        // داين-إن / دليفري
    public string Currency { get; } = AppSettings.Currency;

    public DashboardViewModel(MainViewModel main)
    {
        _main = main;
        // The weak registration lets any later ProductsChangedMessage reach Receive and refresh
        // the figures without the messenger keeping this instance alive.
        WeakReferenceMessenger.Default.Register<ProductsChangedMessage>(this);
        Refresh();
    }

    [ObservableProperty] private Seldazo.Core.Services.DashboardData _data;

    public string Greeting { get; } = L.F("أهلاً {0}", Session.UserName);

    [ObservableProperty] 
    public partial List<ChartBar> Chart { get; set; } = [];
    [ObservableProperty] public partial List<TopRow> TopToday { get; set; } = [];
    [ObservableProperty] public partial List<TopRow> TopMonth { get; set; } = [];
    [ObservableProperty] public partial List<string> Alerts { get; set; } = [];
    [ObservableProperty] public partial string UpdatedAt { get; set; } = "";

    // بطاقة «أول حاجة عايز تعملها» — تظهر لحد ما المحل يخلّص. قائمة مفتوحة:
    // الخطوات الجديدة بتتحط هنا وتظهر لوحدها.
    public List<StartStep> StartSteps { get; } = BuildStartSteps();

    /// <summary>تظهر البطاقة للأدمن لحد ما كل الخطوات الإلزامية تخلص، أو لحد ما يقفلها.</summary>
    public bool ShowStart => Session.Can(Perm.SettingsManage)
        && !AppSettings.GetBool("OnboardHidden")
        && StartSteps.Any(s => !s.Optional && !s.Done);

    /// <summary>كام خطوة خلصت من الكل.</summary>
    public string StartProgress => L.F("{0} من {1}", StartSteps.Count(s => s.Done), StartSteps.Count);

    /// <summary>نسبة الإنجاز.</summary>
    public double StartPercent => StartSteps.Count == 0 ? 0
        : 100.0 * StartSteps.Count(s => s.Done) / StartSteps.Count;

    /// <summary>كل خطوة بعلامة خلصت ولا لأ ومفتاح الصفحة اللي بتوديك ليها.</summary>
    public sealed record StartStep(string Title, string Hint, bool Done, string Key, bool Optional)
    {
        public string Mark => Done ? "✓" : "";
        public string Label => Optional ? Title + " " + L.T("(اختياري)") : Title;
    }
    /// <summary>
    /// This runs only once because StartSteps is an initialized getter, so each Done flag reflects
    /// the state at construction. On any exception it logs and returns an empty list, which makes
    /// ShowStart false and StartPercent 0.
    /// </summary>
    private static List<StartStep> BuildStartSteps()
    {
        try
        {
            // Take = 3 is enough to test the three-product threshold below.
            var products = InventoryService.Search(new ProductFilter { Take = 3 }).Count;
            // Only steps with Optional false keep the card visible. Staff accounts and cloud
            // backup count toward progress but never hold the card open.
            return new()
            {
                new(L.T("بيانات المحل في الفاتورة"),
                    L.T("التليفون والعنوان واللوجو بيظهروا في كل فاتورة مطبوعة."),
                    AppSettings.ShopPhone.Trim() != "" && AppSettings.ShopAddress.Trim() != "",
                    "settings", false),
                new(L.T("ضيف أصنافك"),
                    L.T("واحد واحد بالباركود، أو كلهم مرة واحدة من ملف Excel."),
                    products >= 3, "products", false),
                new(L.T("أول فاتورة بيع"),
                    L.T("جرّب البيع من نقطة البيع واطبع الإيصال."),
                    SalesService.GetRecent(1).Count > 0, "pos", false),
                new(L.T("ضيف موظفينك"),
                    L.T("كل موظف بحسابه وصلاحياته، وكل حاجة بتتسجل باسمه."),
                    AuthService.GetUsers().Count > 1, "users", true),
                new(L.T("النسخ الاحتياطي على السحابة"),
                    L.T("نسخة من بياناتك أونلاين ترجعها على أي جهاز."),
                    CloudBackupService.Enabled, "backup", true),
            };

        }
        catch (Exception ex) { Guard.Log(ex); return []; }
    }

    [RelayCommand] private void HideStart()
    {
        AppSettings.Set("OnboardHidden", "True");
        // ShowStart is computed without its own change notification, so the view must be told to
        // read it again.
        OnPropertyChanged(nameof(ShowStart));
    }

    [RelayCommand] private void GoTo(string key) => _main.Navigate(key);

    /// <summary>يبعت ملخص اليوم لصاحب المحل على واتساب.</summary>
    [RelayCommand] private void SendSummary()
    {
        var owner = DailySummary.OwnerWhatsApp;
        // The number is asked for only while none is stored. The raw answer is saved, and the
        // trimmed one is used for the link.
        if (owner.Length == 0)     // أول مرة بس — بعدها بيفضل محفوظ
        {
            var n = Dialogs.Prompt(L.T("ملخص اليوم على واتساب"), L.T("رقم واتساب صاحب المحل"));
            if (string.IsNullOrWhiteSpace(n)) return;
            DailySummary.OwnerWhatsApp = n;
            owner = n.Trim();
        }
        var link = DailySummary.WhatsAppLink(owner, DailySummary.Text());
        // WhatsAppLink returns null for a number it rejects, and then an error is shown instead of
        // opening anything.
        if (link == null) { Dialogs.Error(L.T("رقم غير صحيح")); return; }
        Guard.Run(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }));
    }

    public void Receive(ProductsChangedMessage message) => Refresh();

    [RelayCommand] private void Refresh()
    {
        var data = DashboardService.Load();
        Data = data;
        Alerts   = data.Alerts;
        // Bars scale to a height of 150 with a floor of 3, and labels switch to thousands at 1000.
        // With max 2000, a 500 day gives height 37.5 and label 500, and a 1500 day gives 112.5 and
        // 1.5k. Negative sales fall to the floor, and all bars are 3 when max is not positive.
        var max = data.Last14Days.Count == 0 ? 0m : data.Last14Days.Max(x => x.Sales);
        // أحجام الأعمدة بتتحسب هنا — الـ XAML بيرسمها بس، بدون أي حساب.
        Chart    = data.Last14Days.Select(x => new ChartBar(x.Date.ToString("dd/MM"),
            x.Sales >= 1000 ? (x.Sales / 1000).ToString("#,0.#") + "k" : x.Sales.ToString("#,0"),
            max > 0 ? Math.Max(3, (double)(Math.Max(0, x.Sales) / max) * 150) : 3, x.Date == DateTime.Today)).ToList();
        TopToday  = Rows(data.TopToday);
        TopMonth  = Rows(data.TopMonth);
        UpdatedAt = L.T("آخر تحديث ") + DateTime.Now.ToString("hh:mm tt");
    }

    private static List<TopRow> Rows(List<TopProduct> list)
    {
        // Rank starts at 1 in list order, and bar width is a percentage of the largest Total, so
        // totals 400 and 100 give 100 and 25. It is 0 when the largest Total is not positive.
        var max = list.Count == 0 ? 0m : list.Max(t => t.Total);
        return list.Select((t, i) => new TopRow(i + 1, t.Name, Units.Qty(t.Qty), t.Total,
            max > 0 ? (double)(t.Total / max) * 100 : 0)).ToList();
    }
}
