using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Seldazo.Core.Data;
using Seldazo.Core.Licensing;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Licensing;

public static class LicenseManager
{
    public static LicenseState State { get; private set; } = LicenseState.Inactive;
    public static LicensePayload? Payload { get; private set; }
    public static string? ServerMessage { get; private set; }
    public static event Action? Changed;

    public static string MachineId => MachineFingerprint.Get();
    public static bool CanUse => State is LicenseState.Trial or LicenseState.Licensed;
    public static bool IsTrial => State == LicenseState.Trial;

    /// <summary>قيمة الإحالة المختومة في الملف (تُطبَّق تلقائياً على العملاء الجدد فقط).</summary>
    public static string? ReferralCode => _store.Ref;

    /// <summary>القيمة المختومة في اسم الملف — Seldazo-PARTNER.exe → PARTNER (وغيرها يُرفض).</summary>
    public static string? RefFromFileName(string path)
    {
        var m = Regex.Match(Path.GetFileName(path ?? ""),
            @"^Seldazo-([A-Za-z0-9-]{3,30}?)(?:\s*\(\d+\))?\.exe$", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>مفتاح الترخيص عند التفعيل بمفتاح فقط.</summary>
    public static string? LicenseKey => State == LicenseState.Licensed ? Payload?.Key : null;
    /// <summary>إصدار البرنامج كما يُعرض.</summary>
    public static string AppVersion => Version;
    /// <summary>عنوان خادم الترخيص كما يُستخدم في كل طلباته (مشتق عبر CloudBackupService).</summary>
    public static string CloudUrl => CloudBackupService.UrlFrom(LicenseConfig.ServerUrl);
    public static DateTime? LastOnlineCheck => _store.LastOnlineCheckUtc?.ToLocalTime();

    private sealed class Store
    {
        public string? Token { get; set; }
        public DateTime? LocalTrialStartUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public DateTime? LastOnlineCheckUtc { get; set; }
        public string? Ref { get; set; }   // إحالة مختومة من اسم الملف — تُحفظ أول مرة فقط
    }

    private static Store _store = new();
    private const string RegistryPath = @"Software\Seldazo\License";
    /// <summary>يحفظ ختم بدء الفترة التجريبية في سجل ويندوز أيضاً (يمكن تعطيله).</summary>
    public static bool UseRegistry { get; set; } = true;
    private static string StorePath => Path.Combine(Db.DataFolder, "license.json");
    private static string Version => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    private static LicenseClient Client => new(LicenseConfig.ServerUrl);

    public static async Task InitializeAsync()
    {
        Load();
        // الختم يُحسم مرة واحدة فقط ما دام الملف المخزن بلا ختم — بعدها لا يغيّره اسم الملف.
        if (string.IsNullOrEmpty(_store.Ref))
        {
            var fileRef = RefFromFileName(Environment.ProcessPath ?? "");
            if (fileRef != null) _store.Ref = fileRef;
        }
        var now = DateTime.UtcNow;
        // A clock counts as set back only when it is more than two hours behind the last seen
        // time, so small corrections and time zone shifts do not trigger it.
        var clockBack = _store.LastSeenUtc != null && now < _store.LastSeenUtc.Value.AddHours(-2);
        Payload = LicenseVerifier.Decode(_store.Token, LicenseConfig.PublicKeyPem);
        // Evaluate runs twice on purpose: the first call only filters out a token meant for
        // another machine or product, and the second sets the state from a token that passed.
        if (Payload != null && LicenseVerifier.Evaluate(Payload, LicenseConfig.Product, MachineId, now) == LicenseState.Inactive)
            Payload = null;   // الملف المخزن لا يصلح لهذا الجهاز أو المنتج — يُعامل كأن لا ترخيص

        if (Payload != null)
        {
            State = LicenseVerifier.Evaluate(Payload, LicenseConfig.Product, MachineId, now);
            // سؤال السيرفر يومياً، وفوراً عند ارتداد الساعة أو عند انتهاء التجربة أو الحاجة للتحقق.
            var dueCheck = _store.LastOnlineCheckUtc == null || now - _store.LastOnlineCheckUtc.Value > TimeSpan.FromDays(1);
            if (dueCheck || clockBack || State is LicenseState.TrialExpired or LicenseState.OfflineGrace)
                await RefreshAsync();
        }
        else
        {
            await StartOrResumeTrialAsync();
        }
        // الساعة المرتدة بلا تحقق حديث من السيرفر تُعلَّم كتلاعب بالوقت.
        if (clockBack && CanUse && (_store.LastOnlineCheckUtc is not { } chk || chk < now.AddMinutes(-1)))
            State = LicenseState.ClockTampered;
        // LastSeenUtc only moves forward, so an earlier clock cannot pull the reference point back
        // and hide the rollback on the next start.
        if (_store.LastSeenUtc is null || now > _store.LastSeenUtc) _store.LastSeenUtc = now;
        Save();
        Changed?.Invoke();
    }

    /// <summary>يبدأ الفترة التجريبية أو يستأنفها عبر السيرفر؛ بلا اتصال تُحسب محلياً من أقدم ختم محفوظ.</summary>
    private static async Task StartOrResumeTrialAsync()
    {
        var localStart = EarliestLocalTrialStart();   // أقدم من السجل والملف — حذف أحدهما لا يبدأ فترة جديدة
        var response = await Client.TrialAsync(MachineId, Environment.MachineName, Version, localStart, _store.Ref);
        if (response.Ok && Accept(response.Token))
        {
            // A start date from the server wins, then the oldest local stamp, then now. The stored
            // value is therefore never later than what the server reported.
            _store.LocalTrialStartUtc = Payload!.Started?.ToUniversalTime() ?? localStart ?? DateTime.UtcNow;
            RememberLocalTrial(_store.LocalTrialStartUtc.Value);
            return;
        }
        if (response.Error == "trial_expired")
        {
            State = LicenseState.TrialExpired;
            ServerMessage = response.Message;
            return;
        }
        // An offline or failed reply falls back to a fourteen-day trial counted from the oldest
        // local stamp. For example, a stamp twenty days old gives TrialExpired.
        localStart ??= DateTime.UtcNow;
        _store.LocalTrialStartUtc = localStart;
        RememberLocalTrial(localStart.Value);
        Payload = null;
        State = DateTime.UtcNow < _store.LocalTrialStartUtc.Value.AddDays(14)
            ? LicenseState.Trial
            : LicenseState.TrialExpired;
    }

    /// <summary>تحقق يدوي أو دوري من السيرفر (يُعيد رسالة الخادم عند مخالفة لها معنى).</summary>
    public static async Task<string?> RefreshAsync()
    {
        // With no payload, a refresh becomes a trial attempt. It returns null only when the result
        // is an active trial and the status text otherwise.
        if (Payload == null) { await StartOrResumeTrialAsync(); Save(); Changed?.Invoke(); return State == LicenseState.Trial ? null : StatusText; }
        var response = Payload.IsTrial
            ? await Client.TrialAsync(MachineId, Environment.MachineName, Version, Payload.Started?.ToUniversalTime(), null)
            : await Client.ValidateAsync(Payload.Key ?? "", MachineId, Version);
        if (response.Ok && Accept(response.Token)) { Save(); Changed?.Invoke(); return null; }
        if (response.IsOffline) return response.Message;   // انقطاع الشبكة ليس مخالفة — يبقى الترخيص
        // A real server refusal counts as an online check, so a check that succeeds later is not
        // needed to stop the daily re-asking.
        _store.LastOnlineCheckUtc = DateTime.UtcNow;
        ServerMessage = response.Message;
        State = response.Error switch
        {
            "trial_expired" => LicenseState.TrialExpired,
            "expired" => LicenseState.Expired,
            "revoked" or "not_activated" or "invalid_key" => LicenseState.Suspended,
            _ => State
        };
        // Only key licenses lose their stored token here. A trial token stays so its start date
        // survives the next resume.
        if (State is LicenseState.Expired or LicenseState.Suspended && !Payload.IsTrial)
        {
            _store.Token = null; Payload = null;   // انتهاء الصلاحية يسحب الاستحقاق محلياً أيضاً
        }
        Save();
        Changed?.Invoke();
        return response.Message;
    }

    /// <summary>null يعني نجاح التفعيل؛ غير ذلك رسالة للمستخدم.</summary>
    public static async Task<string?> ActivateAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return L.T("اكتب مفتاح الترخيص");
        var response = await Client.ActivateAsync(key.Trim(), MachineId, Environment.MachineName, Version);
        if (!response.Ok) return response.Message ?? L.T("تعذر التفعيل");
        if (!Accept(response.Token)) return L.T("ملف الترخيص المستلم غير صالح — تأكد من عنوان السيرفر");
        ServerMessage = null;
        Save();
        Changed?.Invoke();
        return null;
    }

    public static async Task<string?> DeactivateAsync()
    {
        if (Payload == null || Payload.IsTrial) return L.T("البرنامج غير مفعّل بمفتاح");
        var response = await Client.DeactivateAsync(Payload.Key ?? "", MachineId);
        if (!response.Ok) return response.Message ?? L.T("تعذر إلغاء التفعيل");
        _store.Token = null;
        Payload = null;
        // Without a recorded trial start, MinValue makes the deactivated copy count as an expired
        // trial, not a fresh one.
        State = DateTime.UtcNow < (_store.LocalTrialStartUtc ?? DateTime.MinValue).AddDays(14)
            ? LicenseState.Trial : LicenseState.TrialExpired;
        Save();
        Changed?.Invoke();
        return null;
    }

    private static bool Accept(string? token)
    {
        var payload = LicenseVerifier.Decode(token, LicenseConfig.PublicKeyPem);
        if (payload == null) return false;
        var state = LicenseVerifier.Evaluate(payload, LicenseConfig.Product, MachineId, DateTime.UtcNow);
        // The token is stored only after it verifies and fits this machine and product, so a bad
        // reply never overwrites a good token.
        if (state == LicenseState.Inactive) return false;   // توكن غير صالح — لا نخزّنه
        _store.Token = token;
        _store.LastOnlineCheckUtc = DateTime.UtcNow;   // أي قبول يحدّث وقت آخر تحقق من السيرفر
        Payload = payload;
        State = state;
        return true;
    }

    /// <summary>أقدم ختم بدء معروف محلياً (الملف + السجل) — لا مهرب بحذف أحدهما. السجل يُقرأ
    /// من CurrentUser.</summary>
    private static DateTime? EarliestLocalTrialStart()
    {
        var candidates = new List<DateTime>();
        if (_store.LocalTrialStartUtc is { } fromStore) candidates.Add(fromStore);
        if (UseRegistry)
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // Ticks are stored as a string. A missing, unparsable or zero value is ignored and
            // never counts as a start time.
            if (key?.GetValue("T") is string raw && long.TryParse(raw, out var ticks) && ticks > 0)
                candidates.Add(new DateTime(ticks, DateTimeKind.Utc));
        }
        catch { }
        return candidates.Count == 0 ? null : candidates.Min();
    }

