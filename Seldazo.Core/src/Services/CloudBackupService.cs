using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

// Cloud backup protocol — on the licence server's host, in the same style as LicenseClient.
//
// Cloud URL: UrlFrom(licence URL) = "backup.php" beside the licence endpoint, so it follows
// SELDAZO_LICENSE_URL (https://licensing.example/api.php → https://licensing.example/backup.php).
//
// Every call is POST <cloud url>, Content-Type application/json; the field "action" picks the
// operation. All request fields are always sent, unused ones null:
//   {"action","key","machine","machine_name","app_version","kind","created","sha256","data","id"}
//   key      the licence key ("" on a trial: the server answers allowed:false with a message)
//   machine  MachineFingerprint of the caller (AAAA-BBBB-CCCC-DDDD-EEEE)
// The reply is read whatever the HTTP status, case-insensitively:
//   {"ok":bool, "error":"<code>", "message":"<text shown to the user>", ...}
//
//   backup_status    → {"ok":true, "allowed":bool, "message":"…"|null,
//                       "backups":[{"id":"…", "created":"2026-01-02T03:04:05Z", "size":1234,
//                                   "machine_name":"PC1", "kind":"auto"|"manual"}]}
//                      newest first; the server keeps the last 14 per machine and decides from
//                      the plan whether cloud backup is allowed.
//   backup_upload    sends machine_name, app_version, kind, created (UTC, yyyy-MM-ddTHH:mm:ssZ),
//                    sha256 (hex of the encrypted blob), data (base64 of the encrypted blob)
//                    → {"ok":true} or {"ok":false, "error":"not_allowed"|…, "message":"…"}
//   backup_download  sends id → {"ok":true, "data":"<base64 of the encrypted blob>"}
//
// Encrypted blob — made on this machine, the server never sees the plain backup:
//   "SLDZCB1" | 1 byte n | n bytes UTF-8 machine id of the uploader | 12-byte nonce
//   | 16-byte tag | ciphertext of the .shrktybak file
//   AES-256-GCM, key = HKDF-SHA256(licence key, salt = uploader's machine id,
//   info "Seldazo.CloudBackup.v1"); the header before the nonce is the associated data.
//   The machine id travels in the header, so another machine with the same licence key can
//   restore the copy.

/// <summary>نسخة محفوظة على السحابة كما يعرضها السيرفر.</summary>
public sealed class CloudBackupItem
{
    public string Id { get; init; } = "";
    /// <summary>Local time.</summary>
    public DateTime CreatedAt { get; init; }
    /// <summary>Size of the encrypted copy in bytes.</summary>
    public long Size { get; init; }
    /// <summary>اسم الجهاز اللي رفع النسخة.</summary>
    public string Machine { get; init; } = "";
    /// <summary>"auto" or "manual".</summary>
    public string Kind { get; init; } = "";

    public string SizeText => Size < 1024 * 1024
        ? $"{Size / 1024.0:N0} KB"
        : $"{Size / 1024.0 / 1024:N1} MB";

    public string KindText => Kind == "auto" ? L.T("تلقائي يومي") : L.T("يدوي");
}

/// <summary>رد السيرفر على حالة النسخ أونلاين: مسموح في الباقة؟ والنسخ المحفوظة.</summary>
public sealed record CloudBackupStatus(bool Allowed, List<CloudBackupItem> Backups, string? Message);

/// <summary>
/// النسخ الاحتياطي أونلاين — نسخة عادية من BackupService بتتشفر على الجهاز ثم تترفع لسيرفر
/// التراخيص. البروتوكول موصوف أعلى الملف.
/// </summary>
public static class CloudBackupService
{
    /// <summary>A whole backup travels in one request, so the timeout is long.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SLDZCB1");
    private static readonly byte[] KeyInfo = Encoding.UTF8.GetBytes("Seldazo.CloudBackup.v1");

    /// <summary>Setting CloudBackupEnabled, off by default.</summary>
    public static bool Enabled
    {
        get => AppSettings.GetBool("CloudBackupEnabled");
        set => AppSettings.Set("CloudBackupEnabled", value.ToString());
    }

