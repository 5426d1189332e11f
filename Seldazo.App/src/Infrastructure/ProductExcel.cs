using System.Globalization;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.Win32;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Import / export products to Excel.
/// <para>Import is permissive: the header row is detected from keywords (any column order,
/// Arabic or English), updates match the barcode, then the code, then an exact name, the
/// "بيتخصم من كام" column wires a product as a sellable portion of another stocked product,
/// and every problematic row is reported with its row number instead of failing silently.</para>
/// Arabic keywords are stored raw (NOT passed through L.T()), so an import works the same
/// regardless of which language the app is running in.
/// </summary>
public static partial class ProductExcel
{
    // Field → accepted header keywords (lower-cased comparison happens in code).
    private static readonly (string Field, string[] Words)[] Columns =
    {
        ("Name",       new[] { "الاسم", "اسم الصنف", "الصنف", "name", "product" }),
        ("Barcode",    new[] { "الباركود", "barcode" }),
        ("Code",       new[] { "الكود", "كود", "code", "sku" }),
        ("Category",   new[] { "القسم", "category" }),
        ("Unit",       new[] { "الوحدة", "unit" }),
        ("SellPrice",  new[] { "سعر البيع", "السعر", "price", "sell price" }),
        ("CostPrice",  new[] { "سعر التكلفة", "التكلفة", "cost", "cost price" }),
        ("Qty",        new[] { "الكمية", "الرصيد", "qty", "quantity", "stock" }),
        ("MinQty",     new[] { "حد الطلب", "min qty", "reorder" }),
        ("Scientific", new[] { "الاسم العلمي", "المادة الفعالة", "scientific name", "generic" }),
        ("Brand",      new[] { "الشركة", "الماركة", "brand", "manufacturer" }),
        ("PackUnit",   new[] { "الوحدة الكبرى", "pack unit" }),
        ("PackQty",    new[] { "عدد الوحدات", "pack qty" }),
        ("PackPrice",  new[] { "سعر الكبرى", "pack price" }),
        ("Tax",        new[] { "الضريبة", "tax" }),
        ("Expiry",     new[] { "الصلاحية", "تاريخ الانتهاء", "expiry" }),
        ("Batch",      new[] { "التشغيلة", "batch" }),
        ("TrackStock", new[] { "ليه مخزون", "متابعة المخزون", "مخزون", "track stock", "stock tracked" }),
        // Bulk-wire "is a sellable portion of": the product is SOLD whole (half/quarter
        // kabab, second-level parts) but everyone knows it comes off the main cut.
        ("PortionOf",  new[] { "بيتخصم من", "جزء من", "الصنف الأساسي", "portion of", "deducted from" }),
        ("PortionQty", new[] { "كمية الخصم", "الكمية من الأساسي", "portion qty", "deduct qty" }),
    };

