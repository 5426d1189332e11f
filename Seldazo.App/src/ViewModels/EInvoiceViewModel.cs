using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.EInvoice;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>الفاتورة الإلكترونية: الإعدادات، بيانات الربط بمصر أو السعودية، مكتب التوقيع، والمستندات.</summary>
public partial class EInvoiceViewModel : ObservableObject
{
    // ---- الإعدادات ----
    [ObservableProperty] private bool _enabled;
    public List<Option<string>> Countries { get; } =
    [
        new("EG", L.T("مصر — منظومة الفاتورة الإلكترونية")),
        new("SA", L.T("السعودية — منصة فاتورة (ZATCA)"))
    ];
    /// <summary>
    /// Switching the country only changes which fields are shown; both countries' fields are kept
    /// and saved, so nothing typed is lost.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaudi), nameof(IsEgypt), nameof(Fields))]
    private Option<string>? _country;
    public bool IsSaudi => Country?.Value == "SA";
    public bool IsEgypt => !IsSaudi;
    public List<Option<string>> Modes { get; } =
    [
        new("all", L.T("كل فواتير البيع")),
        new("selected", L.T("الفواتير اللي تتعلّم عليها في شاشة البيع بس"))
    ];
    [ObservableProperty] private Option<string>? _mode;
    [ObservableProperty] private bool _defaultChecked;

    // ---- الترقيم ----
    [ObservableProperty] private string _invoicePrefix = "";
    [ObservableProperty] private string _creditPrefix = "";
    [ObservableProperty] private string _salePrefix = "";
    [ObservableProperty] private string _purchasePrefix = "";
    [ObservableProperty] private bool _yearly;
    public IReadOnlyList<int> DigitOptions { get; } = [3, 4, 5, 6, 7, 8, 9, 10];
    [ObservableProperty] private int _digits;
    [ObservableProperty] private int _nextInvoice;
    [ObservableProperty] private int _nextCredit;
    /// <summary>
    /// The next numbers as loaded; a counter is rewritten only when its number was edited.
    /// </summary>
    private int _loadedNextInvoice, _loadedNextCredit;
    [ObservableProperty] private string _lastNumbers = "";

    // ---- بيانات الربط ----
    private List<EInvField> _egFields = [];
    private List<EInvField> _saFields = [];
    public List<EInvField> Fields => IsSaudi ? _saFields : _egFields;
    [ObservableProperty] private string _readyText = "";

    // ---- ربط السعودية ----
    public IReadOnlyList<ZatcaService.Env> Envs { get; } = ZatcaService.Envs;
    /// <summary>
    /// The environment is stored only when a new certificate request is made, because the
    /// request and every later step belong to one environment.
    /// </summary>
    [ObservableProperty] private ZatcaService.Env? _env;
    [ObservableProperty] private string _stageText = "";
    [ObservableProperty] private string _sellerProblem = "";
    [ObservableProperty] private string _otp = "";

    // ---- مكتب التوقيع (مصر) ----
    [ObservableProperty] private string _signerUrl = "";
    [ObservableProperty] private EInvField _signerKey = null!;
    [ObservableProperty] private bool _signerAuto;
    [ObservableProperty] private string _signerStatus = "";
    [ObservableProperty] private string _signerLast = "";

    // ---- المستندات ----
    public List<Option<string>> Statuses { get; } =
        new[] { "", EInvoiceService.Queued, EInvoiceService.Error, EInvoiceService.Accepted,
                EInvoiceService.Warning, EInvoiceService.Rejected }
            .Select(s => new Option<string>(s, s == "" ? L.T("الكل") : TaxDocRow.StatusOf(s))).ToList();
    [ObservableProperty] private Option<string>? _status;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<TaxDocRow> _docs = [];
    [ObservableProperty] private TaxDocRow? _selectedDoc;
    [ObservableProperty] private int _pending;
    /// <summary>True while a call to the tax server or the signing office is running.</summary>
    [ObservableProperty] private bool _busy;

    public EInvoiceViewModel()
    {
        Load();
        // Picking the first filter loads the documents list.
        Status = Statuses[0];
    }

