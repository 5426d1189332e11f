/*
 * Sends license actions (trial, activate, validate, deactivate, admin_reset) to a configured
 * server URL as JSON POSTs. Each public method builds a Request naming its action and hands it to
 * the shared Post. Post turns network errors, timeouts and unreadable replies into a failed
 * LicenseResponse with the error code "offline" or "server" instead of throwing. Any other
 * exception type still propagates to the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Licensing;

/// <summary>عميل سيرفر التراخيص عبر طلبات HTTP.</summary>
public sealed class LicenseClient
{
    /// <summary>
    /// A single static HttpClient is shared by every instance. When its 12-second timeout elapses,
    /// it surfaces as a TaskCanceledException, which Post reports as offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly string _url;

    public LicenseClient(string url) => _url = url;

    /// <summary>
    /// The start time is formatted with a literal trailing Z, but the value itself is not
    /// converted, so callers must pass a time that is already UTC. A null start sends a null
    /// "started" field.
    /// </summary>
    public Task<LicenseResponse> TrialAsync(string machine, string machineName,
        string version, DateTime? localStartUtc, string? refCode = null)
        => Post(new Request("trial", machine, machineName, version, null,
            localStartUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ"), null, refCode));

    public Task<LicenseResponse> ActivateAsync(string key, string machine,
        string machineName, string version)
        => Post(new Request("activate", machine, machineName, version, key, null));

    public Task<LicenseResponse> ValidateAsync(string key, string machine, string version)
        => Post(new Request("validate", machine, null, version, key, null));

    public Task<LicenseResponse> DeactivateAsync(string key, string machine)
        => Post(new Request("deactivate", machine, null, null, key, null));

    public Task<LicenseResponse> AdminResetAsync(string key, string machine, string code)
        => Post(new Request("admin_reset", machine, null, null, key, null, code));

    private async Task<LicenseResponse> Post(Request body)
    {
        try
        {
            // The HTTP status code is not checked. Any reply body is parsed as Raw, so a server
            // error that carries JSON still maps onto ok, token, error and message.
            using var response = await Http.PostAsJsonAsync(_url, body).ConfigureAwait(false);
            var raw = await response.Content.ReadFromJsonAsync<Raw>().ConfigureAwait(false);
            return raw is null
                ? new LicenseResponse(false, null, "server",
                    L.T("رد غير مفهوم من سيرفر التراخيص"))
                : new LicenseResponse(raw.Ok, raw.Token, raw.Error, raw.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new LicenseResponse(false, null, "offline",
                L.T("تعذر الاتصال بسيرفر التراخيص — تأكد من اتصال الإنترنت"));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return new LicenseResponse(false, null, "server",
                L.T("رد غير مفهوم من سيرفر التراخيص — تأكد من عنوان السيرفر"));
        }
    }

    /// <summary>
    /// JSON names are fixed by the attributes. Code and Ref default to null; only AdminResetAsync
    /// fills Code and only TrialAsync fills Ref.
    /// </summary>
    private sealed record Request(
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("machine_name")] string? MachineName,
        [property: JsonPropertyName("app_version")] string? AppVersion,
        [property: JsonPropertyName("key")] string? Key,
        [property: JsonPropertyName("started")] string? Started,
        [property: JsonPropertyName("code")] string? Code = null,
        [property: JsonPropertyName("ref")] string? Ref = null);

    private sealed class Raw
    {
        /// <summary>
        /// A reply with no "ok" field deserializes as false.
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