    public static void ExportTemplate(List<Product>? products = null)
    {
        var dlg = new SaveFileDialog { Title = L.T("حفظ ملف الأصناف"), Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = products == null ? "products-template.xlsx" : $"products-{DateTime.Now:yyyy-MM-dd}.xlsx" };
        if (dlg.ShowDialog() != true) return;
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(L.T("الأصناف"));
        // Right-to-left only when the app runs in Arabic; the stored header words stay Arabic
        // either way.
        ws.RightToLeft = L.IsArabic;
        // The order must match the Columns table so an exported sheet reimports; the words are raw
        // Arabic and only the displayed text goes through L.T().
        string[] header = { "الاسم", "الباركود", "الكود", "القسم", "الوحدة", "سعر البيع", "سعر التكلفة",
            "الكمية", "حد الطلب", "الاسم العلمي", "الشركة", "الوحدة الكبرى", "عدد الوحدات", "سعر الكبرى",
            "الضريبة", "الصلاحية", "التشغيلة", "ليه مخزون", "بيتخصم من", "كمية الخصم" };
        for (int i = 0; i < header.Length; i++)
        {
            var c = ws.Cell(1, i + 1);
            c.Value = L.T(header[i]);
            c.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#CDEFEA"));
        }
        int r = 2;
        foreach (var p in products ?? new List<Product>())
        {
            // A portion product's "بيتخصم من" link must be exported, or a round-trip export →
            // import would lose the wiring it came from. A whole (track) product has no link.
            var portion = p.TrackStock ? null
                : RecipeService.Lines(p.Id) is { Count: 1 } pl ? pl[0] : null;
            object?[] row =
            {
                p.Name, p.Barcode, p.Code, p.CategoryName, p.Unit, p.SellPrice, p.CostPrice,
                p.StockQty, p.MinQty, p.ScientificName, p.Brand,
                p.PackUnit, p.PackQty == 0 ? null : p.PackQty, p.PackPrice == 0 ? null : p.PackPrice,
                p.TaxRate, null, null, p.TrackStock ? L.T("نعم") : L.T("لا"),
                portion?.Component.Name, portion?.Row.Qty
            };
            // Null cells are left untouched rather than written, so a zero pack quantity or pack
            // price exports as a blank cell.
            for (int i = 0; i < row.Length; i++)
                if (row[i] != null) ws.Cell(r, i + 1).Value = XLCellValue.FromObject(row[i]!);
            r++;
        }
        // A blank template gets one sample row on row 2 so the user sees the expected formats.
        if (products == null)
        {
            // This row has 18 values, so the two portion columns stay empty; every entry is
            // non-null, which the ! below relies on.
            object?[] example = { L.T("صنف تجريبي"), "6220000000017", "", L.T("عام"), L.T("قطعة"),
                25, 18, 100, 10, "", "", L.T("كرتونة"), 12, 280, "", "", "", L.T("نعم") };
            for (int i = 0; i < example.Length; i++)
                ws.Cell(2, i + 1).Value = XLCellValue.FromObject(example[i]!);
        }
        // Widths are clamped between 8 and 40 so long names don't stretch a column without limit.
        ws.Columns().AdjustToContents(8, 40);
        wb.SaveAs(dlg.FileName);
        Dialogs.Info(L.T("تم حفظ الملف:\n") + dlg.FileName);
    }

    /// <summary>
    /// Portion quantity as a number, accepting the words the sheet gets typed with —
    /// so a half-kabab filled "نص", "نصف" or "half" lands as 0.5, not null. Returns null
    /// when the cell is empty or unreadable.
    /// </summary>
    private static decimal? PortionQty(string v)
    {
        string t = v.Trim();
        if (t == "") return null;
        // Words are matched exactly after trimming, with no case folding, so "Half" falls through
        // to Num.TryParse.
        return t switch
        {
            "كامل" or "واحد" or "whole" => 1m,
            "نص" or "نصف" or "half" => 0.5m,
            "ربع" or "quarter" => 0.25m,
            "تمن" or "ثمن" or "eighth" => 0.125m,
            _ => Num.TryParse(t, out var d) ? d : null,
        };
    }

    /// <summary>Read the "ليه مخزون / فاتورة بس" cell — خليها فاضية للتلقائي.</summary>
    private static bool? YesNo(string v) => (v.Trim().ToLowerInvariant()) switch
    {
        "نعم" or "yes" or "اه" or "أه" or "صح" or "ايوه" or "أيوه" or "true" or "1" or "y" or "✓" => true,
        "لا" or "لأ" or "no" or "false" or "0" or "n" or "x" => false,
        _ => null,   // unrecognised → fall back to the automatic rule, never guess wrong
    };

    /// <summary>Whether a product NEEDS à-la-carte tracking under the current business — the same
    /// rule the editor auto-ticks the "متابعة المخزون" checkbox by.</summary>
    private static bool DefaultTrack(decimal qty) => qty > 0m
        || AppSettings.BusinessType is not BusinessType.Restaurant;

    public static void Import()
    {
        var dlg = new OpenFileDialog { Title = L.T("اختار ملف Excel للأصناف"), Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog() != true) return;
        // Skipped counts rows with a problem; each one is listed in issues with its row number.
        var (added, updated, skipped, issues) = ImportFile(dlg.FileName);
        Dialogs.Info(L.F("تم الاستيراد: {0} صنف جديد — {1} صنف اتحدث — {2} صف فيه مشكلة", added, updated, skipped)
            + (issues.Count > 0 ? "\n\n" + string.Join("\n", issues) : ""));
    }

