/*
 * Derives a per-machine ID by joining the registry's MachineGuid, BIOS board and system fields and
 * the product name with "|", hashing that with SHA-256, and formatting part of the hash; the first
 * call computes it and later calls reuse the cached string.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Seldazo.App.Licensing;

/// <summary>بصمة ثابتة للجهاز: SHA-256 لـ MachineGuid وبيانات اللوحة والنظام من السجل،
/// تُعرض خمس مجموعات من أربعة محارف HEX.</summary>
public static class MachineFingerprint
{
    private static string? _cached;

    public static string Get() => _cached ??= Compute();

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416", Justification = "Windows only app")]
    private static string Compute()
    {
        // The 64-bit view reads the same keys whether the process runs as 32-bit or 64-bit.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // A missing key or value, or a read error, yields an empty field instead of failing.
        string read(string path, string name)
        { try { return hklm.OpenSubKey(path)?.GetValue(name)?.ToString()?.Trim() ?? ""; } catch { return ""; } }
        var raw = string.Join("|",
            read(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            read(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer"),
            read(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"),
            read(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            read(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
            LicenseConfig.Product);
        // Keeps 20 of the 64 hex characters.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 20);
        // Splits them at offsets 0, 4, 8, 12 and 16, giving XXXX-XXXX-XXXX-XXXX-XXXX.
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
