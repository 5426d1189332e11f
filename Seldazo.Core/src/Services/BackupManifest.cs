using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>ميتاداتا ملف النسخة الاحتياطية — <c>manifest.json</c> داخل الـ ZIP.</summary>
public sealed class BackupManifest
{
    // حقول أساسية للتحقق
    public string Format { get; set; } = BackupService.FormatName;
    /// <summary>
    /// FormatVersion describes this manifest layout, while SchemaVersion describes the database
    /// inside the archive.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public int SchemaVersion { get; set; }
    public string AppVersion { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Kind { get; set; } = "manual";

    // checksum الملف الداخلي (SQLite)
    public string DatabaseSha256 { get; set; } = "";
    public long DatabaseSize { get; set; }

    // عدّادات للمعاينة
    public int Invoices { get; set; }
    public int Items { get; set; }
    public int Customers { get; set; }
    public int Attachments { get; set; }
}

/// <summary>معاينة نسخة احتياطية في شاشة النسخ والاستعادة.</summary>
/// <param name="Manifest">ميتاداتا الملف — فارغ لو الملف قديم أو مكسور.</param>
public sealed record BackupInfo(string Path, string FileName, DateTime CreatedAt, long Size, BackupManifest? Manifest)
{
    /// <summary>
    /// Below 1 MB the size shows in KB with no decimals, otherwise MB with one: 1,572,864 bytes
    /// gives "1.5 MB".
    /// </summary>
    public string SizeText => Size < 1024 * 1024
        ? $"{Size / 1024.0:N0} KB"
        : $"{Size / 1024.0 / 1024:N1} MB";

    /// <summary>
    /// A null manifest or an unlisted kind falls to "unknown", so older or broken files still
    /// display.
    /// </summary>
    public string KindText => Manifest?.Kind switch
    {
        "auto-exit" => L.T("تلقائي عند الإغلاق"),
        "auto-daily" => L.T("تلقائي يومي"),
        "before-restore" => L.T("قبل الاستعادة"),
        "manual" => L.T("يدوي"),
        _ => L.T("غير معروف"),
    };
}