    /// <summary>
    /// Adds or updates the products of the first worksheet. The header is the first of the top ten
    /// rows that has a name column. A row updates the product with its barcode, else its code, else
    /// its exact name; cells left empty keep the stored value. The quantity is posted as opening
    /// stock for new products only. Portion links are wired after every row is saved, so a portion
    /// may come before its main product. Problem rows are counted and listed with their row number.
    /// </summary>
    public static (int Added, int Updated, int Failed, List<string> Issues) ImportFile(string path)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;

        var map = new Dictionary<string, int>();
        int header = 0;
        for (int hr = 1; hr <= Math.Min(lastRow, 10) && header == 0; hr++)
        {
            map = HeaderMap(ws.Row(hr));
            if (map.ContainsKey("Name")) header = hr;
        }
        if (header == 0)
            throw new InvalidOperationException(L.T("الملف لازم يكون فيه صف عناوين فيه عمود «الاسم»"));

        int added = 0, updated = 0, failed = 0;
        var issues = new List<string>();
        // Inactive products are matched too, so a stopped product is updated instead of duplicated.
        var products = InventoryService.Search(new ProductFilter { IncludeInactive = true, Take = int.MaxValue });
        var categories = InventoryService.GetCategories(false);
        var portions = new List<(int Row, int ProductId, string Of, decimal Qty)>();

