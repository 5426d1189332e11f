using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.Core.EInvoice;

/// <summary>
/// "مكتب التوقيع" — instead of signing with a local e-Token, this client asks the online server,
/// which keeps the office's e-Token, to sign documents via the einv_signer action, and reads the
/// JSON it gets back.
/// </summary>
public static partial class OnlineSignerService
{
    public static string Url
    {
        get => AppSettings.Get("OnlineSignUrl", "https://signing-office.example");
        // Trailing slashes are dropped because Endpoint appends a path starting with one.
        set => AppSettings.Set("OnlineSignUrl", value.Trim().TrimEnd('/'));
    }

    /// <summary>Shown in the online einv_signer page under "المفتاح".</summary>
    public static string Key
    {
        get => EInvoiceService.GetSecret("OnlineSignKey");
        set => EInvoiceService.SetSecret(
            "OnlineSignKey", new string(value.Trim().Where(char.IsAsciiHexDigit).ToArray()).ToLowerInvariant());
    }

    /// <summary>"توقيع الفواتير اللي تتحفظ تلقائيا" — off by default; the user opts in.</summary>
    public static bool Auto
    {
        get => AppSettings.Get("OnlineSignAuto", "0") == "1";
        set => AppSettings.Set("OnlineSignAuto", value ? "1" : "0");
    }

    private static string Endpoint(string action) => Url + "/app/index.php?p=einv_signer&do=" + action;

    /// <summary>One call to the shared einv_signer action. Throws InvalidOperationException with a
    /// user-facing message on a transport/contract problem.</summary>
    private static JsonElement Call(HttpMethod method, string action, string? json = null)
    {
        // The server key travels in a header, so plain http is refused except to this machine's
        // loopback names.
        if (!Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !Url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
            && !Url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(L.T("رابط الموقع لازم يبدأ بـ https://"));
        // A stored key is only hex digits, lowercased by the setter, so 40 characters is the one
        // length accepted here and in StartAuto.
        if (Key.Length != 40)
            throw new InvalidOperationException(L.T("اكتب مفتاح الربط من صفحة الفاتورة الإلكترونية في النسخة الأونلاين"));
        var (status, body) = EInvoiceService.HttpSend(
            method, Endpoint(action),
            new[] { ("X-Signer-Key", Key), ("Accept", "application/json") },
            json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"));
        JsonElement root;
        // An empty body parses as an empty object so the status check below still runs; Clone
        // keeps the root usable after the parsed document is gone.
        try { root = JsonDocument.Parse(body.Length > 0 ? body : "{}").RootElement.Clone(); }
        catch (JsonException)
        { throw new InvalidOperationException(L.T("الموقع رد برد غير مفهوم — اتأكد من الرابط") + " (HTTP " + status + ")"); }
        // 403 is checked after parsing so a key problem gets its own message even when the body
        // was valid JSON.
        if (status == 403) throw new InvalidOperationException(
            L.T("مفتاح الربط غلط أو اتغيّر — انسخه تاني من النسخة الأونلاين"));
        // Any reply without ok=true counts as a failure, using the server's error text when
        // present, else the HTTP status.
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException(
                root.TryGetProperty("error", out var err) ? (err.GetString() ?? "HTTP " + status) : "HTTP " + status);
        return root;
    }

    /// <summary>(اسم المحل, عدد اللي في ترابيزة الانتظار, بيئة الشهادة).</summary>
    public static (string Shop, int Pending, string Env) Info()
    {
        var r = Call(HttpMethod.Get, "info");
        return (r.GetProperty("shop").GetString() ?? "",
                r.GetProperty("pending").GetInt32(),
                r.TryGetProperty("env", out var env) ? env.GetString() ?? "" : "");
    }

    private static readonly object Gate = new();
    private static bool _running;
    private static System.Threading.Timer? _timer;

    /// <summary>Starts the background loop: a first pass shortly after start, then every minute;
    /// does nothing when automatic signing is off or no key is set.</summary>
    public static void StartAuto()
    {
        // Calling again replaces the previous timer, so toggling Auto or changing the key takes
        // effect without a second loop.
        _timer?.Dispose();
        _timer = null;
        if (!Auto || Key.Length != 40) return;
        _timer = new System.Threading.Timer(_ =>
        {
            // Exceptions are caught here because an unhandled one on a timer thread would end the
            // process; only the message and time are kept.
            try { SignPending(); }
            catch (Exception ex) { LastStatus = DateTime.Now.ToString("HH:mm") + " — " + ex.Message; }
        }, null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));
    }

    /// <summary>The last automatic pass's error ("آخر توقيع تلقائي").</summary>
    public static string LastStatus { get; private set; } = "";
}
