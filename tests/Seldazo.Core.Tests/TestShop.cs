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

    /// <summary>A product with opening stock, the way the items page saves one.</summary>
    public static Product Product(string name, decimal price, decimal stock = 0, decimal cost = 0) =>
        InventoryService.SaveProduct(new Product { Name = name, Unit = "قطعة", SellPrice = price, CostPrice = cost }, stock, stock > 0 ? cost : null);

    /// <summary>A sale at the point of sale: each (product, qty) at its sell price.</summary>
    public static Invoice Sell(decimal cash, params (Product P, decimal Qty)[] lines) => SalesService.CreateInvoice(new InvoiceRequest
    {
        Type = InvoiceType.Sale, PaidCash = cash,
        Lines = lines.Select(l => new InvoiceLineRequest { Kind = LineKind.Product, ProductId = l.P.Id, Qty = l.Qty, UnitPrice = l.P.SellPrice }).ToList(),
    });

    public static decimal Stock(int productId)
    {
        using var db = Db.Create();
        return db.Products.Single(p => p.Id == productId).StockQty;
    }

    public void Dispose()
    {
        AuthService.Logout();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
