/*
 * Exercises BackupService through the calls the backup page makes, each test inside a fresh
 * TestShop. A backup taken and read back must report its item count, kind and database hash, and
 * restoring it first writes a before-restore safety copy that then shows in the list. Restore must
 * refuse a copy whose manifest hash was altered, and a session without the right, leaving the data
 * and the backup list as they were. Automatic copies are pruned to the BackupKeep setting, oldest
 * first, never below three, and manual copies are left alone.
 */
using System.IO.Compression;
using System.Text.Json;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The backup page: create, read, restore and the automatic copies kept, through BackupViewModel's calls.</summary>
public class BackupTests
{
    /// <summary>
    /// Opens a new Db.Create() on each call, so every check reads what the database holds right
    /// after a create or a restore.
    /// </summary>
    private static int Products()
    {
        using var db = Db.Create();
        return db.Products.Count();
    }

    [Fact]
    public void A_backup_restores_the_data_it_was_taken_from_after_a_safety_copy()
    {
        using var shop = new TestShop();
        Product("قلم", 10, 5, 4);
        var path = Path.Combine(shop.Folder, BackupService.SuggestFileName());
        var made = BackupService.CreateBackup(path, "manual");
        Assert.True(File.Exists(path));

        var read = BackupService.ReadManifest(path);
        Assert.Equal((1, "manual", made.DatabaseSha256), (read.Items, read.Kind, read.DatabaseSha256));
        Assert.NotNull(AppSettings.LastBackupAt);

        Product("كراسة", 20, 5, 8);
        Assert.Equal(2, Products());
        // Restore returns the path of the safety copy. That copy is taken from the data as it
        // stood before replacing it, here with both products.
        var safety = BackupService.Restore(path);
        Assert.Equal(1, Products());
        var before = BackupService.ReadManifest(safety);
        Assert.Equal(("before-restore", 2), (before.Kind, before.Items));
        Assert.Contains(BackupService.List(), b => b.Path == safety);

        // A file with the backup extension that is not a real backup must make ReadManifest throw,
        // not return a manifest.
        var junk = Path.Combine(shop.Folder, "junk" + BackupService.Extension);
        File.WriteAllText(junk, "ليست نسخة");
        Assert.Throws<InvalidOperationException>(() => BackupService.ReadManifest(junk));
    }

    [Fact]
    public void A_tampered_backup_or_a_user_without_the_right_is_refused_before_anything_changes()
    {
        using var shop = new TestShop();
        Product("قلم", 10, 5, 4);
        var path = Path.Combine(shop.Folder, BackupService.SuggestFileName());
        BackupService.CreateBackup(path);
        // Rewrites manifest.json inside the zip with a different database hash and leaves the
        // database entry untouched, so only the hash check can catch the change.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("manifest.json")!;
            BackupManifest m;
            using (var r = new StreamReader(entry.Open())) m = JsonSerializer.Deserialize<BackupManifest>(r.ReadToEnd())!;
            entry.Delete();
            m.DatabaseSha256 = new string('0', 64);
            using var w = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            w.Write(JsonSerializer.Serialize(m));
        }
        Product("كراسة", 20, 5, 8);

        // The refused restore must leave both products in place and write no safety copy, so the
        // backup list stays empty.
        Assert.Throws<InvalidOperationException>(() => BackupService.Restore(path));
        Assert.Equal(2, Products());
        Assert.Empty(BackupService.List());

        // The role with a 5% discount cap serves as the restricted role. The restore below is
        // refused while its user is logged in, and again after logout.
        var cashier = AuthService.GetRoles().First(r => r.MaxDiscountPercent == 5);
        AuthService.SaveUser(new User { Username = "cashier", FullName = "كاشير", RoleId = cashier.Id, IsActive = true }, "pass1234");
        Assert.Null(AuthService.Login("cashier", "pass1234"));
        var good = Path.Combine(shop.Folder, "good" + BackupService.Extension);
        BackupService.CreateBackup(good);
        Assert.Throws<InvalidOperationException>(() => BackupService.Restore(good));
        AuthService.Logout();
        Assert.Throws<InvalidOperationException>(() => BackupService.Restore(good));
    }

    [Fact]
    public void Automatic_backups_keep_the_newest_n_and_never_fewer_than_three()
    {
        using var shop = new TestShop();
        Directory.CreateDirectory(BackupService.Folder);
        var manual = Path.Combine(BackupService.Folder, BackupService.SuggestFileName("Backup"));
        BackupService.CreateBackup(manual);
        // Four older automatic copies, written one after another.
        for (var i = 1; i <= 4; i++)
        {
            // Copies of the manual backup under automatic names. The 20 ms sleeps give each file a
            // later write time, so there is a clear oldest to drop.
            File.WriteAllBytes(Path.Combine(BackupService.Folder, $"Seldazo-Auto-old-{i}{BackupService.Extension}"), File.ReadAllBytes(manual));
            Thread.Sleep(20);
        }
        string[] Autos() => Directory.GetFiles(BackupService.Folder, "Seldazo-Auto-*").Select(Path.GetFileName).Order().ToArray()!;

        AppSettings.BackupKeep = 4;
        // With a keep of 4, the new copy makes five files, and the oldest, old-1, is removed.
        var auto = BackupService.AutoBackup("auto-exit");
        Assert.Equal(4, Autos().Length);
        Assert.DoesNotContain("Seldazo-Auto-old-1" + BackupService.Extension, Autos());
        Assert.Contains(Path.GetFileName(auto), Autos());

        AppSettings.BackupKeep = 1;
        // A keep of 1 is below the floor, so three copies stay, the new one among them. The manual
        // file is not an automatic copy and is never pruned.
        BackupService.Prune();
        Assert.Equal(3, Autos().Length);
        Assert.Contains(Path.GetFileName(auto), Autos());
        Assert.True(File.Exists(manual));
    }
}