    private void Load()
    {
        Enabled = EInvoiceService.Enabled;
        Country = Countries.First(c => c.Value == EInvoiceService.Country);
        Mode = Modes.First(m => m.Value == EInvoiceService.Mode);
        DefaultChecked = EInvoiceService.DefaultChecked;
        InvoicePrefix = EInvoiceService.InvoicePrefix;
        CreditPrefix = EInvoiceService.CreditPrefix;
        SalePrefix = EInvoiceService.SalePrefix;
        PurchasePrefix = EInvoiceService.PurchasePrefix;
        Yearly = EInvoiceService.Yearly;
        Digits = EInvoiceService.Digits;
        NextInvoice = _loadedNextInvoice = EInvoiceService.LastSeq("invoice") + 1;
        NextCredit = _loadedNextCredit = EInvoiceService.LastSeq("credit") + 1;

        // Egypt: the settings EtaService reads, with its defaults.
        _egFields =
        [
            Field("ShopName", L.T("اسم المنشأة (كما في البطاقة الضريبية)"), L.T("المحل")),
            Field("TaxNumber", L.T("رقم التسجيل الضريبي (9 أرقام)"), ltr: true),
            Field("EtaActivity", L.T("كود النشاط الضريبي (4 أرقام)"), ltr: true),
            Field("EtaBranch", L.T("كود الفرع"), "0", ltr: true),
            Field("EtaGovernate", L.T("المحافظة")),
            Field("EtaCity", L.T("المدينة")),
            Field("ShopAddress", L.T("الشارع")),
            Field("EtaBuilding", L.T("رقم المبنى")),
            Field("EtaItemCode", L.T("كود الصنف الافتراضي (EGS أو GS1)"), ltr: true),
            Field("EtaPosSerial", L.T("رقم جهاز نقطة البيع (فاضي = كل المبيعات فواتير)"), ltr: true),
            Field("EtaClientId", "Client ID", ltr: true),
            Field("EtaClientSecret", "Client Secret", ltr: true, secret: true),
            Field("EtaApiUrl", L.T("سيرفر المنظومة"), "https://api.invoicing.eta.gov.eg", ltr: true),
            Field("EtaIdUrl", L.T("سيرفر الدخول"), "https://id.eta.gov.eg", ltr: true),
        ];
        // Saudi Arabia: the seller data ZatcaService.Info reads; the keys and certificates come
        // from the onboarding steps, not from typing.
        _saFields =
        [
            Field("ZatcaName", L.T("اسم المنشأة كما في السجل"), AppSettings.ShopName),
            Field("ZatcaVat", L.T("الرقم الضريبي (15 رقم)"), AppSettings.TaxNumber, ltr: true),
            Field("ZatcaCrn", L.T("رقم السجل التجاري (10 أرقام)"), AppSettings.CommercialRegister, ltr: true),
            Field("ZatcaStreet", L.T("الشارع")),
            Field("ZatcaBuilding", L.T("رقم المبنى (4 أرقام)"), ltr: true),
            Field("ZatcaDistrict", L.T("الحي")),
            Field("ZatcaCity", L.T("المدينة")),
            Field("ZatcaPostal", L.T("الرمز البريدي (5 أرقام)"), ltr: true),
            Field("ZatcaBranch", L.T("اسم الفرع"), L.T("الفرع الرئيسي")),
            Field("ZatcaIndustry", L.T("النشاط (بالإنجليزي)"), "Jewelry", ltr: true),
            Field("ZatcaTypes", L.T("أنواع الفواتير: 1100 الاتنين — 1000 قياسية بس — 0100 مبسطة بس"), "1100", ltr: true),
        ];
        OnPropertyChanged(nameof(Fields));
        Env = Envs.First(e => e.Key == ZatcaService.CurrentEnv.Key);

        SignerUrl = OnlineSignerService.Url;
        SignerKey = Field("OnlineSignKey", L.T("مفتاح الربط"), ltr: true, secret: true);
        SignerAuto = OnlineSignerService.Auto;
        RefreshStatus();
    }

    /// <summary>
    /// A secret starts blank: its hint says whether one is stored, and only a newly typed value
    /// replaces it.
    /// </summary>
    private static EInvField Field(string key, string label, string def = "", bool ltr = false, bool secret = false) =>
        new() { Key = key, Label = label, Default = def, Ltr = ltr, Secret = secret,
                Value = secret ? "" : AppSettings.Get(key, def) };

