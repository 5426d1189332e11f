/*
 * Manages price lists (a name plus a percent), the unit and pack prices each list sets per
 * product, and the list each customer is tied to, then builds a pricer for one customer. Every
 * write method first checks the ProductsManage permission, opens its own short-lived context and
 * saves before returning, while reads use no-tracking queries. ForCustomer follows customer to
 * active list to item rows and returns null as soon as any link is missing.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>مستويات الأسعار (جملة / موزع / رقم) + السعر لكل عميل.</summary>
public static class PriceListService
{
    /// <summary>القايمة = اسم + نسبة تخفيض. activeOnly: للفواتير والعملاء.</summary>
    public static List<PriceList> GetAll(bool activeOnly = false)
    {
        using var db = Db.Create();
        return db.PriceLists.AsNoTracking()
            .Where(l => !activeOnly || l.IsActive)
            .OrderBy(l => l.Name).ToList();
    }

    public static PriceList Save(PriceList l)
    {
        if (!Session.Can(Perm.ProductsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
        l.Name = l.Name.Trim();
        if (l.Name == "") throw new InvalidOperationException(L.T("اكتب اسم القايمة"));
        // The range is inclusive: -500 and 100 pass, 100.01 throws.
        if (l.Percent is < -500 or > 100) throw new InvalidOperationException(L.T("النسبة من -500 لـ 100"));
        using var db = Db.Create();
        // Id 0 marks a new list, which is stamped and added; otherwise only Name, Percent and
        // IsActive are copied onto the stored row, so its CreatedAt is kept, and First throws if
        // no row has that Id.
        if (l.Id == 0)
        {
            l.CreatedAt = DateTime.Now;
            db.PriceLists.Add(l);
        }
        else
        {
            var cur = db.PriceLists.First(x => x.Id == l.Id);
            cur.Name = l.Name;
            cur.Percent = l.Percent;
            cur.IsActive = l.IsActive;
        }
        // The audit entry joins the same context, so it is written by the same SaveChanges as the
        // list.
        AuditService.Add(db, L.T("قايمة أسعار"), L.F("{0} — {1}%", l.Name, l.Percent), null);
        db.SaveChanges();
        return l;
    }

    /// <summary>أسعار الوحدة والكرتونة لقايمة معينة.</summary>
    public static List<(PriceListItem i, Product p)> Items(int listId)
    {
        using var db = Db.Create();
        return (from i in db.PriceListItems.AsNoTracking()
                join p in db.Products.AsNoTracking() on i.ProductId equals p.Id
                where i.ListId == listId
                orderby p.Name
                select new { i, p })
            .ToList().Select(x => (x.i, x.p)).ToList();
    }

    /// <summary>يضبط سعر الوحدة والكرتونة للصنف في القايمة. الاتنين صفر يحذف التسعيرة.</summary>
    public static void SetItem(int listId, int productId, decimal price, decimal packPrice)
    {
        if (!Session.Can(Perm.ProductsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
        using var db = Db.Create();
        if (!db.PriceLists.Any(l => l.Id == listId)) throw new InvalidOperationException(L.T("القايمة غير موجودة"));
        if (!db.Products.Any(p => p.Id == productId)) throw new InvalidOperationException(L.T("الصنف غير موجود"));
        // Removing the pair's rows first leaves at most one row per product per list, and when
        // both prices are zero or below nothing is re-added, which deletes the price.
        db.PriceListItems.RemoveRange(db.PriceListItems.Where(i => i.ListId == listId && i.ProductId == productId));
        if (price > 0 || packPrice > 0)
            db.PriceListItems.Add(new PriceListItem
            {
                ListId = listId, ProductId = productId,
                Price = PricingEngine.Money(Math.Max(0, price)),
                PackPrice = PricingEngine.Money(Math.Max(0, packPrice))
            });
        db.SaveChanges();
    }

    public static void RemoveItem(int itemId)
    {
        if (!Session.Can(Perm.ProductsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
        using var db = Db.Create();
        // An unknown itemId matches nothing, so nothing is removed and no error is raised.
        db.PriceListItems.RemoveRange(db.PriceListItems.Where(i => i.Id == itemId));
        db.SaveChanges();
    }

    /// <summary>عدد العملاء المرتبطين بكل قايمة (للعرض).</summary>
    public static Dictionary<int, int> CustomerCounts()
    {
        using var db = Db.Create();
        // Customers without a list are skipped, and lists with no customers get no key at all.
        return db.Customers.AsNoTracking().Where(c => c.PriceListId != null)
            .GroupBy(c => c.PriceListId!.Value)
            .ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>يربط العميل بقايمة (أو يشيلها بـ null).</summary>
    public static void SetCustomerList(int customerId, int? listId)
    {
        if (!Session.Can(Perm.ProductsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
        using var db = Db.Create();
        var c = db.Customers.First(x => x.Id == customerId);
        // A listId that matches no list stores null, unlinking the customer instead of failing; an
        // inactive list can still be linked.
        c.PriceListId = listId is int l && db.PriceLists.Any(x => x.Id == l) ? l : null;
        db.SaveChanges();
    }

    /// <summary>المسعّر لعميل: يرجع null لو مفيش قايمة نشطة ليه (الأسعار الأساسية هتستخدم).</summary>
    public static CustomerPricer? ForCustomer(int? customerId)
    {
        // A null customer id means no pricer.
        if (customerId is not int cid) return null;
        using var db = Db.Create();
        var lid = db.Customers.AsNoTracking().Where(c => c.Id == cid).Select(c => c.PriceListId).FirstOrDefault();
        if (lid is null) return null;
        var list = db.PriceLists.AsNoTracking().FirstOrDefault(x => x.Id == lid && x.IsActive);
        if (list is null) return null; // القايمة اتلغت → أسعار عادية
        // ToDictionary throws on a repeated ProductId; SetItem keeps one row per product and list.
        var items = db.PriceListItems.AsNoTracking().Where(i => i.ListId == lid).ToList()
            .ToDictionary(i => i.ProductId, i => (i.Price, i.PackPrice));
        return new CustomerPricer { ListId = list.Id, Name = list.Name, Percent = list.Percent, Items = items };
    }
}
