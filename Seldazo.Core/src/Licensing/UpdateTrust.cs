/*
 * Decides whether an update package described by the update manifest may be trusted. Cheap format
 * checks run first: the hash shape, the size, and the URLs, including a requirement that the host
 * matches the manifest's host. Only then is an RSA SHA-256 PKCS#1 signature verified over
 * SignedText. Each failed check returns false and leaves a short English reason in why.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Seldazo.Core.Licensing;

/// <summary>الثقة بمنبه التحديث: يتحقق من توقيع بيانات الحزمة (الإصدار والرابط والبصمة والحجم)
/// بالمفتاح العمومي، ومن أن رابط التنزيل على نفس مضيف منبه التحديث.</summary>
public static class UpdateTrust
{
    /// <summary>النص الموقّع — لازم يطابق ما يوقّعه السيرفر بالضبط.</summary>
    public static string SignedText(string version, string url, string sha256, long size)
        => $"{version}\n{url}\n{sha256.Trim().ToUpperInvariant()}\n{size}";

    /// <summary>
    /// On success why is left as an empty string; on failure it holds the reason for the first
    /// check that failed.
    /// </summary>
    public static bool IsTrusted(string version, string url, string sha256, long size,
        string sig, string manifestUrl, string publicKeyPem, out string why)
    {
        why = "";
        // The hash must be exactly 64 hex digits in either case, because SignedText uppercases it
        // before verification.
        if (!Regex.IsMatch(sha256.Trim(), "^[0-9A-Fa-f]{64}$"))
        {
            why = "sha256 missing";
            return false;
        }

        if (size <= 0)
        {
            why = "size missing";
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !Uri.TryCreate(manifestUrl, UriKind.Absolute, out var m))
        {
            why = "bad url";
            return false;
        }

        if ((u.Scheme != Uri.UriSchemeHttps && !m.IsLoopback)
            || !u.Host.Equals(m.Host, StringComparison.OrdinalIgnoreCase))
        {
            why = "foreign url";
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var data = Encoding.UTF8.GetBytes(SignedText(version, url, sha256, size));
            // sig must be standard base64; malformed base64 throws FormatException and is reported
            // as "no signature".
            if (!rsa.VerifyData(data, Convert.FromBase64String(sig.Trim()), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
            {
                why = "bad signature";
                return false;
            }
        }
        catch (FormatException)
        {
            why = "no signature";
            return false;
        }
        catch (CryptographicException)
        {
            why = "bad signature";
            return false;
        }

        return true;
    }
}
