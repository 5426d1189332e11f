/*
 * Keeps restaurant open orders and the dining-table map in the database. An order's lines are
 * stored as a JSON list in LinesJson. A second JSON map in KitchenJson records, for each line Key,
 * the quantity already sent to the kitchen, and Save compares the two to return only the new
 * increase. Save, Cancel and MoveToTable check the session's permissions, and Save and MoveToTable
 * refuse a table that already carries another open order. Table methods list, bulk-add, edit and
 * delete tables, and TableStates pairs each active table with its open order.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>البند جوّه الطلب المفتوح — زي سطر الفاتورة بالظبط فهنتحوّله وقتها.</summary>
public sealed class OrderLine
{
    /// <summary>
    /// Random 10-hex-character id that serves as the key in KitchenJson, so it must stay the same
    /// across saves; a line with a new key counts as never sent.
    /// </summary>
    public string Key { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public LineKind Kind { get; set; } = LineKind.Product;
    public int? ProductId { get; set; }
    public bool IsPack { get; set; }
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal? TaxRate { get; set; }
    public string? Notes { get; set; }
    public int? BatchId { get; set; }
    /// <summary>بند بيروح للمطبخ/الشيف.</summary>
    public bool Kitchen { get; set; }
}

/// <summary>حالة ترابيزة في الخريطة: الترابيزة + الطلب المفتوح اللي عليها (لو فيه).</summary>
public sealed record TableState(DiningTable Table, OpenOrder? Order)
{
    /// <summary>
    /// When no order is open, Busy is false, Total falls back to 0 and Minutes to an empty string.
    /// </summary>
    public bool Busy => Order != null;
    public string Name => Table.Name;
    public string? Area => Table.Area;
    public decimal Total => Order?.Total ?? 0;
    /// <summary>
    /// The cast truncates, so an order 12.9 minutes old shows 12.
    /// </summary>
    public string Minutes => Order == null ? "" : L.F("{0} دقيقة", (int)Order.Age.TotalMinutes);
}

public static class OrderService
{
    /// <summary>
    /// A single options instance is used both to read and to write the two JSON columns.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// A stored JSON "null" yields an empty list rather than null.
    /// </summary>
    public static List<OrderLine> LinesOf(OpenOrder o) =>
        JsonSerializer.Deserialize<List<OrderLine>>(o.LinesJson, Json) ?? [];

    /// <summary>
    /// Empty map means nothing from this order has reached the kitchen yet.
    /// </summary>
    public static Dictionary<string, decimal> KitchenOf(OpenOrder o) =>
        JsonSerializer.Deserialize<Dictionary<string, decimal>>(o.KitchenJson, Json) ?? [];

    /// <summary>
    /// Only orders still Open, oldest first; results are untracked, so editing them saves nothing.
    /// </summary>
    public static List<OpenOrder> GetOpen()
    {
        using var db = Db.Create();
        return db.OpenOrders.AsNoTracking().Where(o => o.Status == OpenOrderStatus.Open)
            .OrderBy(o => o.CreatedAt).ToList();
    }

    public static OpenOrder? Get(int id)
    {
        using var db = Db.Create();
        return db.OpenOrders.AsNoTracking().FirstOrDefault(o => o.Id == id);
    }

    /// <summary>يحفظ الطلب المفتوح ويرجّع الزيادة اللي لسه متبعتتش للمطبخ. markKitchen=false لما الطلب في السلة لسه في جهاز واحد (يُعلَّم يتبعت عند "إرسال للمطبخ").</summary>
    public static (OpenOrder Order, List<OrderLine> Delta) Save(OpenOrder input, List<OrderLine> lines, decimal total, bool markKitchen)
    {
        // Both checks run before any database work is opened.
        if (!Session.Can(Perm.PosSell)) throw new InvalidOperationException(L.T("ليس لديك صلاحية البيع"));
        if (lines.Count == 0) throw new InvalidOperationException(L.T("الطلب فاضي"));

        using var db = Db.Create();
        // The table check, the daily number, the order row and the audit row commit together or
        // not at all.
        using var tx = db.Database.BeginTransaction();

        // input.Id is excluded so that re-saving the same order on its own table passes.
        if (input.TableId is { } tid && db.OpenOrders.Any(o => o.Status == OpenOrderStatus.Open
            && o.TableId == tid && o.Id != input.Id))
            throw new InvalidOperationException(L.T("الترابيزة عليها طلب مفتوح تاني"));

        // A new order gets the current user, Open status and the next daily number; an existing
        // one is loaded tracked, and First throws if the id is unknown.
        var isNew = input.Id <= 0;
        var o = isNew ? new OpenOrder
        {
            CreatedAt = DateTime.Now, UserName = Session.UserName, Status = OpenOrderStatus.Open,
            Number = NextNumber(db),
        } : db.OpenOrders.First(x => x.Id == input.Id);
        // Only existing orders can fail here, since a new one starts Open.
        if (o.Status != OpenOrderStatus.Open) throw new InvalidOperationException(L.T("الطلب ده اتقفل بالفعل"));

        // الكاشير مش بيقلل بند اتبعت للمطبخ — بس اللي معاه صلاحية إدارة الترابيزات.
        if (input.Id > 0 && !Session.Can(Perm.TablesManage))
            foreach (var (key, q) in KitchenOf(o))
                if (lines.Where(l => l.Key == key).Sum(l => l.Qty) + 0.0001m < q)
                    throw new InvalidOperationException(L.T("تقليل بند اتبعت للمطبخ محتاج صلاحية إدارة الترابيزات"));

        o.OrderType = input.OrderType;
        o.TableId = input.TableId;
        // With a table chosen, its stored name wins over any typed name; otherwise the typed name
        // is trimmed, or null when blank.
        o.TableName = input.TableId is { } t2 ? db.Tables.First(x => x.Id == t2).Name
            : string.IsNullOrWhiteSpace(input.TableName) ? null : input.TableName.Trim();
        o.Guests = input.Guests;
        o.CustomerId = input.CustomerId;
        o.CustomerName = string.IsNullOrWhiteSpace(input.CustomerName) ? null : input.CustomerName.Trim();
        o.CustomerPhone = string.IsNullOrWhiteSpace(input.CustomerPhone) ? null : input.CustomerPhone.Trim();
        o.DeliveryAddress = string.IsNullOrWhiteSpace(input.DeliveryAddress) ? null : input.DeliveryAddress.Trim();
        o.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        // The stored line list is replaced whole, and Total is kept as the caller passed it, not
        // recomputed from the lines.
        o.LinesJson = JsonSerializer.Serialize(lines, Json);
        o.Total = total;
        o.UpdatedAt = DateTime.Now;

        // الزيادة بس — اللي المطبخ متبعتله قبل كده مش بيتكرر.
        var sent = KitchenOf(o);
        // For each kitchen line, only the quantity above what was sent is returned: sent 2, now 5
        // gives a delta line of 3; equal or smaller quantities give nothing. Delta lines carry
        // description, unit, notes and kind, not prices.
        var delta = new List<OrderLine>();
        foreach (var l in lines.Where(l => l.Kitchen))
        {
            var prev = sent.TryGetValue(l.Key, out var q) ? q : 0;
            if (l.Qty > prev)
            {
                delta.Add(new OrderLine { Key = l.Key, Description = l.Description, Unit = l.Unit,
                    Qty = l.Qty - prev, Notes = l.Notes, Kind = l.Kind, ProductId = l.ProductId });
                // Without markKitchen the sent map is not raised, so the same delta comes back on
                // every save until a marking save.
                if (markKitchen) sent[l.Key] = l.Qty;
            }
        }
        // The map is rewritten only when marking; keys of lines removed from the order stay in it.
        if (markKitchen) o.KitchenJson = JsonSerializer.Serialize(sent, Json);

        if (o.Id == 0) db.OpenOrders.Add(o);
        // The order row is saved first, then the audit entry is added and saved, and the commit
        // makes both visible.
        db.SaveChanges();
        AuditService.Add(db, input.Id > 0 ? L.T("تعديل طلب مفتوح") : L.T("طلب مفتوح جديد"),
            L.F("{0} — {1:N2}", o.Title, total));
        db.SaveChanges();
        tx.Commit();
        return (o, delta);
    }

    // رقم يومي سريع للبار (عشان المطبخ/البار يعرف الأوردر) — بيبدأ من 1 كل يوم.
    static int NextNumber(AppDbContext db)
    {
        // Highest number among orders created since local midnight, of any status, plus one; the
        // first order of the day gets 1.
        var today = DateTime.Today;
        return (db.OpenOrders.Where(o => o.CreatedAt >= today).Max(o => (int?)o.Number) ?? 0) + 1;
    }

    public static void Cancel(int id, string reason)
    {
        // A blank reason is rejected before the database is opened.
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException(L.T("اكتب سبب الإلغاء"));
        using var db = Db.Create();
        var o = db.OpenOrders.First(x => x.Id == id);
        if (o.Status != OpenOrderStatus.Open) throw new InvalidOperationException(L.T("الطلب ده اتقفل بالفعل"));
        // Any stored kitchen map other than the empty JSON object means something was sent, and
        // only TablesManage may then cancel.
        if (o.KitchenJson != "{}" && !Session.Can(Perm.TablesManage))
            throw new InvalidOperationException(L.T("الطلب اتبعت للمطبخ — إلغاؤه محتاج صلاحية إدارة الترابيزات"));
        o.Status = OpenOrderStatus.Cancelled;
        // The reason is appended to existing notes after a dash; the audit row and the status
        // change are saved by the single SaveChanges.
        o.Notes = (o.Notes == null ? "" : o.Notes + " — ") + L.F("ملغي: {0}", reason.Trim());
        o.UpdatedAt = DateTime.Now;
        AuditService.Add(db, L.T("إلغاء طلب مفتوح"), L.F("{0} — {1:N2} — {2}", o.Title, o.Total, reason));
        db.SaveChanges();
    }

    /// <summary>ينقل الطلب المفتوح من ترابيزة لترابيزة تانية. الترابيزة الجديدة لازم تكون فاضية.</summary>
    public static void MoveToTable(int orderId, int tableId)
    {
        // Either permission is enough to move an order.
        if (!Session.Can(Perm.TablesManage) && !Session.Can(Perm.PosSell))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية"));
        using var db = Db.Create();
        var o = db.OpenOrders.First(x => x.Id == orderId);
        // The target must have no other open order; moving an order onto its own table passes.
        if (db.OpenOrders.Any(x => x.Status == OpenOrderStatus.Open && x.TableId == tableId && x.Id != orderId))
            throw new InvalidOperationException(L.T("الترابيزة عليها طلب مفتوح تاني"));
        var t = db.Tables.First(x => x.Id == tableId);
        var fromName = o.TableName;
        o.TableId = t.Id;
        o.TableName = t.Name;
        o.OrderType = OrderType.DineIn; // من ترابيزة لترابيزة لازم داخلي — متبقاش توصيل/سفري بترابيزة
        o.UpdatedAt = DateTime.Now;
        AuditService.Add(db, L.T("نقل طلب"), L.F("{0} ← {1}", fromName ?? "", t.Name));
        db.SaveChanges();
    }

    // خريطة الترابيزات
    public static List<DiningTable> GetTables(bool activeOnly = true)
    {
        using var db = Db.Create();
        // Untracked; ties in SortOrder are ordered by Id so the map layout stays stable.
        IQueryable<DiningTable> q = db.Tables.AsNoTracking();
        if (activeOnly) q = q.Where(t => t.IsActive);
        return q.OrderBy(t => t.SortOrder).ThenBy(t => t.Id).ToList();
    }

    /// <summary>كل الترابيزات مع حالتها (لو فيها طلب مفتوح).</summary>
    public static List<TableState> TableStates()
    {
        // ToDictionary throws if two open orders share a table, which the table checks in Save and
        // MoveToTable are there to prevent. Orders on inactive tables do not appear.
        var open = GetOpen().Where(o => o.TableId != null).ToDictionary(o => o.TableId!.Value);
        return GetTables().Select(t => new TableState(t, open.TryGetValue(t.Id, out var o) ? o : null)).ToList();
    }

    public static DiningTable SaveTable(DiningTable input)
    {
        if (!Session.Can(Perm.SettingsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الإعدادات"));
        if (string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException(L.T("اكتب اسم الترابيزة"));
        using var db = Db.Create();
        var t = input.Id > 0 ? db.Tables.First(x => x.Id == input.Id) : new DiningTable();
        t.Name = input.Name.Trim();
        t.Area = string.IsNullOrWhiteSpace(input.Area) ? null : input.Area.Trim();
        // Seats below 1, such as 0, become 1.
        t.Seats = Math.Max(1, input.Seats);
        // A nonzero SortOrder is kept; zero on a new table places it after the current highest
        // (first table gets 1); zero on an existing table leaves its order as it was.
        t.SortOrder = input.SortOrder != 0 ? input.SortOrder : t.Id == 0 ? (db.Tables.Max(x => (int?)x.SortOrder) ?? 0) + 1 : t.SortOrder;
        t.IsActive = input.IsActive;
        if (t.Id == 0) db.Tables.Add(t);
        db.SaveChanges();
        return t;
    }

    /// <summary>يضيف دفعة تراابيزات جاهزة بنفس الاسم-بادئة (ترابيزة 1..N) — أسرع من تضيفها واحدة واحدة.</summary>
    public static int AddTables(int count, string? area)
    {
        if (!Session.Can(Perm.SettingsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الإعدادات"));
        if (count is < 1 or > 200) throw new InvalidOperationException(L.T("العدد من 1 لـ 200"));
        using var db = Db.Create();
        // Numbering starts after the count of all table rows, inactive included: with 5 rows and
        // count 3, the new tables are numbered 6, 7 and 8, with sort orders continuing after the
        // highest.
        var baseIdx = db.Tables.Count() + 1;
        var order = db.Tables.Max(x => (int?)x.SortOrder) ?? 0;
        for (int i = 0; i < count; i++)
            db.Tables.Add(new DiningTable { Name = L.F("ترابيزة {0}", baseIdx + i), Area = string.IsNullOrWhiteSpace(area) ? null : area.Trim(), SortOrder = ++order });
        db.SaveChanges();
        // Returns the requested count, which is also how many rows were added.
        return count;
    }

    public static void DeleteTable(int id)
    {
        if (!Session.Can(Perm.SettingsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الإعدادات"));
        using var db = Db.Create();
        if (db.OpenOrders.Any(o => o.TableId == id && o.Status == OpenOrderStatus.Open))
            throw new InvalidOperationException(L.T("الترابيزة عليها طلب مفتوح"));
        var t = db.Tables.First(x => x.Id == id);
        // A table that any past order points to is only deactivated, so those orders still
        // reference an existing row; a table with no orders is deleted.
        if (db.OpenOrders.Any(o => o.TableId == id)) t.IsActive = false;
        else db.Tables.Remove(t);
        db.SaveChanges();
    }
}
