/*
 * Copies ID images into an attachments folder under Db.DataFolder and returns a forward-slash
 * relative path for storing on the customer. FullPath maps a stored path back only when it stays
 * inside that folder and the file exists, and Delete goes through FullPath.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>الصور المرفقة — صورة الهوية بتتخزن جنب قاعدة البيانات.</summary>
public static class AttachmentService
{
    public static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp"];
    /// <summary>
    /// 10 MiB is 10,485,760 bytes; a file of exactly that size passes because the check is strictly
    /// greater than.
    /// </summary>
    private const long MaxBytes = 10L * 1024 * 1024;

    public static string Folder => Path.Combine(Db.DataFolder, "attachments");

    /// <summary>ينسخ الصورة جنب قاعدة البيانات ويرجع المسار النسبي للحفظ في العميل.</summary>
    public static string SaveIdImage(string sourcePath)
    {
        if (!File.Exists(sourcePath)) throw new InvalidOperationException(L.T("الصورة مش موجودة"));
        // Lowercased so ".JPG" matches; a name with no extension gives "" and is rejected.
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!ImageExtensions.Contains(ext))
            throw new InvalidOperationException(L.T("الصورة لازم تكون JPG أو PNG أو WEBP"));
        if (new FileInfo(sourcePath).Length > MaxBytes)
            throw new InvalidOperationException(L.T("الصورة أكبر من 10 ميجا"));

        // Named ids/yyyyMMdd_<32 hex GUID digits><ext>. The GUID keeps the target new, so
        // File.Copy, which does not overwrite, has no clash.
        var rel = Path.Combine("ids", $"{DateTime.Now:yyyyMMdd}_{Guid.NewGuid():N}{ext}");
        var full = Path.Combine(Folder, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.Copy(sourcePath, full);
        return rel.Replace('\\', '/');
    }

    /// <summary>المسار الكامل من المسار النسبي المحفوظ — null لو الملف اتمسح أو المسار مش سليم.</summary>
    public static string? FullPath(string? rel)
    {
        // Empty, rooted or ".."-containing paths return null before any disk access. The prefix
        // check below also rejects anything whose resolved path does not begin with the folder's
        // full path.
        if (string.IsNullOrWhiteSpace(rel) || rel.Contains("..") || Path.IsPathRooted(rel)) return null;
        var full = Path.GetFullPath(Path.Combine(Folder, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase)) return null;
        return File.Exists(full) ? full : null;
    }

    public static void Delete(string? rel)
    {
        var full = FullPath(rel);
        if (full is null) return;
        // An IOException leaves the file in place without an error; other exceptions still
        // propagate.
        try { File.Delete(full); } catch (IOException) { }
    }
}
