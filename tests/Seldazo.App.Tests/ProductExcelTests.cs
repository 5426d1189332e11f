/*
 * Builds a one-sheet workbook in the test shop's folder and imports it twice through
 * ProductExcel.ImportFile. It checks the counts the import returns and the products, categories
 * and issues it leaves behind. The second pass shows that a known product is updated rather than
 * added again.
 */
using ClosedXML.Excel;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Services;
using Seldazo.Core.Tests;
using Xunit;

namespace Seldazo.App.Tests;

/// <summary>The items page's Excel import (ProductExcel.ImportFile, as ProductExcel.Import calls it).</summary>
public class ProductExcelTests
{
    [Fact]
    public void Import_adds_then_updates_and_reports_bad_rows()
    {
        using var shop = new TestShop();
        var file = Path.Combine(shop.Folder, "products.xlsx");
        using (var wb = new XLWorkbook())
        {
            // Row 1 holds only a title and the headers sit on row 2, so the import has to read
            // past the title to find them; the data starts on row 3.
            var ws = wb.Worksheets.Add("الأصناف");
            ws.Cell(1, 1).Value = "قائمة الأصناف";
            string[] head = ["الاسم", "الباركود", "القسم", "الوحدة", "سعر البيع", "سعر التكلفة", "الكمية", "الضريبة"];
            for (int c = 0; c < head.Length; c++) ws.Cell(2, c + 1).Value = head[c];
            // Of the three rows only tea is valid. Its barcode is typed in Arabic-Indic digits yet
            // is scanned later in ASCII digits, and its tax "14%" reads as 14. The sugar row's tax
            // is text and the last row has no name, so both fail with one issue each.
            object[][] rows =
            [
                ["شاي", "٦٢٢١٠٠٠٠٠٠٠١١", "مشروبات", "علبة", 25, 18, 10, "14%"],
                ["سكر", "6221000000028", "بقالة", "كيلو", 30, 24, 5, "نص"],
                ["", "6221000000035", "بقالة", "كيلو", 10, 8, 0, ""],
            ];
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 3, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            wb.SaveAs(file);
        }

        var (added, updated, failed, issues) = ProductExcel.ImportFile(file);
        Assert.Equal(1, added);
        Assert.Equal(0, updated);
        Assert.Equal(2, failed);
        Assert.Equal(2, issues.Count);
        var tea = InventoryService.Scan("6221000000011")!.Product;
        Assert.Equal("شاي", tea.Name);
        Assert.Equal(10m, tea.StockQty);
        Assert.Equal(14m, tea.TaxRate);
        Assert.Contains(InventoryService.GetCategories(false), c => c.Name == "مشروبات");

        // The same sheet again updates the row it added instead of adding it twice.
        var second = ProductExcel.ImportFile(file);
        // On the second run the tea row counts as updated, and the two bad rows still fail and add
        // nothing.
        Assert.Equal((0, 1), (second.Added, second.Updated));
        Assert.Single(InventoryService.Search(new ProductFilter { Search = "شاي" }));
    }
}
