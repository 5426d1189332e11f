using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Windows;
using Seldazo.App.Licensing;
using Seldazo.Core.Licensing;
using Seldazo.Core.Localization;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// تحديث منشور — كما في update.json على سيرفر التراخيص:
/// {"version":"1.2.8000","notes":"…","url":"https://…/Seldazo.exe","size":123,"sha256":"<hex>","sig":"<base64>"}.
/// sig is the RSA signature UpdateTrust checks over version, url, sha256 and size.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public string Notes { get; init; } = "";
    public string Url { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
    [JsonPropertyName("sig")] public string Signature { get; init; } = "";
}

/// <summary>
/// التحديث: منبه update.json جنب سيرفر التراخيص، تحميل الملف والتحقق من بصمته، وسكربت يبدّل
/// الـ exe بعد ما البرنامج يقفل ويشغّله تاني.
/// </summary>
public static class UpdateService
{
    /// <summary>Long timeout for the download; the manifest check has its own shorter limit.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static string CurrentVersion => LicenseManager.AppVersion;

    /// <summary>"update.json" beside the licence endpoint, so it follows SELDAZO_LICENSE_URL.</summary>
    public static string ManifestUrl => new Uri(new Uri(LicenseConfig.ServerUrl), "update.json").ToString();

    /// <summary>Fire-and-forget check after the main window shows; a newer trusted update is offered.</summary>
    public static async void CheckOnStartup(Window owner)
    {
        try
        {
            if (await CheckAsync() is { } info) UpdateWindow.Offer(info, owner);
        }
        catch (Exception ex) { Guard.Log(ex); }
    }

    /// <summary>
    /// null = up to date. Throws on a network failure, and when a newer update fails the
    /// UpdateTrust check (signature, hash, size, same host as the manifest), so it is never offered.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var manifest = ManifestUrl;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var info = await Http.GetFromJsonAsync<UpdateInfo>(manifest, cts.Token).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("update manifest is empty");
        if (ToThreeParts(Version.Parse(info.Version)) <= ToThreeParts(Version.Parse(CurrentVersion))) return null;
        if (!UpdateTrust.IsTrusted(info.Version, info.Url, info.Sha256, info.Size, info.Signature,
                manifest, LicenseConfig.PublicKeyPem, out var why))
            throw new InvalidOperationException("update refused: " + why);
        return info;
    }

    /// <summary>Compared on three parts, so "1.2.3.0" is not newer than "1.2.3".</summary>
    private static Version ToThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>
    /// Saves the file in a fresh temp folder and returns its path. Progress goes from 0 to 1.
    /// A file whose SHA-256 differs from the update's is deleted and InvalidOperationException thrown.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "Seldazo", "Update", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"Seldazo-{info.Version}.exe");
        using var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = info.Size > 0 ? info.Size : response.Content.Headers.ContentLength ?? 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        await using (var dst = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
                hash.AppendData(buffer, 0, n);
                done += n;
                if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
            }
        }
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException(L.T("الملف اللي اتحمّل مش مطابق لبصمة التحديث — اتلغى التثبيت"));
        }
        progress?.Report(1);
        return path;
    }

    /// <summary>
    /// Writes a .cmd script in <paramref name="workDir"/> that waits for process
    /// <paramref name="waitForPid"/> to exit, moves <paramref name="newExe"/> over
    /// <paramref name="targetExe"/> (retrying while the file is still locked) and starts
    /// <paramref name="targetExe"/> — the old one if the swap never succeeded. Returns the script's path.
    /// </summary>
    public static string WriteApplyScript(int waitForPid, string newExe, string targetExe, string workDir)
    {
        Directory.CreateDirectory(workDir);
        var script = Path.Combine(workDir, "apply-update.cmd");
        var pid = waitForPid.ToString(CultureInfo.InvariantCulture);
        // UTF-8 code page first, so Arabic user names in the paths survive.
        var text = $""""
            @echo off
            chcp 65001 >nul
            rem Seldazo update: wait for the app to exit, replace the exe, start it again
            :wait
            tasklist /fi "PID eq {pid}" /fo csv /nh 2>nul | find """{pid}""" >nul
            if not errorlevel 1 (
              ping -n 2 127.0.0.1 >nul
              goto wait
            )
            set tries=0
            :swap
            move /y "{newExe}" "{targetExe}" >nul 2>&1
            if not errorlevel 1 goto run
            set /a tries+=1
            if %tries% lss 20 (
              ping -n 2 127.0.0.1 >nul
              goto swap
            )
            :run
            start "" "{targetExe}"
            exit /b 0
            """";
        File.WriteAllText(script, text.ReplaceLineEndings("\r\n") + "\r\n", new UTF8Encoding(false));
        return script;
    }
}