        int? CategoryId(string name)
        {
            var c = categories.FirstOrDefault(x => x.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
            if (c == null)
            {
                c = InventoryService.SaveCategory(new Category { Name = name });
                categories.Add(c);
            }
            return c.Id;
        }

        Product? Find(string barcode, string code, string name, int exceptId = 0) =>
            (barcode != "" ? products.FirstOrDefault(p => p.Id != exceptId && p.Barcode == barcode) : null)
            ?? (code != "" ? products.FirstOrDefault(p => p.Id != exceptId && p.Code == code) : null)
            ?? (name != "" ? products.FirstOrDefault(p => p.Id != exceptId && p.Name.Trim() == name) : null);

        for (int r = header + 1; r <= lastRow; r++)
        {
            string V(string field) => Val(field, ref map, ref ws, ref r);
            decimal D(string field) => Dec(field, ref map, ref ws, ref r);

            var name = V("Name");
            var barcode = Num.Digits(V("Barcode"));
            var code = Num.Digits(V("Code"));
            if (name == "" && barcode == "" && code == "") continue; // blank row / note line
            var existing = Find(barcode, code, name);
            try
            {
                bool isNew = existing == null;
                var p = existing ?? new Product();
                if (name != "") p.Name = name;
                if (barcode != "") p.Barcode = barcode;
                if (code != "") p.Code = code;
                if (V("Category") != "") p.CategoryId = CategoryId(V("Category"));
                if (V("Unit") != "") p.Unit = V("Unit");
                if (V("SellPrice") != "") p.SellPrice = D("SellPrice");
                if (V("CostPrice") != "") p.CostPrice = D("CostPrice");
                if (V("MinQty") != "") p.MinQty = D("MinQty");
                if (V("Scientific") != "") p.ScientificName = V("Scientific");
                if (V("Brand") != "") p.Brand = V("Brand");
                if (V("PackUnit") != "") p.PackUnit = V("PackUnit");
                if (V("PackQty") != "") p.PackQty = D("PackQty");
                if (V("PackPrice") != "") p.PackPrice = D("PackPrice");
                if (V("Tax") != "")
                    p.TaxRate = Num.TryParse(V("Tax").TrimEnd('%'), out var tax) ? tax
                        : throw new FormatException(L.T("نسبة الضريبة مش رقم"));

                var qty = D("Qty");
                var track = YesNo(V("TrackStock"));
                if (isNew) p.TrackStock = track ?? DefaultTrack(qty);
                else if (track is bool t) p.TrackStock = t;

                var portionOf = V("PortionOf");
                decimal portionQty = 0;
                if (portionOf != "")
                {
                    var q = PortionQty(V("PortionQty"));
                    if (q is not > 0m)
                        throw new FormatException(L.T("اكتب الكمية اللي بتتخصم (مثلاً 0.5 للنص)"));
                    portionQty = q.Value;
                    // مافيش مخزون مستقل للجزء نفسه — ده بياخد من الصنف الأصلي
                    p.TrackStock = false;
                }

                // The expiry and batch only label the opening stock of a new product.
                DateTime? expiry = null;
                if (isNew && V("Expiry") != "")
                {
                    if (ws.Cell(r, map["Expiry"]).TryGetValue<DateTime>(out var d)) expiry = d.Date;
                    else if (DateTime.TryParseExact(Num.Digits(V("Expiry")), new[] { "yyyy/MM/dd", "yyyy-MM-dd", "yyyy/M/d", "dd/MM/yyyy", "d/M/yyyy" },
                                 CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) expiry = d;
                    else throw new FormatException(L.F("تاريخ الصلاحية «{0}» مش مفهوم — اكتبه yyyy/MM/dd", V("Expiry")));
                }
                if (isNew)
                    p.TrackExpiry = Features.Expiry && (AppSettings.BusinessType == BusinessType.Pharmacy || expiry != null);

                var saved = InventoryService.SaveProduct(p, isNew ? qty : 0, null,
                    V("Batch") is { Length: > 0 } batch ? batch : null, expiry);
                // The cache holds the saved copy so a later row with the same keys updates it.
                if (isNew) { products.Add(saved); added++; }
                else { products[products.IndexOf(existing!)] = saved; updated++; }
                if (portionOf != "") portions.Add((r, saved.Id, portionOf, portionQty));
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                failed++;
                issues.Add(L.F("صف {0}: {1}", r, ex.Message));
                // The failed row may have changed the cached product; the stored one replaces it.
                if (existing != null && InventoryService.GetProduct(existing.Id) is { } stored)
                    products[products.IndexOf(existing)] = stored;
            }
        }

        // الجزء بيتحفظ كوصفة بمكون واحد من صنف متابع مخزونه، زي شاشة الصنف
        foreach (var (row, id, of, qty) in portions)
        {
            try
            {
                var key = Num.Digits(of);
                var main = Find(key, key, of, id);
                if (main == null || !main.TrackStock)
                    throw new InvalidOperationException(L.F("الصنف «{0}» اللي بيتخصم منه مش موجود أو مش متابع مخزونه", of));
                var lines = RecipeService.Lines(id);
                if (lines.Count > 1)
                    throw new InvalidOperationException(L.T("الصنف ليه وصفة كاملة — عدّلها من شاشة الوصفات"));
                // An unchanged link is left alone, so importing the same sheet again writes nothing.
                if (lines.Count == 1 && lines[0].Component.Id == main.Id && lines[0].Row.Qty == Math.Round(qty, 4)) continue;
                RecipeService.Save(id, new[] { (main.Id, qty) });
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                failed++;
                issues.Add(L.F("صف {0}: {1}", row, ex.Message));
            }
        }
        return (added, updated, failed, issues);
    }

    /// <summary>
    /// Header text → field, matched case-insensitively against each keyword as stored or as
    /// translated (an English export writes translated headers). The leftmost column wins.
    /// </summary>
    private static Dictionary<string, int> HeaderMap(IXLRow row)
    {
        var map = new Dictionary<string, int>();
        foreach (var cell in row.CellsUsed())
        {
            var text = cell.GetString().Trim().ToLowerInvariant();
            var col = Columns.FirstOrDefault(c => c.Words.Any(w => w.ToLowerInvariant() == text || L.T(w).ToLowerInvariant() == text));
            if (col.Field != null && !map.ContainsKey(col.Field)) map[col.Field] = cell.Address.ColumnNumber;
        }
        return map;
    }

    /// <summary>Cell value as text ("" when the column or cell is missing).</summary>
    private static string Val(string field, ref Dictionary<string, int> map, ref IXLWorksheet ws, ref int r)
        => map.TryGetValue(field, out int c) ? ws.Cell(r, c).GetString().Trim() : "";

    /// <summary>
    /// A numeric cell is read directly; otherwise its trimmed text goes through Num.Parse, which
    /// also handles a missing column as "".
    /// </summary>
    private static decimal Dec(string field, ref Dictionary<string, int> map, ref IXLWorksheet ws, ref int r)
        => map.TryGetValue(field, out int c) && ws.Cell(r, c).TryGetValue<decimal>(out var d) ? d
            : Num.Parse(Val(field, ref map, ref ws, ref r));
}