    private void RefreshStatus()
    {
        var why = EInvoiceService.Ready();
        ReadyText = why == "" ? L.T("✓ جاهزة للإرسال") : why;
        LastNumbers = L.F("آخر رقم اتصدر: فواتير {0} — إشعارات {1}",
            EInvoiceService.LastSeq("invoice"), EInvoiceService.LastSeq("credit"));
        SellerProblem = ZatcaService.SellerProblem(ZatcaService.Info);
        StageText = ZatcaService.Stage switch
        {
            "ready" => L.F("✓ مربوط — {0}", ZatcaService.CurrentEnv.Name)
                       + (AppSettings.Get("ZatcaChecks", "") is { Length: > 0 } checks ? "\n" + checks : ""),
            "compliance" => L.T("شهادة الامتثال اتعملت — دوس «ربط» تاني عشان تكمل الفحوص وشهادة الإنتاج"),
            "csr" => L.T("طلب الشهادة جاهز — اكتب كود OTP من بوابة فاتورة ودوس «ربط»"),
            _ => L.T("لسه مفيش ربط — أكمل بيانات المنشأة واعمل طلب شهادة"),
        };
        SignerLast = OnlineSignerService.LastStatus;
        Pending = EInvoiceService.Pending();
    }

    private void SaveFields()
    {
        foreach (var f in _egFields.Concat(_saFields))
        {
            var value = (f.Value ?? "").Trim();
            // A blank secret keeps the stored one. A plain field is written only when it differs
            // from what is read now, so an untouched field keeps following its default.
            if (f.Secret) { if (value != "") EInvoiceService.SetSecret(f.Key, value); }
            else if (value != AppSettings.Get(f.Key, f.Default)) AppSettings.Set(f.Key, value);
        }
    }

    private void SaveSigner()
    {
        if (SignerUrl.Trim() != OnlineSignerService.Url) OnlineSignerService.Url = SignerUrl;
        if ((SignerKey.Value ?? "").Trim() != "") OnlineSignerService.Key = SignerKey.Value!;
        OnlineSignerService.Auto = SignerAuto;
        // Restarting the loop applies a changed key or the auto switch at once.
        OnlineSignerService.StartAuto();
    }

    [RelayCommand]
    private void Save()
    {
        if (!Guard.Run(() =>
        {
            // Prefixes are checked first, so bad ones stop the save before anything is written.
            EInvoiceService.SavePrefixes(InvoicePrefix, CreditPrefix, SalePrefix, PurchasePrefix);
            EInvoiceService.Enabled = Enabled;
            EInvoiceService.Country = Country?.Value ?? "EG";
            EInvoiceService.Mode = Mode?.Value ?? "all";
            EInvoiceService.DefaultChecked = DefaultChecked;
            EInvoiceService.Yearly = Yearly;
            EInvoiceService.Digits = Digits;
            // The counters belong to the prefix and year just saved, so edited next numbers are
            // set after them. SetNext refuses a number already issued.
            if (NextInvoice != _loadedNextInvoice) EInvoiceService.SetNext("invoice", NextInvoice);
            if (NextCredit != _loadedNextCredit) EInvoiceService.SetNext("credit", NextCredit);
            SaveFields();
            SaveSigner();
            AuditService.Log(L.T("تعديل إعدادات الفاتورة الإلكترونية"),
                L.F("مفعّلة: {0} — الدولة: {1} — {2}", Enabled ? L.T("نعم") : L.T("لا"),
                    Country?.Label, Mode?.Label));
        })) return;
        Load();
        Dialogs.Info(L.T("تم حفظ إعدادات الفاتورة الإلكترونية"));
    }

