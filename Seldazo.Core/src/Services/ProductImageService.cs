using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Seldazo.Core.Services;

/// <summary>صورة الصنف (منفصلة عن الصف عشان الاستعلامات اللي مش محتاجة البلوكات تفضل خفيفة).</summary>
public static class ProductImageService
{
    /// <summary>
    /// The cap is 409,600 bytes (400 × 1024).
    /// </summary>
    public const int MaxBytes = 400 * 1024;   // سقف معقول للسطر في الداتابيس

    public static byte[]? Get(int productId)
    {
        using var db = Db.Create();
        return db.ProductImages.AsNoTracking()
            .Where(i => i.ProductId == productId).Select(i => i.Data).FirstOrDefault();
    }

    /// <summary>الصور بالجملة (للشاشات المليانة صور: الجداول وشاشة البيع) — استعلام واحد بدل N+1.</summary>
    public static Dictionary<int, byte[]> GetMany(IEnumerable<int> productIds)
    {
        // Distinct avoids duplicate ids in the IN list; ToDictionary relies on one image per
        // product.
        var ids = productIds.Distinct().ToList();
        // Skips the database entirely for an empty request.
        if (ids.Count == 0) return [];
        using var db = Db.Create();
        return db.ProductImages.AsNoTracking()
            .Where(i => ids.Contains(i.ProductId))
            .ToDictionary(i => i.ProductId, i => i.Data);
    }

    /// <summary>تحط صورة الصنف (أو تشيلها لو data فاضية) — صلاحية الأصناف.</summary>
    public static void Set(int productId, byte[]? data)
    {
        // Permission is checked before size and existence, so unauthorized callers learn nothing
        // about the product.
        if (!Session.Can(Perm.ProductsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        if (data != null && data.Length > MaxBytes)
            throw new InvalidOperationException(L.T("الصورة كبيرة جداً"));
        using var db = Db.Create();
        if (!db.Products.Any(p => p.Id == productId))
            throw new InvalidOperationException(L.T("الصنف غير موجود"));
        // Find by product id, so the image key is the product id itself.
        var img = db.ProductImages.Find(productId);
        // Null or zero-length data both mean remove; removing a missing image is a no-op.
        if (data == null || data.Length == 0)
        { if (img != null) db.ProductImages.Remove(img); }
        else if (img == null)
            db.ProductImages.Add(new ProductImage { ProductId = productId, Data = data, UpdatedAt = DateTime.Now });
        else { img.Data = data; img.UpdatedAt = DateTime.Now; }
        db.SaveChanges();
    }
}
