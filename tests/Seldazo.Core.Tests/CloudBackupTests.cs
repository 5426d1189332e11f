using Seldazo.Core.Services;
using Seldazo.Stubs;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The backup page's cloud part against the stand-in: refused off a paid plan, then upload, list, download and restore.</summary>
public class CloudBackupTests : IDisposable
{
    private const string Key = "SLDZ-1111-2222-3333", Machine = "AAAA-BBBB-CCCC-DDDD-EEEE";
    private readonly StubServer _server = new();
    private readonly string _url;

    public CloudBackupTests()
    {
        _server.Start(0);
        _url = CloudBackupService.UrlFrom(_server.Url + "/api.php");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Off_a_paid_plan_nothing_goes_up()
    {
        using var shop = new TestShop();
        var status = await CloudBackupService.StatusAsync(_url, Key, Machine);
        Assert.False(status.Allowed);
        Assert.Empty(status.Backups);
        Assert.False(string.IsNullOrEmpty(status.Message));
        Assert.NotNull(await CloudBackupService.UploadNowAsync(_url, Key, Machine, "PC1", "1.0.0", "manual"));
        // A trial has no key to encrypt with.
        Assert.NotNull(await CloudBackupService.UploadNowAsync(_url, "", Machine, "PC1", "1.0.0", "manual"));
        Assert.Null(CloudBackupService.LastUploadAt);

        _server.Stop();
        var offline = await CloudBackupService.StatusAsync(_url, Key, Machine);
        Assert.False(offline.Allowed);
        Assert.False(string.IsNullOrEmpty(offline.Message));
    }

    [Fact]
    public async Task A_paid_key_uploads_and_another_machine_restores_the_copy()
    {
        using var shop = new TestShop();
        var p = Product("قلم", 50, 10);
        Sell(50, (p, 1));
        _server.MarkPaid(Key);

        // The daily upload, as the start sends it.
        Assert.Null(await CloudBackupService.UploadNowAsync(_url, Key, Machine, "PC1", "1.0.0", "auto"));
        Assert.NotNull(CloudBackupService.LastUploadAt);
        var status = await CloudBackupService.StatusAsync(_url, Key, Machine);
        Assert.True(status.Allowed);
        var item = Assert.Single(status.Backups);
        Assert.Equal(("PC1", "auto"), (item.Machine, item.Kind));

        Sell(100, (p, 2));
        // A copy the server does not hold is refused, not restored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CloudBackupService.DownloadAsync(_url, Key, Machine, item.Id + "0"));
        var path = await CloudBackupService.DownloadAsync(_url, Key, "FFFF-FFFF-FFFF-FFFF-FFFF", item.Id);
        // The local list names the copy's kind.
        var manifest = BackupService.ReadManifest(path);
        Assert.Equal((1, "auto-daily"), (manifest.Invoices, manifest.Kind));
        BackupService.Restore(path);
        Assert.Equal(9, Stock(p.Id));
    }
}
