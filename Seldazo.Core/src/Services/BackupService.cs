using System.Data;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Seldazo.Core.Data;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>
/// النسخ الاحتياطي والاستعادة — ملف واحد (<see cref="Extension"/>) فيه:
///   • نسخة متسقة من قاعدة البيانات (BackupDatabase بيشمل الـ WAL)
///   • المرفقات
///   • بيان (manifest) بالتفاصيل والبصمة للتحقق.
/// الاستعادة: تحقّق من البصمة + سلامة القاعدة داخل الملف، ثم استبدال آمن
/// مع نسخة أمان تلقائية من الوضع الحالي قبل أي كتابة.
/// </summary>
public static class BackupService
{
    public static string Extension => ".shrktybak";
    public static string FormatName => "Seldazo.Backup";

    static string DbEntry => "seldazo.db";
    static string ManifestEntry => "manifest.json";
    const string AttachmentsPrefix = "attachments/";

    /// <summary>المجلد الافتراضي للنسخ — داخل مجلد البيانات.</summary>
    public static string DefaultFolder => Path.Combine(Db.DataFolder, "Backups");

    /// <summary>مجلد النسخ الفعلي — اللي اختاره المستخدم أو الافتراضي.</summary>
    public static string Folder => string.IsNullOrWhiteSpace(AppSettings.BackupFolder)
        ? DefaultFolder
        : AppSettings.BackupFolder;

    public static string SuggestFileName(string prefix = "Backup")
        => $"Seldazo-{prefix}-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}{Extension}";

    static string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>ينشئ نسخة ويرجّع الـ manifest.</summary>
    public static BackupManifest CreateBackup(string destinationPath, string kind = "manual")
    {
        // Each call stages in its own GUID folder under the temp path, so two backups running at
        // once never share a snapshot file.
        var staging = Path.Combine(Path.GetTempPath(), "Seldazo", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        var snapshot = Path.Combine(staging, DbEntry);

        try
        {
            // نسخة متسقة من القاعدة — ترجع صفحاتها تحمل الـ WAL معها
            using (var src = new SqliteConnection(Db.ConnectionString))
            using (var dst = new SqliteConnection($"Data Source={snapshot};Pooling=False"))
            {
                src.Open();
                dst.Open();
                // BackupDatabase copies pages through SQLite's online backup, so the snapshot
                // holds WAL content not yet checkpointed; copying the .db file alone could miss
                // it.
                src.BackupDatabase(dst);
            }

            var manifest = new BackupManifest
            {
                AppVersion = AppVersion,
                CreatedAt = DateTime.Now,
                CreatedBy = Security.Session.UserName,
                ShopName = AppSettings.ShopName,
                Machine = Environment.MachineName,
                Kind = kind,
                DatabaseSha256 = Sha256(snapshot),
                DatabaseSize = new FileInfo(snapshot).Length,
            };
            // The counts and schema version are read from the snapshot, not the live database, so
            // they match what the file holds even if writes continue.
            using (var c = new SqliteConnection($"Data Source={snapshot};Pooling=False;Mode=ReadOnly"))
            {
                c.Open();
                manifest.SchemaVersion = Migrator.ReadVersion(c);
                manifest.Invoices = Count(c, "Invoices");
                manifest.Items = Count(c, "Products");
                manifest.Customers = Count(c, "Customers");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
            // The archive is built under a .tmp name and moved into place only once complete, so a
            // failure never leaves a half-written file under the real name.
            var tmp = destinationPath + ".tmp";
            using (var fs = File.Create(tmp))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(snapshot, DbEntry, CompressionLevel.Optimal);

                if (Directory.Exists(AttachmentService.Folder))
                {
                    foreach (var file in Directory.EnumerateFiles(AttachmentService.Folder, "*",
                        SearchOption.AllDirectories))
                    {
                        var rel = Path.GetRelativePath(AttachmentService.Folder, file)
                            .Replace('\\', '/');
                        // Attachments are stored uncompressed and the database compressed; entry
                        // names use '/' so they match the prefix check in RestoreAttachments on
                        // any platform.
                        zip.CreateEntryFromFile(file, AttachmentsPrefix + rel, CompressionLevel.NoCompression);
                        manifest.Attachments++;
                    }
                }

                // The manifest is written last because the attachment count is only known after
                // the loop.
                var entry = zip.CreateEntry(ManifestEntry);
                using var w = new StreamWriter(entry.Open());
                w.Write(JsonSerializer.Serialize(manifest, JsonOptions));
            }
            // A file already at the destination is replaced.
            File.Move(tmp, destinationPath, overwrite: true);

            AppSettings.LastBackupAt = DateTime.Now;
            AuditService.Log(L.T("نسخة احتياطية"), Path.GetFileName(destinationPath) + " — " + kind);
            return manifest;
        }
        finally
        {
            TryDelete(staging);
        }
    }

    /// <summary>يقرأ ملف النسخة من غير فكّ كل حاجة — لعرض التفاصيل قبل الاستعادة.</summary>
    public static BackupManifest ReadManifest(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Both the manifest and the database entry must exist; a file with only one of them is
            // rejected as invalid.
            var e = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException();
            if (zip.GetEntry(DbEntry) == null)
                throw new InvalidDataException();

            using var reader = new StreamReader(e.Open());
            var m = JsonSerializer.Deserialize<BackupManifest>(reader.ReadToEnd());
            if (m == null || m.Format != FormatName) throw new InvalidDataException();
            return m;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            // Zip, JSON and IO failures all become one message; other exception types pass through
            // unchanged.
            throw new InvalidOperationException(L.T("الملف ليس نسخة احتياطية صالحة أو أنه تالف"));
        }
    }

