using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Seldazo.Core.Tests;

/// <summary>
/// A shop on a real SQLite file in a fresh temporary folder, set up the way the program does it:
/// data folder, database, settings, first-run data, then the admin's login.
/// </summary>
public sealed class TestShop : IDisposable
{
    public const string Admin = "admin", Password = "secret123";
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "seldazo-tests", Guid.NewGuid().ToString("N"));

    public TestShop(BusinessType business = BusinessType.Retail, string market = "EG", bool login = true)
    {
        Directory.CreateDirectory(Folder);
        Db.UseDataFolder(Folder);
        Db.Initialize();
        AppSettings.Load();
        SeedService.CreateInitialData("متجر الاختبار", "المدير", Admin, Password, business, market);
        AppSettings.Load();
        if (login && AuthService.Login(Admin, Password) is { } error)
            throw new InvalidOperationException(error);
    }

    public void Dispose()
    {
        AuthService.Logout();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