    /// <summary>يحفظ ختم بدء التجربة في السجل (بلا صلاحيات مدير) ولا يستبدل ختماً أقدم.</summary>
    private static void RememberLocalTrial(DateTime startUtc)
    {
        if (!UseRegistry) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // An existing earlier or equal stamp is kept, so calling this again can only move the
            // recorded start earlier, never later.
            if (key?.GetValue("T") is string raw && long.TryParse(raw, out var existing) && existing > 0 && existing <= startUtc.Ticks)
                return;
            key?.SetValue("T", startUtc.Ticks.ToString());
        }
        catch { }
    }

    private static void Load()
    {
        // A missing, corrupt or null file resets to an empty store, which leads to the trial path
        // on this start.
        try { _store = File.Exists(StorePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath)) ?? new Store() : new Store(); }
        catch { _store = new Store(); }
    }

    private static void Save()
    {
        // Write failures are ignored. State then lives only in memory until the next Save that
        // succeeds.
        try { Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!); File.WriteAllText(StorePath, JsonSerializer.Serialize(_store)); }
        catch { }
    }

    /// <summary>الأيام المتبقية حتى انتهاء الترخيص أو الفترة التجريبية المحلية.</summary>
    public static int DaysLeft
    {
        get
        {
            DateTime? expires = Payload != null ? Payload.Expires?.ToUniversalTime()
                : (_store.LocalTrialStartUtc is { } t ? t.AddDays(14) : null);
            // Partial days round up and never go below zero. For example, 2.1 days left shows as
            // 3. With no expiry at all, MaxValue is returned.
            return expires is { } e ? Math.Max(0, (int)Math.Ceiling((e - DateTime.UtcNow).TotalDays)) : int.MaxValue;
        }
    }

    /// <summary>سطر الحالة المختصر — يوضّح نوع النسخة والفترة المتبقية.</summary>
    public static string ShortStatus => State switch
    {
        LicenseState.Trial        => L.F("تجريبي — متبقي {0} يوم", DaysLeft),
        LicenseState.Licensed     => Payload?.IsLifetime == true ? L.T("مفعّل — مدى الحياة") : L.F("مفعّل حتى {0:yyyy/MM/dd}", Payload?.Expires?.ToLocalTime()),
        _                         => L.T("غير مفعّل — اضغط للتفعيل"),
    };

    public static string StatusText => State switch
    {
        LicenseState.Trial => L.F("نسخة تجريبية — متبقي {0} يوم من {1}", DaysLeft, 14),
        LicenseState.Licensed => Payload?.IsLifetime == true
            ? L.F("مفعّل — ترخيص مدى الحياة ({0})", Payload.EditionName!)
            : L.F("مفعّل حتى {0:yyyy/MM/dd} — متبقي {1} يوم", Payload?.Expires?.ToLocalTime(), DaysLeft),
        LicenseState.TrialExpired => L.T("انتهت الفترة التجريبية — فعّل البرنامج للمتابعة"),
        LicenseState.Expired => L.T("انتهت مدة الترخيص — جدّد الاشتراك وفعّل من جديد"),
        LicenseState.OfflineGrace => L.T("يلزم الاتصال بالإنترنت للتحقق من الترخيص (مرت مدة طويلة بدون تحقق)"),
        LicenseState.Suspended => ServerMessage ?? L.T("تم إيقاف الترخيص على هذا الجهاز"),
        LicenseState.ClockTampered => L.T("تاريخ ووقت الجهاز غير صحيح — صحّح التاريخ أو اتصل بالإنترنت للتحقق"),
        _ => L.T("البرنامج غير مفعّل"),
    };
}