    /// <summary>
    /// Runs a call to the tax server or the signing office off the screen thread; like Guard.Run,
    /// an error is logged and shown and the result is false.
    /// </summary>
    private async Task<bool> RunAsync(Action work)
    {
        Busy = true;
        try { await Task.Run(work); return true; }
        catch (Exception ex) { Guard.Log(ex); Dialogs.Error(ex.Message); return false; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void MakeCsr()
    {
        // A new request clears the certificates of the current link.
        if (ZatcaService.Stage != "" &&
            !Dialogs.Confirm(L.T("طلب شهادة جديد بيلغي الربط الحالي ولازم تعيد خطوة الـ OTP. متأكد؟"))) return;
        // The request reads the seller data and the environment from the settings, so the
        // screen's values are saved first.
        var ok = Guard.Run(() =>
        {
            SaveFields();
            AppSettings.Set("ZatcaEnv", Env?.Key ?? "sandbox");
            ZatcaService.MakeCsr();
        });
        RefreshStatus();
        if (ok) Dialogs.Info(L.T("تم عمل طلب الشهادة ✓ — هات كود OTP من بوابة فاتورة واكتبه هنا ودوس «ربط»"));
    }

    [RelayCommand]
    private async Task Onboard()
    {
        var otp = Otp;
        var checks = "";
        var ok = await RunAsync(() => checks = ZatcaService.Onboard(otp));
        RefreshStatus();
        if (!ok) return;
        Otp = "";
        Dialogs.Info(L.T("تم الربط مع منصة فاتورة ✓") + "\n\n" + checks);
    }

    [RelayCommand]
    private async Task TestSigner()
    {
        // Test what is on screen, so the address, key and switch are saved first.
        if (!Guard.Run(SaveSigner)) return;
        (string Shop, int Pending, string Env) info = default;
        if (!await RunAsync(() => info = OnlineSignerService.Info()))
        {
            SignerStatus = L.T("✗ تعذر الاتصال بمكتب التوقيع");
            return;
        }
        SignerStatus = L.F("✓ متصل — {0} — مستني التوقيع: {1} — {2}", info.Shop, info.Pending, info.Env);
        SignerKey = Field("OnlineSignKey", L.T("مفتاح الربط"), ltr: true, secret: true);
        SignerLast = OnlineSignerService.LastStatus;
    }

    partial void OnStatusChanged(Option<string>? value) => LoadDocs();

    [RelayCommand]
    private void LoadDocs()
    {
        Docs = EInvoiceService.GetDocs(Status?.Value ?? "", Search).Select(d => new TaxDocRow(d)).ToList();
        Pending = EInvoiceService.Pending();
    }

    [RelayCommand]
    private async Task Send(TaxDocRow? row)
    {
        if (row == null) return;
        var status = "";
        if (!await RunAsync(() => status = EInvoiceService.Send(row.Doc.Id))) return;
        LoadDocs();
        SelectedDoc = Docs.FirstOrDefault(d => d.Doc.Id == row.Doc.Id);
        var error = SelectedDoc?.Doc.Error;
        Dialogs.Info(L.F("{0}: {1}", row.Doc.Number, TaxDocRow.StatusOf(status))
                     + (string.IsNullOrEmpty(error) ? "" : "\n\n" + error));
    }

    [RelayCommand]
    private async Task Process()
    {
        (int ok, int fail) r = default;
        if (!await RunAsync(() => r = EInvoiceService.Process())) return;
        LoadDocs();
        // The queue stops at the first send error, so later documents wait behind it.
        Dialogs.Info(r.fail > 0
            ? L.F("اتبعت {0} — ووقف عند خطأ إرسال، راجع أول مستند في الطابور", r.ok)
            : L.F("اتبعت {0} مستند", r.ok));
    }

    [RelayCommand]
    private void RestartChain()
    {
        if (!Dialogs.Confirm(L.T("بدء سلسلة جديدة؟ المستند الجاي مش هيرتبط بالمستندات اللي قبله — استخدمها بس لو المنظومة طلبت كده."))) return;
        if (!Guard.Run(EInvoiceService.RestartChain)) return;
        AuditService.Log(L.T("الفاتورة الإلكترونية: بدء سلسلة جديدة"));
        Dialogs.Info(L.T("تم بدء سلسلة جديدة"));
    }
}

/// <summary>مستند ضريبي في القائمة بحالته ونوعه بالعربي.</summary>
public sealed record TaxDocRow(TaxDoc Doc)
{
    public string StatusText => StatusOf(Doc.Status);
    public string KindText => Doc.Kind == "credit" ? L.T("إشعار دائن") : L.T("فاتورة ضريبية");

    public static string StatusOf(string status) => status switch
    {
        EInvoiceService.Queued => L.T("في الطابور"),
        EInvoiceService.Accepted => L.T("مقبول"),
        EInvoiceService.Warning => L.T("مقبول بملاحظات"),
        EInvoiceService.Rejected => L.T("مرفوض"),
        EInvoiceService.Error => L.T("خطأ إرسال"),
        _ => status,
    };
}
