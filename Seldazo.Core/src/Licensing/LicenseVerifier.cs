using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Licensing;

/// <summary>بيانات الترخيص الموقّع (من التوكن).</summary>
public sealed class LicensePayload
{
    public int V { get; set; }
    public string? Key { get; set; }
    public string Product { get; set; } = "";
    public string? Customer { get; set; }
    public string Type { get; set; } = "";        // trial | lifetime | subscription
    public string? Edition { get; set; }          // basic | pro | enterprise
    public string? Plan { get; set; }             // trial | monthly | yearly | lifetime
    public string Machine { get; set; } = "";     // بصمة الجهاز
    public DateTime Issued { get; set; }
    public DateTime? Started { get; set; }        // بدء سريان الترخيص
    public DateTime? Expires { get; set; }        // null = مدى الحياة
    public DateTime ValidUntil { get; set; }      // حتى متى يصلح من غير اتصال
    public int MaxDevices { get; set; }           // عدد الأجهزة المسموح به في التفعيل

    public bool IsTrial => Type == "trial";
    public bool IsLifetime => !IsTrial && Expires is null;

    /// <summary>اسم الإصدار بالعربية للعرض.</summary>
    public string EditionName => Edition switch
    {
        "basic" => L.T("أساسي"),
        "enterprise" => L.T("فروع / مؤسسات"),
        _ => L.T("احترافي"),
    };
}

/// <summary>التحقق من توكن الترخيص بالمفتاح العمومي (تشغيل محلي كامل).</summary>
public static class LicenseVerifier
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>يفكك التوكن ويتحقق من توقيعه. يُرجع null عند أي عطب/عدم تطابق توقيع.</summary>
    public static LicensePayload? Decode(string? token, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // A token is exactly two base64url segments: the payload bytes, then an RSA signature over
        // those exact bytes.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            var dataBytes = FromBase64Url(parts[0]);
            var sig = FromBase64Url(parts[1]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // The signature is checked before the payload is parsed, so no field of an unsigned
            // payload is ever trusted.
            if (!rsa.VerifyData(dataBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            var p = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(dataBytes), Json);
            // Only format version 1 is accepted; any other V, or a JSON null payload, is rejected
            // like a bad signature.
            return p is { V: 1 } ? p : null;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException
            or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    // شهادة استرجاع تفعيل الجهاز الموقّعة من نفس مفتاح البائع تخص هذا الجهاز بالذات
    // وصالحة لثلاثين دقيقة فقط (يصدرها السيرفر عند عملية الاسترجاع بالأدمن).
    public static bool IsValidAdminReset(LicensePayload? p, string product, string machine, DateTime nowUtc) =>
        p is not null && p.Type == "admin_reset" && p.Product == product
        && string.Equals(p.Machine, machine, StringComparison.OrdinalIgnoreCase)
        && p.Expires is not null && nowUtc < p.Expires.Value.ToUniversalTime()
        && p.Issued.ToUniversalTime() > nowUtc.AddMinutes(-30);

    /// <summary>أين نحن من الحالات؟ (من غير السيرفر — احتياطي أوفلاين).</summary>
    public static LicenseState Evaluate(LicensePayload p, string product, string machine, DateTime nowUtc)
    {
        // A token for another product or machine counts as no licence at all, not as expired.
        if (p.Product != product || !string.Equals(p.Machine, machine, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseState.None;
        }

        // A hard expiry wins over the offline window: an expired licence never reports
        // NeedsOnlineCheck.
        if (p.Expires is not null && nowUtc >= p.Expires.Value.ToUniversalTime())
        {
            return p.IsTrial ? LicenseState.TrialExpired : LicenseState.LicenseExpired;
        }

        // ValidUntil limits how long the token works without contacting the server; after it, even
        // a lifetime licence needs an online check.
        return nowUtc >= p.ValidUntil.ToUniversalTime()
            ? LicenseState.NeedsOnlineCheck
            : p.IsTrial ? LicenseState.Trial : LicenseState.Licensed;
    }

    public static byte[] FromBase64Url(string s)
    {
        var std = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url drops; for example a 6-character string gets 2 '=' signs,
        // while a length already divisible by 4 gets none.
        return Convert.FromBase64String(std.PadRight(std.Length + (4 - std.Length % 4) % 4, '='));
    }

    public static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
