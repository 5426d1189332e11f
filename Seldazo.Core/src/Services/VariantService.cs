using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
///     أنواع الاختلاف إللي التاجر بيعرّفها — المقاس واللون والنوع... بدل سقف مقاسات ثابت.
/// </summary>
public sealed record VariantOption(string Name, List<string> Values);

/// <summary>
///     تعديل شكل واحد من أشكال الصنف: السعر والباركود والظهور.
/// </summary>
public sealed record VariantEdit(int Id, decimal Price, string? Barcode, bool Active);

public static class VariantService
{
    public const int MaxVariants = 100; // سقف الأشكال للصنف الواحد

    public const int MaxOptions = 3;
    private const string PresetsKey = "VariantPresets";

    /// <summary>
    /// Relaxed escaping keeps Arabic text readable in the stored JSON. Generate also relies on it
    /// when comparing keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>أسماء الألوان العربية الشائعة → كود CSS للمربع الملوّن تحت الشكل.</summary>
    private static readonly Dictionary<string, string> Swatches = new(StringComparer.OrdinalIgnoreCase)
    {
        ["أسود"] = "#111111", ["اسود"] = "#111111", ["black"] = "#111111",
        ["أبيض"] = "#FFFFFF", ["ابيض"] = "#FFFFFF", ["white"] = "#FFFFFF",
        ["رمادي"] = "#8A8F98", ["gray"] = "#8A8F98", ["grey"] = "#8A8F98",
        ["كحلي"] = "#1F2A44", ["navy"] = "#1F2A44",
        ["أزرق"] = "#1E6FD9", ["ازرق"] = "#1E6FD9", ["blue"] = "#1E6FD9",
        ["لبني"] = "#8EC5FF", ["سماوي"] = "#5BC0EB",
        ["أحمر"] = "#D62F2F", ["احمر"] = "#D62F2F", ["red"] = "#D62F2F",
        ["نبيتي"] = "#7B1E2B", ["عنابي"] = "#7B1E2B",
        ["أخضر"] = "#2E9B4F", ["اخضر"] = "#2E9B4F", ["green"] = "#2E9B4F",
        ["زيتي"] = "#5B6B2F",
        ["أصفر"] = "#F2C200", ["اصفر"] = "#F2C200", ["yellow"] = "#F2C200",
        ["برتقالي"] = "#F07C1B", ["orange"] = "#F07C1B",
        ["بيج"] = "#D9C3A0", ["beige"] = "#D9C3A0",
        ["بني"] = "#7A4A2A", ["brown"] = "#7A4A2A", ["جملي"] = "#B9854F",
        ["وردي"] = "#F28CB3", ["بمبي"] = "#F28CB3", ["pink"] = "#F28CB3",
        ["بنفسجي"] = "#7D4CC2", ["موف"] = "#9B6FC9", ["purple"] = "#7D4CC2",
        ["ذهبي"] = "#D4A933", ["gold"] = "#D4A933",
        ["فضي"] = "#C0C4CA", ["silver"] = "#C0C4CA",
        ["تركواز"] = "#1FB5AD", ["فيروزي"] = "#1FB5AD"
    };

    /// <summary>
    ///     أنواع الاختلاف الافتراضية اللي بتظهر في زر «أنواع جاهزة» لما التاجر ما يكونش حفظ قائمته.
    /// </summary>
    public static List<VariantOption> DefaultPresets()
    {
        return new List<VariantOption>
        {
            new(L.T("المقاس"), new List<string> { "XS", "S", "M", "L", "XL", "XXL", "3XL" }),
            new(L.T("اللون"), new List<string>
            {
                L.T("أسود"), L.T("أبيض"), L.T("رمادي"), L.T("كحلي"), L.T("أزرق"),
                L.T("أحمر"), L.T("أخضر"), L.T("بيج"), L.T("بني"), L.T("وردي")
            }),
            new(L.T("مقاس الحذاء"), new List<string> { "36", "37", "38", "39", "40", "41", "42", "43", "44", "45" }),
            new(L.T("مقاس الأطفال"), new List<string>
            {
                L.T("سنة"), L.T("2 سنة"), L.T("4 سنين"), L.T("6 سنين"), L.T("8 سنين"), L.T("10 سنين"), L.T("12 سنة")
            })
        };
    }