    /// <summary>
    /// يستعيد نسخة. قبل أي كتابة بيعمل نسخة أمان من الوضع الحالي ويرجّع مسارها.
    /// النسخة المستعادة لازم تكون من نفس إصدار الـ schema أو أقل من اللي عندك.
    /// </summary>
    public static string Restore(string backupPath)
    {
        // With no signed-in user Can is false, so a restore cannot run before anyone logs in.
        if (!Security.Session.Can(Security.Perm.BackupManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));

        var meta = ReadManifest(backupPath);
        // A schema newer than Db.SchemaVersion is refused; an older one is brought forward by
        // Db.Initialize after the copy.
        if (meta.SchemaVersion > Db.SchemaVersion)
            throw new InvalidOperationException(L.T("هذه النسخة من إصدار أحدث من البرنامج — حدّث البرنامج أولاً ثم أعد المحاولة"));

        var staging = Path.Combine(Path.GetTempPath(), "Seldazo", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        var restored = Path.Combine(staging, DbEntry);

        try
        {
            using (var zip = ZipFile.OpenRead(backupPath))
                zip.GetEntry(DbEntry)!.ExtractToFile(restored);

            // A manifest without a hash skips this check; the integrity check below still runs.
            if (!string.IsNullOrEmpty(meta.DatabaseSha256)
                && !string.Equals(Sha256(restored), meta.DatabaseSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(L.T("فشل التحقق من سلامة النسخة (البصمة غير مطابقة) — الملف تالف"));

            // تحقّق من القاعدة نفسها قبل ما نلمس اللي عندك
            using (var c = new SqliteConnection($"Data Source={restored};Pooling=False"))
            {
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check";
                if (!string.Equals(cmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(L.T("قاعدة البيانات داخل النسخة تالفة"));

                // A database with no users is refused, since nobody could sign in after restoring
                // it.
                if (Count(c, "Users") == 0)
                    throw new InvalidOperationException(L.T("النسخة لا تحتوي على مستخدمين — لا يمكن استعادتها"));
            }

            // نسخة أمان من الوضع الحالي قبل أي استبدال
            Directory.CreateDirectory(Folder);
            // The safety copy is a full backup of the current state, taken only after every check
            // has passed and before anything is overwritten.
            var safety = Path.Combine(Folder, SuggestFileName("BeforeRestore"));
            CreateBackup(safety, kind: "before-restore");

            // إغلاق كل الاتصالات ثم استبدال القاعدة
            SqliteConnection.ClearAllPools();
            using (var src = new SqliteConnection($"Data Source={restored};Pooling=False"))
            using (var dst = new SqliteConnection(Db.ConnectionString))
            {
                src.Open();
                dst.Open();
                // The restored file is copied into the live database through the backup API
                // instead of a file swap, so the live path and its WAL stay consistent.
                src.BackupDatabase(dst);
            }
            SqliteConnection.ClearAllPools();

            // الترحيل يكمّل أي فراغ من نسخة أقدم ويظبط الإعدادات اللازمة
            Db.Initialize();
            AppSettings.Load();

            // Attachments come back after the database; a failure here still leaves the restored
            // database in place.
            RestoreAttachments(backupPath);

            AuditService.Log(L.T("استعادة نسخة احتياطية"),
                L.F("{0} — بتاريخ {1:yyyy/MM/dd HH:mm} — نسخة الأمان: {2}",
                    Path.GetFileName(backupPath), meta.CreatedAt, Path.GetFileName(safety)));
            return safety;
        }
        finally
        {
            TryDelete(staging);
        }
    }

    static void RestoreAttachments(string backupPath)
    {
        var folder = Path.GetFullPath(AttachmentService.Folder);
        using var zip = ZipFile.OpenRead(backupPath);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith(AttachmentsPrefix, StringComparison.Ordinal)
                || entry.FullName.EndsWith('/'))
                continue;

            var target = Path.GetFullPath(Path.Combine(folder,
                entry.FullName[AttachmentsPrefix.Length..]));
            // Entries whose resolved path falls outside the attachments folder are skipped.
            if (!target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue; // path traversal

            // Files already on disk are never overwritten; only missing attachments are added.
            if (File.Exists(target)) continue; // الموجود يفضل زي ما هو

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target);
        }
    }

    /// <summary>
    /// نسخة احتياطية تلقائية في مجلد النسخ نفسه ثم تنظيف القديم.
    /// الأسماء تبدأ بـ Seldazo-Auto- عشان التنظيف يمسّها هي بس.
    /// </summary>
    public static string AutoBackup(string kind)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, SuggestFileName("Auto"));
        CreateBackup(path, kind);
        Prune();
        return path;
    }

    /// <summary>هل النسخة اليومية مستحقة؟ (مفعّلة وآخر نسخة قبل النهارده)</summary>
    public static bool DailyBackupDue()
    {
        if (!AppSettings.AutoBackupDaily) return false;
        // With no recorded backup it is always due; otherwise it is due once the date has moved
        // past the last backup.
        return AppSettings.LastBackupAt is not { } last || last.Date < DateTime.Today;
    }

    /// <summary>
    /// يحذف النسخ التلقائية الزيادة عن الحد — بالأحدث إنشاءً.
    /// النسخة قبل الاستعادة مابتتحسبش من الحد.
    /// </summary>
    public static void Prune()
    {
        // At least 3 automatic backups are always kept, even if the setting is lower or zero.
        var keep = Math.Max(3, AppSettings.BackupKeep);
        if (!Directory.Exists(Folder)) return;

        // Only names starting with Seldazo-Auto- are counted, so manual and BeforeRestore copies
        // are never deleted here.
        var old = new DirectoryInfo(Folder).GetFiles("Seldazo-Auto-*" + Extension)
            .OrderByDescending(f => f.CreationTime)
            .Skip(keep);
        foreach (var f in old)
            TryDelete(f.FullName);
    }

    public static List<BackupInfo> List()
    {
        if (!Directory.Exists(Folder)) return [];
        return new DirectoryInfo(Folder).GetFiles("*" + Extension)
            .Select(f =>
            {
                BackupManifest? m = null;
                // A file that is not a valid backup still shows, dated by its creation time and
                // with a null manifest.
                try { m = ReadManifest(f.FullName); } catch { }
                return new BackupInfo(f.FullName, f.Name, m?.CreatedAt ?? f.CreationTime, f.Length, m);
            })
            .OrderByDescending(b => b.CreatedAt)
            .ToList();
    }

    // ---------------------------------------------------------------

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    static int Count(SqliteConnection c, string table)
    {
        using var cmd = c.CreateCommand();
        // The table name is placed into the SQL text directly, so callers pass only fixed names.
        cmd.CommandText = "SELECT COUNT(*) FROM \"" + table + "\"";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    static void TryDelete(string path)
    {
        try
        {
            // Failures are swallowed because this is cleanup; a leftover temp folder is left in
            // place.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // مجلد مؤقت — مش مشكلة لو فضل
        }
    }
}
