// Stand-ins for the outside servers Seldazo talks to, in one small HTTP server on 127.0.0.1,
// written from the callers in Seldazo.Core and Seldazo.App:
//   POST /api.php          the licence server (LicenseClient): it refuses every action and never
//                          returns a token, so the program stays on its local 14-day trial;
//   POST /backup.php       cloud backup (CloudBackupService, protocol in its header): "not on this
//                          plan" for every key until MarkPaid; then it keeps the uploaded
//                          (already encrypted) copies, the last 14 per machine;
//   GET  /update.json      the update manifest (UpdateService): it offers the version the program
//                          already has, so the check answers "up to date";
//   /app/index.php?p=einv_signer&do=…   the signing office (OnlineSignerService), whose e-Token is
//                          a key made at start (StubServer.EInvoice.cs);
//   POST /connect/token, /api/v1/documentsubmissions, /api/v1/receiptsubmissions
//                          the Egyptian tax authority's API (EtaService) (StubServer.EInvoice.cs).
// ZATCA is not stood in for: its base URLs are written into ZatcaService.
// State lives in memory only. Tests start it in-process with Start(0) on a free port.

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Seldazo.Stubs;

public sealed partial class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();

    /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
    public string Url { get; private set; } = "";

    /// <summary>Listens on 127.0.0.1:port; port 0 takes a free one.</summary>
    public void Start(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public void Stop()
    {
        if (_listener.IsListening) _listener.Stop();
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        int status;
        JsonNode reply;
        try
        {
            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            (status, reply) = (req.HttpMethod, req.Url!.AbsolutePath) switch
            {
                ("POST", "/api.php") => Licence(body),
                ("POST", "/backup.php") => Cloud(body),
                ("GET", "/update.json") => (200, Update()),
                (_, "/app/index.php") when req.QueryString["p"] == "einv_signer" => Signer(req, body),
                ("POST", "/connect/token") => EtaToken(req, body),
                ("POST", "/api/v1/documentsubmissions") => EtaSubmit(req, body, receipts: false),
                ("POST", "/api/v1/receiptsubmissions") => EtaSubmit(req, body, receipts: true),
                _ => (404, Refusal("not_found", "no such path")),
            };
        }
        catch (Exception ex)
        {
            (status, reply) = (500, Refusal("server", ex.Message));
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(Relaxed));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private static JsonObject Refusal(string error, string message) =>
        new() { ["ok"] = false, ["error"] = error, ["message"] = message };

    /// <summary>The body as JSON; anything else reads as an empty object.</summary>
    private static JsonElement Parse(string body)
    {
        try { return JsonDocument.Parse(body).RootElement.Clone(); }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement.Clone(); }
    }

    /// <summary>A string or number at a dotted path ("header.uuid"); "" when missing.</summary>
    private static string Str(JsonElement e, string path)
    {
        foreach (var name in path.Split('.'))
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out e)) return "";
        }
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString() ?? "",
            JsonValueKind.Number => e.GetRawText(),
            _ => "",
        };
    }

    // ---------------------------------------------------------------------------
    // The licence server — LicenseClient's request fields, each action refused
    // ---------------------------------------------------------------------------

    /// <summary>The fields LicenseClient always fills for each action.</summary>
    private static readonly Dictionary<string, string[]> LicenceFields = new()
    {
        ["trial"] = ["machine", "machine_name", "app_version"],
        ["activate"] = ["key", "machine", "machine_name", "app_version"],
        ["validate"] = ["key", "machine", "app_version"],
        ["deactivate"] = ["key", "machine"],
        ["admin_reset"] = ["machine", "code"],
    };

    /// <summary>
    /// A trial gets an error LicenseManager does not act on ("trial_expired" would block the
    /// program), so it counts its own 14 days; a key is never known, which LicenseManager reads as
    /// a suspended licence on validate.
    /// </summary>
    private static (int, JsonNode) Licence(string body)
    {
        var j = Parse(body);
        var action = Str(j, "action");
        if (!LicenceFields.TryGetValue(action, out var fields)) return (400, Refusal("bad_request", "unknown action"));
        if (fields.FirstOrDefault(f => Str(j, f) == "") is { } missing) return (400, Refusal("bad_request", "missing " + missing));
        return (200, action switch
        {
            "trial" => Refusal("not_issued", "سيرفر التراخيص التجريبي ما بيصدرش تراخيص — البرنامج شغال بالفترة التجريبية المحلية"),
            "admin_reset" => Refusal("invalid_code", "كود الاسترجاع غلط"),
            _ => Refusal("invalid_key", "مفتاح الترخيص غير صحيح"),
        });
    }

    // ---------------------------------------------------------------------------
    // The update manifest
    // ---------------------------------------------------------------------------

    /// <summary>
    /// The version Seldazo.App reports: its project sets no Version, so the entry assembly is
    /// 1.0.0.0 and LicenseManager.AppVersion reads "1.0.0". UpdateService compares three parts, so
    /// this is "up to date" and nothing here needs a signature.
    /// </summary>
    private const string AppVersion = "1.0.0";

    /// <summary>Only the version: UpdateService reads nothing else of a version that is not newer.</summary>
    private static JsonObject Update() => new() { ["version"] = AppVersion };

    // ---------------------------------------------------------------------------
    // Cloud backup
    // ---------------------------------------------------------------------------

    private const string NotOnPlan = "النسخ الاحتياطي أونلاين مش متاح في باقتك";
    private const int Kept = 14;
    private readonly HashSet<string> _paid = [];
    /// <summary>Oldest first.</summary>
    private readonly List<Backup> _backups = [];
    private int _lastId;

    private sealed record Backup(string Id, string Key, string Machine, string MachineName, string Kind, string Created, byte[] Data);

    /// <summary>Puts a licence key on a plan with cloud backup (the tests' call; nothing else does).</summary>
    public void MarkPaid(string licenseKey)
    {
        lock (_gate) _paid.Add(licenseKey.Trim());
    }

    private (int, JsonNode) Cloud(string body)
    {
        var j = Parse(body);
        var (action, key, machine) = (Str(j, "action"), Str(j, "key").Trim(), Str(j, "machine"));
        if (machine == "") return (400, Refusal("bad_request", "missing machine"));
        lock (_gate)
        {
            if (!_paid.Contains(key))
                return (200, action == "backup_status"
                    ? new JsonObject { ["ok"] = true, ["allowed"] = false, ["message"] = NotOnPlan, ["backups"] = new JsonArray() }
                    : Refusal("not_allowed", NotOnPlan));
            switch (action)
            {
                case "backup_status":
                    // Every copy of the licence, newest first, so another machine can restore it.
                    var list = _backups.Where(b => b.Key == key).Reverse().Select(b => (JsonNode)new JsonObject
                    {
                        ["id"] = b.Id, ["created"] = b.Created, ["size"] = b.Data.Length,
                        ["machine_name"] = b.MachineName, ["kind"] = b.Kind,
                    });
                    return (200, new JsonObject { ["ok"] = true, ["allowed"] = true, ["message"] = null, ["backups"] = new JsonArray([.. list]) });
                case "backup_upload":
                    byte[] data;
                    try { data = Convert.FromBase64String(Str(j, "data")); }
                    catch (FormatException) { return (400, Refusal("bad_request", "data is not base64")); }
                    if (data.Length == 0 || !Convert.ToHexString(SHA256.HashData(data)).Equals(Str(j, "sha256"), StringComparison.OrdinalIgnoreCase))
                        return (200, Refusal("bad_hash", "النسخة وصلت ناقصة — جرّب تاني"));
                    _backups.Add(new((++_lastId).ToString(), key, machine, Str(j, "machine_name"), Str(j, "kind"), Str(j, "created"), data));
                    var mine = _backups.Where(b => b.Key == key && b.Machine == machine).ToList();
                    foreach (var old in mine.Take(mine.Count - Kept)) _backups.Remove(old);
                    return (200, new JsonObject { ["ok"] = true });
                case "backup_download":
                    var found = _backups.FirstOrDefault(b => b.Key == key && b.Id == Str(j, "id"));
                    return found == null
                        ? (200, Refusal("not_found", "النسخة دي مش موجودة على السيرفر"))
                        : (200, new JsonObject { ["ok"] = true, ["data"] = Convert.ToBase64String(found.Data) });
                default:
                    return (400, Refusal("bad_request", "unknown action"));
            }
        }
    }
}