    /// <summary>أنواع الاختلاف اللي التاجر حفظها؛ لو ما حفظش أي حاجة بيرجع الافتراضية. <see cref="ParseOpts"/> بيرجع null
    /// بس لو القيمة مكسورة، فبنستخدم الافتراضية وقتها.
    /// </summary>
    public static List<VariantOption> Presets()
    {
        var raw = AppSettings.Get(PresetsKey, "");
        // An empty setting means nothing has been saved, so the defaults are used.
        // SavePresets(null) writes this empty value to restore them.
        if (raw == "") return DefaultPresets();
        return ParseOpts(raw) ?? DefaultPresets();
    }

    /// <summary>
    ///     حفظ الأنواع إللي التاجر بيستخدمها. null يمسح القائمة المحفوظة ويرجّع الافتراضية تاني.
    ///     الأسماء والقيم بتتنضف، والأسماء المكررة مرفوضة.
    /// </summary>
    public static int SavePresets(IEnumerable<VariantOption>? rows)
    {
        if (!Session.Can(Perm.ProductsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        if (rows == null)
        {
            AppSettings.Set(PresetsKey, "");
            return DefaultPresets().Count;
        }

        var opts = new List<VariantOption>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in rows)
        {
            var name = Cut(o.Name, 30);
            if (name == "") continue;
            // Duplicate names are caught case-insensitively after trimming and cutting to 30
            // characters. So "Size" and " size " count as the same name.
            if (!names.Add(name))
                throw new InvalidOperationException(L.F("النوع «{0}» مكرر", name));
            opts.Add(new VariantOption(name, CleanValues(o.Values).Take(60).ToList()));
        }

        // The check runs after the loop, so names that were skipped for being empty do not count
        // toward the 20.
        if (opts.Count > 20)
            throw new InvalidOperationException(L.T("أقصى 20 نوع اختلاف"));

        AppSettings.Set(PresetsKey, ToJson(opts));
        return opts.Count;
    }

    /// <summary>فصل القيم اللي التاجر كتبها: فاصلة عربية أو إنجليزي أو سطر جديد.</summary>
    public static List<string> SplitValues(string s)
    {
        // Both carriage return and newline are separators, so Windows line breaks leave no stray
        // empty values.
        return CleanValues((s ?? "").Split(new[] { ',', '،', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private static List<string> CleanValues(IEnumerable<string> vals)
    {
        // Values are trimmed and cut to 40 characters before duplicates are removed. Two inputs
        // that differ only after character 40 therefore collapse into one.
        return vals.Select(v => Cut(v, 40)).Where(v => v != "").Distinct().ToList();
    }

    private static string Cut(string? s, int n)
    {
        var t = (s ?? "").Trim();
        return t.Length <= n ? t : t[..n];
    }

    // -------- قراءة --------

    /// <summary>أنواع التشكيلة اللي عرّفها التاجر (مقاس/لون/نوع) — فاضية لو الصنف مفيهوش متغيرات.</summary>
    public static List<VariantOption> Options(Product master)
    {
        // Only a parent (ParentId null) has option definitions in VariantOpts. For a child, that
        // column holds its value list instead, so reading it here would be wrong.
        return ParseOpts(master.ParentId == null ? master.VariantOpts : null) ?? new List<VariantOption>();
    }

    /// <summary>قيم الشكل دي بالترتيب نفسه لأسماء المتغيرات.</summary>
    public static List<string> Values(Product child)
    {
        if (child.ParentId == null || string.IsNullOrEmpty(child.VariantOpts)) return new List<string>();
        try
        {
            // A child stores a flat JSON string array such as ["39","أسود"]. It lines up with the
            // parent's option names by position.
            return JsonSerializer.Deserialize<List<string>>(child.VariantOpts) ?? new List<string>();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    /// <summary>نص جاهز للعرض: «39 / أسود».</summary>
    public static string Label(Product child)
    {
        return string.Join(" / ", Values(child));
    }

    /// <summary>أشكال الصنف بترتيب إضافتها.</summary>
    public static List<Product> Variants(int masterId, bool activeOnly = false)
    {
        using var db = Db.Create();
        return db.Products.AsNoTracking()
            .Where(p => p.ParentId == masterId && (!activeOnly || p.IsActive))
            .OrderBy(p => p.Id)
            .ToList();
    }

    private static List<VariantOption>? ParseOpts(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var list = new List<VariantOption>();
            foreach (var pair in doc.RootElement.EnumerateArray())
            {
                // Each stored option is a two-element array [name, [values]], as written by
                // ToJson. Malformed entries are skipped rather than failing the whole list.
                if (pair.ValueKind != JsonValueKind.Array || pair.GetArrayLength() < 2) continue;
                if (pair[1].ValueKind != JsonValueKind.Array) continue;
                var name = Cut(pair[0].ToString(), 30);
                if (name == "") continue;
                list.Add(new VariantOption(name,
                    CleanValues(pair[1].EnumerateArray().Select(v => v.ToString()))));
            }

            return list;
        }
        catch (JsonException)
        {
            // Returning null tells the caller the stored value is broken. An empty list would
            // instead mean an empty definition.
            return null;
        }
    }

    private static string ToJson(IEnumerable<VariantOption> opts)
    {
        return JsonSerializer.Serialize(opts.Select(o => (object[])[o.Name, o.Values]), Json);
    }

    /// <summary>
    ///     توليد الأشكال: حاصل ضرب أنواع الاختلاف (مقاس × لون...). الشكل اللي اتولّد قبل كده بيتسيب
    ///     زي ما هو (مش بيتمسح ولا بيبوظ باركوده). بيرجع عدد الأشكال الجديدة.
    /// </summary>
    public static int Generate(int masterId, IEnumerable<VariantOption> opts)
    {
        if (!Session.Can(Perm.ProductsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        var clean = new List<VariantOption>();
        // Options beyond MaxOptions are dropped silently, not rejected.
        foreach (var o in opts.Take(MaxOptions))
        {
            var name = Cut(o.Name, 30);
            var values = CleanValues(o.Values).Take(30).ToList();
            // A row with neither a name nor values is treated as a blank form row and skipped. A
            // row with only one of the two is an error.
            if (name == "" && values.Count == 0) continue;
            if (name == "" || values.Count == 0)
                throw new InvalidOperationException(L.T("اكتب اسم الاختيار (زي «المقاس») وقيمه مفصولة بفاصلة"));
            clean.Add(new VariantOption(name, values));
        }

        if (clean.Count == 0)
            throw new InvalidOperationException(L.T("اكتب اختيار واحد على الأقل (زي المقاس أو اللون) وقيمه"));

        // حاصل الضرب بالتتابع
        var combos = new List<List<string>> { new() };
        foreach (var o in clean)
            combos = combos.SelectMany(c => o.Values.Select(v => c.Append(v).ToList())).ToList();
        // Checked before any database work. Up to 3 options of 30 values each could reach 27,000
        // combinations, so the cap stops an oversized generate up front.
        if (combos.Count > MaxVariants)
            throw new InvalidOperationException(L.F("أقصى {0} شكل للصنف الواحد", MaxVariants));

        using var db = Db.Create();
        // معاملة فعلية: لو العملية وقعت في النص مفيش حاجة بتتحفظ، فالصنف ما يفضلش
        // بأنواع اختلاف من غير أشكال.
        using var tx = db.Database.BeginTransaction();
        var master = db.Products.FirstOrDefault(p => p.Id == masterId)
                     ?? throw new InvalidOperationException(L.T("الصنف غير موجود"));
        if (master.ParentId != null)
            throw new InvalidOperationException(L.T("ده شكل من صنف تاني — ضيف الأشكال على الصنف الأساسي"));

        // الرصيد بيعيش على كل شكل لوحده — صنف فيه رصيد قبل ما يبقى له أشكال الرصيد ده هيبوظ الجرد
        if (master.StockQty != 0 && !db.Products.Any(p => p.ParentId == masterId))
            throw new InvalidOperationException(L.F(
                "الصنف عليه رصيد {0} — الرصيد بيبقى على كل شكل لوحده: صفّر رصيد الصنف الأول وبعدين ضيف الأشكال.",
                master.StockText));

        master.VariantOpts = ToJson(clean);
        // The parent leaves the point of sale; only its children are sold from here on.
        master.ShowInPos = false;
        master.UpdatedAt = DateTime.Now;

        // Existing children are keyed by their stored VariantOpts, which is the same serialized
        // combination produced below. An existing combination is therefore skipped, keeping its
        // barcode, price and Id, as long as values and their order match exactly.
        var existing = db.Products.Where(p => p.ParentId == masterId).Select(p => p.VariantOpts)
            .ToList().Where(v => v != null).ToHashSet()!;
        var img = db.ProductImages.AsNoTracking().Where(i => i.ProductId == masterId)
            .Select(i => i.Data).FirstOrDefault();
        var created = new List<Product>();
        foreach (var combo in combos)
        {
            // Uses the same serializer options as ToJson, so a re-run produces byte-identical
            // keys. With other options, Arabic values could be escaped differently and fail to
            // match the existing keys.
            var key = JsonSerializer.Serialize(combo, Json);
            if (existing.Contains(key)) continue; // اتولد قبل كده — متلمسوش

            var label = string.Join(" / ", combo);
            var name = master.Name + " — " + label;
            // The child copies the parent's pricing and flags at the moment it is generated. Later
            // changes to the parent are not pushed down to it.
            var child = new Product
            {
                Name = name.Length > 150 ? name[..150] : name,
                ParentId = masterId,
                VariantOpts = key,
                CategoryId = master.CategoryId,
                Unit = master.Unit,
                SellPrice = master.SellPrice,
                CostPrice = master.CostPrice,
                WholesalePrice = master.WholesalePrice,
                MinSellPrice = master.MinSellPrice,
                TaxRate = master.TaxRate,
                Brand = master.Brand,
                SupplierId = master.SupplierId,
                TrackStock = master.TrackStock,
                IsWeighed = master.IsWeighed,
                TrackExpiry = master.TrackExpiry,
                TrackSerial = master.TrackSerial,
                PrintToKitchen = master.PrintToKitchen,
                Location = master.Location,
                ShowInPos = true, // شكل كل مقاس/لون صنف بيعه لوحده
                IsActive = true,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now
            };
            db.Products.Add(child);
            created.Add(child);
        }

        // Children are saved before their images are added, because each image needs the child's
        // Id, which the database assigns on this save. Both saves still fall inside the one
        // transaction.
        db.SaveChanges();

        foreach (var c in created)
            if (img is { Length: > 0 }) // الصورة بتتنسخ لكل شكل
                db.ProductImages.Add(new ProductImage
                {
                    ProductId = c.Id,
                    Data = img,
                    UpdatedAt = DateTime.Now
                });

        AuditService.Add(db, L.T("أشكال صنف"), L.F("{0} — {1} شكل جديد", master.Name, created.Count));
        db.SaveChanges();
        tx.Commit();
        return created.Count;
    }

    /// <summary>
    ///     تعديل السعر والباركود والظهور لأشكال الصنف، كله في معاملة واحدة — لو حتة فيهم اتعطلت
    ///     (سعر سالب أو باركود مكرر) المعاملة بتتلغي والتاجر بيشوف إيه إللي اتغلط بالظبط.
    /// </summary>
    public static void SaveVariants(int masterId, IEnumerable<VariantEdit> rows)
    {
        if (!Session.Can(Perm.ProductsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        // Only children of this parent are loaded. An edit whose Id belongs to another product is
        // silently skipped and cannot touch it.
        var map = db.Products.Where(p => p.ParentId == masterId).ToDictionary(p => p.Id);
        foreach (var r in rows)
        {
            if (!map.TryGetValue(r.Id, out var p)) continue;
            if (r.Price < 0)
                throw new InvalidOperationException(L.T("القيم لا يمكن أن تكون سالبة"));
            var bc = string.IsNullOrWhiteSpace(r.Barcode) ? null : Cut(r.Barcode, 40);
            // مفيش باركود واحد يبقى لصنفين
            if (bc != null)
            {
                // Children of this same parent are excluded here because their barcodes may be
                // changing within this very call. The in-memory check below covers them instead.
                var clash = db.Products.AsNoTracking()
                    .FirstOrDefault(p => p.Id != r.Id && p.ParentId != masterId
                                                      && (p.Barcode == bc || p.PackBarcode == bc));
                if (clash != null)
                    throw new InvalidOperationException(L.F("الباركود {0} مستخدم للصنف «{1}»", bc, clash.Name));
            }

            // Only negative prices are rejected; zero is accepted. The price is passed through
            // PricingEngine.Money before it is stored.
            p.SellPrice = PricingEngine.Money(r.Price);
            p.Barcode = bc;
            p.IsActive = r.Active;
            p.UpdatedAt = DateTime.Now;
        }

        // نفس الباركود لشكلين من أشكال الصنف نفسه — الفحص اللي فوق بيشوف الأصناف التانية بس.
        var dupInside = map.Values.Where(x => x.Barcode != null)
            .GroupBy(x => x.Barcode!).FirstOrDefault(g => g.Count() > 1);
        if (dupInside != null)
            throw new InvalidOperationException(L.F("الباركود {0} مستخدم للصنف «{1}»", dupInside.Key,
                dupInside.First().Name));

        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>لون المربع من اسم اللون؛ لو الاسم مش معروف بنرجع null.</summary>
    public static string? Swatch(string v)
    {
        return Swatches.TryGetValue(v.Trim(), out var c) ? c : null;
    }
}
