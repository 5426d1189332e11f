/*
 * Builds and reads customer or supplier spreadsheets with ClosedXML. ExportTemplate writes a
 * header row from Heads plus one sample row, and ImportFile reads the first worksheet back,
 * matching header cells to logical keys through the aliases in Columns; Import wraps ImportFile
 * with an open-file dialog and reports its Result. Each data row either updates a party found in a
 * list loaded once from CustomerService or SupplierService, or saves a new one and appends it
 * there, so later rows in the same file match it. Opening balances are summed only when they are
 * actually posted.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

public static class PartyExcel
{
    /// <summary>
    /// Each logical key lists the header spellings accepted on import, and only customers get
    /// CreditLimit. ImportFile lowercases both sides and also tries each alias through L.T, so a
    /// header written in the current UI language is recognised.
    /// </summary>
    static (string Key, string[] Aliases)[] Columns(bool customers)
    {
        var list = new List<(string, string[])>
        {
            ("Name",     new[] { "الاسم", "اسم العميل", "اسم المورد", "العميل", "المورد", "name", "customer", "supplier" }),
            ("Phone",    new[] { "الهاتف", "التليفون", "الموبايل", "رقم الهاتف", "phone", "mobile", "tel" }),
            ("Address",  new[] { "العنوان", "address" }),
            ("TaxId",    new[] { "الرقم الضريبي", "tax id", "vat", "tax number" }),
            ("Notes",    new[] { "ملاحظات", "notes" }),
            ("Opening",  new[] { "الرصيد الافتتاحي", "الرصيد", "رصيد افتتاحي", "المديونية", "opening balance", "balance" }),
        };
        if (customers) list.Add(("CreditLimit", new[] { "حد الآجل", "credit limit" }));
        return list.ToArray();
    }

    /// <summary>
    /// Cells are written by position, so this order must line up with the sample arrays in
    /// ExportTemplate. Every head is also an alias of its key in Columns, so an exported template
    /// imports back cleanly.
    /// </summary>
    static string[] Heads(bool customers)
        => customers
            ? new[] { "الاسم", "الهاتف", "العنوان", "الرقم الضريبي", "ملاحظات", "الرصيد الافتتاحي", "حد الآجل" }
            : new[] { "الاسم", "الهاتف", "العنوان", "الرقم الضريبي", "ملاحظات", "الرصيد الافتتاحي" };

    public static void ExportTemplate(bool customers)
    {
        var dlg = new SaveFileDialog
        {
            Title = L.T("حفظ ملف نموذجي"), Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = customers ? "customers-template.xlsx" : "suppliers-template.xlsx"
        };
        // ShowDialog returns bool?, so cancelling or closing the dialog (false or null) writes
        // nothing.
        if (dlg.ShowDialog() != true) return;
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(customers ? L.T("العملاء") : L.T("الموردين"));
        ws.RightToLeft = L.IsArabic;
        var heads = Heads(customers);
        for (int c = 0; c < heads.Length; c++)
        {
            ws.Cell(1, c + 1).Value = L.T(heads[c]);
            ws.Cell(1, c + 1).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#CDEFEA"));
        }
        // sample lines
        var sample = customers
            ? new object[] { L.T("أحمد محمود"), "01001234567", L.T("مدينة نصر"), "", "", 1500, 5000 }
            : new object[] { L.T("شركة الأمل للتوزيع"), "01011111111", "", "", "", 12000 };
        for (int c = 0; c < sample.Length; c++)
            ws.Cell(2, c + 1).Value = XLCellValue.FromObject(sample[c]);
        // Column widths are fitted to content but kept between 10 and 40.
        ws.Columns().AdjustToContents(10, 40);
        wb.SaveAs(dlg.FileName);
        Dialogs.Info(L.T("تم حفظ الملف:\n") + dlg.FileName);
    }

    public static bool Import(bool customers)
    {
        var dlg = new OpenFileDialog
        {
            Title = L.T(customers ? "اختار ملف Excel للعملاء" : "اختار ملف Excel للموردين"),
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        // False means only that the user cancelled; exceptions from ImportFile, such as a missing
        // name column, reach the caller.
        if (dlg.ShowDialog() != true) return false;
        var r = ImportFile(dlg.FileName, customers);
        // At most 15 row errors are listed, while Failed counts every failed row.
        Dialogs.Info(L.F("تم الاستيراد: {0} جديد — {1} اتحدث — إجمالي الأرصدة الافتتاحية {2:N2} — {3} صف فيه مشكلة",
            r.Added, r.Updated, r.Opening, r.Failed)
            + (r.Errors.Count > 0 ? "\n\n" + string.Join("\n", r.Errors) : ""));
        return true;
    }

    public sealed record Result(int Added, int Updated, decimal Opening, int Failed, List<string> Errors);

    public static Result ImportFile(string path, bool customers)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();

        // map header → column index
        var aliases = Columns(customers);
        var map = new Dictionary<string, int>();
        foreach (var h in ws.Row(1).CellsUsed())
        {
            var text = h.GetString().Trim().ToLowerInvariant();
            // When no alias matches, the default tuple has a null Key and the header is ignored.
            var col = aliases.FirstOrDefault(c => c.Aliases.Any(a => a.ToLowerInvariant() == text || L.T(a).ToLowerInvariant() == text));
            // If two headers map to the same key, the leftmost wins; ColumnNumber is 1-based,
            // matching ws.Cell.
            if (col.Key != null && !map.ContainsKey(col.Key)) map[col.Key] = h.Address.ColumnNumber;
        }
        if (!map.ContainsKey("Name"))
            throw new InvalidOperationException(L.T("الملف لازم يكون فيه عمود «الاسم» في الصف الأول"));

        int added = 0, updated = 0, failed = 0;
        decimal opening = 0;
        var errors = new List<string>();
        var customerCache = customers ? CustomerService.GetSummaries().Select(s => s.Customer).ToList() : new List<Customer>();
        var supplierCache = customers ? new List<Supplier>() : SupplierService.GetSummaries(null, true).Select(s => s.Supplier).ToList();
        // On an empty sheet lastRow is 1, so the loop below never runs.
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;

        for (int row = 2; row <= lastRow; row++)
        {
            // A missing column yields "", so optional fields are left unchanged rather than
            // cleared.
            string S(string col) => map.TryGetValue(col, out var c) ? ws.Cell(row, c).GetString().Trim() : "";
            // A numeric cell is returned as is; otherwise commas and the Arabic thousands
            // separator are stripped and accounting brackets mean negative, e.g. "(1,250)" becomes
            // "1250" and returns -1250. A missing column gives 0, so no opening is posted.
            decimal D(string col)
            {
                if (!map.TryGetValue(col, out var c)) return 0m;
                var cell = ws.Cell(row, c);
                if (cell.TryGetValue<decimal>(out var v)) return v;
                var rawNum = S(col).Replace(",", "").Replace("٬", "");
                bool neg = rawNum.StartsWith("(") && rawNum.EndsWith(")");
                var parsed = Num.Parse(rawNum.Trim('(', ')'));
                return neg ? -Math.Abs(parsed) : parsed;
            }

            var name = S("Name");
            // Rows without a name are skipped and not counted as failed.
            if (name == "") continue; // blank row / note line
            try
            {
                var phone = Num.Digits(S("Phone"));
                var openingBalance = D("Opening");
                if (customers)
                {
                    // Customers match by phone first; name matching applies only when both the row
                    // and the stored customer lack a phone, so same-named customers with different
                    // phones stay separate.
                    var existing = customerCache.FirstOrDefault(x => phone != "" && x.Phone == phone)
                                   ?? customerCache.FirstOrDefault(x => phone == "" && string.IsNullOrEmpty(x.Phone) && x.Name.Trim() == name);
                    bool isNew = existing == null;
                    existing ??= new Customer();
                    existing.Name = name;
                    if (phone != "") existing.Phone = phone;
                    if (S("Address") != "") existing.Address = S("Address");
                    if (S("TaxId") != "") existing.TaxId = S("TaxId");
                    if (S("Notes") != "") existing.Notes = S("Notes");
                    // A negative credit limit is clamped to zero.
                    if (S("CreditLimit") != "") existing.CreditLimit = Math.Max(0, D("CreditLimit"));
                    var saved = CustomerService.Save(existing);
                    if (isNew) { customerCache.Add(saved); added++; } else updated++;
                    if (openingBalance != 0 && CustomerService.SetOpening(saved.Id, openingBalance)) opening += openingBalance;
                }
                else
                {
                    // Suppliers match by case-insensitive name first and fall back to phone, the
                    // reverse of the customer order.
                    var existing = supplierCache.FirstOrDefault(x => x.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                                   ?? supplierCache.FirstOrDefault(x => phone != "" && x.Phone == phone);
                    bool isNew = existing == null;
                    existing ??= new Supplier { IsActive = true };
                    existing.Name = name;
                    if (phone != "") existing.Phone = phone;
                    if (S("Address") != "") existing.Address = S("Address");
                    if (S("TaxId") != "") existing.TaxId = S("TaxId");
                    if (S("Notes") != "") existing.Notes = S("Notes");
                    if (isNew)
                    {
                        // A new supplier's opening goes through Save, so it is added to the total
                        // even when zero, which changes nothing.
                        var saved = SupplierService.Save(existing, openingBalance);              // includes the opening
                        supplierCache.Add(saved); added++; opening += openingBalance;
                    }
                    else
                    {
                        // Passing 0 keeps Save from posting an opening; any non-zero balance goes
                        // through SetOpening below.
                        SupplierService.Save(existing, 0);
                        updated++;
                        if (openingBalance != 0 && SupplierService.SetOpening(existing.Id, openingBalance)) opening += openingBalance;
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                // Only these two exception types are caught per row; any other exception ends the
                // whole import.
                failed++;
                if (errors.Count < 15) errors.Add(L.F("صف {0}: {1}", row, ex.Message));
            }
        }
        return new Result(added, updated, opening, failed, errors);
    }
}