    /// <summary>Setting CloudBackupLastUpload, round-trip "O" format like LastBackupAt; local time.</summary>
    public static DateTime? LastUploadAt
    {
        get => DateTime.TryParse(AppSettings.Get("CloudBackupLastUpload"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        private set => AppSettings.Set("CloudBackupLastUpload", value?.ToString("O", CultureInfo.InvariantCulture)!);
    }

    /// <summary>مفعّل ومارفعناش نسخة النهارده.</summary>
    public static bool DailyDue => Enabled && (LastUploadAt is not { } last || last.Date < DateTime.Today);

    /// <summary>"backup.php" beside the licence endpoint (the last path segment is replaced).</summary>
    public static string UrlFrom(string serverUrl) => new Uri(new Uri(serverUrl), "backup.php").ToString();

    /// <summary>Never throws for network or parse failures: they come back as not allowed with a message.</summary>
    public static async Task<CloudBackupStatus> StatusAsync(string url, string licenseKey, string machineId)
    {
        var (raw, error) = await Post(url, new Request("backup_status", licenseKey, machineId)).ConfigureAwait(false);
        if (raw == null) return new CloudBackupStatus(false, [], error);
        var items = (raw.Backups ?? []).Select(b => new CloudBackupItem
        {
            Id = b.Id ?? "",
            CreatedAt = b.Created.ToLocalTime(),
            Size = b.Size,
            Machine = b.MachineName ?? "",
            Kind = b.Kind ?? "",
        }).ToList();
        return new CloudBackupStatus(raw.Ok && raw.Allowed, items, raw.Message);
    }

    /// <summary>يعمل نسخة ويشفّرها ويرفعها. null = تم؛ غير كده رسالة للمستخدم.</summary>
    public static async Task<string?> UploadNowAsync(string url, string licenseKey, string machineId,
        string machineName, string appVersion, string kind)
    {
        // The licence key is the encryption secret, so a trial (no key) cannot upload.
        if (string.IsNullOrWhiteSpace(licenseKey)) return L.T("النسخ الاحتياطي أونلاين محتاج تفعيل البرنامج بمفتاح ترخيص");
        byte[] blob;
        // Building and encrypting the backup is heavy, so it runs off the calling (UI) thread.
        try { blob = await Task.Run(() => Encrypt(MakeBackup(kind), licenseKey, machineId)).ConfigureAwait(false); }
        catch (Exception ex) { return L.F("تعذر عمل النسخة الاحتياطية: {0}", ex.Message); }

        var (raw, error) = await Post(url, new Request("backup_upload", licenseKey, machineId)
        {
            MachineName = machineName,
            AppVersion = appVersion,
            Kind = kind,
            Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            Sha256 = Convert.ToHexString(SHA256.HashData(blob)),
            Data = Convert.ToBase64String(blob),
        }).ConfigureAwait(false);
        if (raw == null) return error;
        if (!raw.Ok) return raw.Message ?? Refused;
        LastUploadAt = DateTime.Now;
        return null;
    }

    /// <summary>
    /// ينزّل النسخة ويفك تشفيرها في مجلد النسخ ويرجّع مسار ملف .shrktybak للاستعادة.
    /// Throws InvalidOperationException with a user-facing message on failure.
    /// </summary>
    public static async Task<string> DownloadAsync(string url, string licenseKey, string machineId, string id)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new InvalidOperationException(L.T("النسخ الاحتياطي أونلاين محتاج تفعيل البرنامج بمفتاح ترخيص"));
        var (raw, error) = await Post(url, new Request("backup_download", licenseKey, machineId) { Id = id }).ConfigureAwait(false);
        if (raw == null) throw new InvalidOperationException(error);
        if (!raw.Ok) throw new InvalidOperationException(raw.Message ?? Refused);
        byte[] blob;
        try { blob = Convert.FromBase64String(raw.Data ?? ""); }
        catch (FormatException) { throw new InvalidOperationException(Unreadable); }
        var plain = Decrypt(blob, licenseKey);
        // Saved among the local backups, so it shows in the list and goes through the normal restore.
        Directory.CreateDirectory(BackupService.Folder);
        var path = Path.Combine(BackupService.Folder, BackupService.SuggestFileName("Cloud"));
        await File.WriteAllBytesAsync(path, plain).ConfigureAwait(false);
        return path;
    }

    // ---------------------------------------------------------------

    private static string Offline => L.T("تعذر الاتصال بسيرفر النسخ الاحتياطي — تأكد من اتصال الإنترنت");
    private static string Unreadable => L.T("رد غير مفهوم من سيرفر النسخ الاحتياطي");
    private static string Refused => L.T("السيرفر رفض طلب النسخ الاحتياطي");

    /// <summary>A normal backup file made in a temporary folder and read back; the daily upload
    /// ("auto") is marked "auto-daily", a kind the local backup list names.</summary>
    private static byte[] MakeBackup(string kind)
    {
        var dir = Path.Combine(Path.GetTempPath(), "Seldazo", Guid.NewGuid().ToString("N"));
        var file = Path.Combine(dir, "cloud" + BackupService.Extension);
        // CreateBackup stamps LastBackupAt, but this temporary copy is no local backup: the stamp
        // is put back so the local daily backup still runs.
        var lastLocal = AppSettings.LastBackupAt;
        try
        {
            BackupService.CreateBackup(file, kind == "auto" ? "auto-daily" : kind);
            AppSettings.LastBackupAt = lastLocal;
            return File.ReadAllBytes(file);
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    private static byte[] Key(string licenseKey, byte[] machine) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(licenseKey.Trim()), 32, machine, KeyInfo);

    /// <summary>AES-256-GCM with a key from the licence key and this machine's id (layout above).</summary>
    private static byte[] Encrypt(byte[] plain, string licenseKey, string machineId)
    {
        var machine = Encoding.UTF8.GetBytes(machineId);
        var header = new byte[Magic.Length + 1 + machine.Length];
        Magic.CopyTo(header, 0);
        header[Magic.Length] = (byte)machine.Length;
        machine.CopyTo(header, Magic.Length + 1);

        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(Key(licenseKey, machine), tag.Length))
            aes.Encrypt(nonce, plain, cipher, tag, header);
        return [.. header, .. nonce, .. tag, .. cipher];
    }

    private static byte[] Decrypt(byte[] blob, string licenseKey)
    {
        var bad = new InvalidOperationException(L.T("تعذر فك تشفير النسخة — مفتاح الترخيص مختلف عن اللي اترفعت بيه أو الملف تالف"));
        if (blob.Length < Magic.Length + 1 || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw bad;
        var headerLength = Magic.Length + 1 + blob[Magic.Length];
        const int nonceLength = 12, tagLength = 16;
        if (blob.Length < headerLength + nonceLength + tagLength) throw bad;
        var header = blob.AsSpan(0, headerLength);
        var nonce = blob.AsSpan(headerLength, nonceLength);
        var tag = blob.AsSpan(headerLength + nonceLength, tagLength);
        var cipher = blob.AsSpan(headerLength + nonceLength + tagLength);
        var plain = new byte[cipher.Length];
        try
        {
            // The key uses the uploader's machine id from the header, not this machine's.
            using var aes = new AesGcm(Key(licenseKey, header[(Magic.Length + 1)..].ToArray()), tagLength);
            aes.Decrypt(nonce, cipher, tag, plain, header);
        }
        catch (CryptographicException) { throw bad; }
        return plain;
    }

    /// <summary>
    /// Never throws for network or parse failures: the reply as read, whatever the HTTP status,
    /// or null and the message to show.
    /// </summary>
    private static async Task<(Raw? Raw, string Error)> Post(string url, Request body)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(url, body).ConfigureAwait(false);
            var raw = await response.Content.ReadFromJsonAsync<Raw>().ConfigureAwait(false);
            return raw is null ? (null, Unreadable) : (raw, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (null, Offline);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return (null, Unreadable);
        }
    }

    /// <summary>Field names are fixed by the protocol above.</summary>
    private sealed record Request(
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("machine")] string Machine)
    {
        [JsonPropertyName("machine_name")] public string? MachineName { get; init; }
        [JsonPropertyName("app_version")] public string? AppVersion { get; init; }
        [JsonPropertyName("kind")] public string? Kind { get; init; }
        [JsonPropertyName("created")] public string? Created { get; init; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
        [JsonPropertyName("data")] public string? Data { get; init; }
        [JsonPropertyName("id")] public string? Id { get; init; }
    }

    private sealed class Raw
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("allowed")] public bool Allowed { get; set; }
        [JsonPropertyName("backups")] public List<RawItem>? Backups { get; set; }
        [JsonPropertyName("data")] public string? Data { get; set; }
    }

    private sealed class RawItem
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("created")] public DateTime Created { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("machine_name")] public string? MachineName { get; set; }
        [JsonPropertyName("kind")] public string? Kind { get; set; }
    }
}
