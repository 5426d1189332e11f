/*
 * Writes a report to an .xlsx file the user chooses. The sheet gets a bold title line with the
 * shop name, the period on the next row, then one label/value row per summary item starting at row
 * 4. After a blank row comes the data table, with decimal columns shown to two places. Cancelling
 * the save dialog returns without creating a workbook.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

/// <summary>Exports a ReportResult (summary + data table) into an Excel workbook.</summary>
public static class ExcelExporter
{
    public static void Export(ReportResult report)
    {
        var dlg = new SaveFileDialog
        {
            Title = L.T("حفظ التقرير Excel"),
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"{Safe(report.Title)}-{DateTime.Now:yyyy-MM-dd}.xlsx"
        };
        // ShowDialog returns a nullable bool, and only an explicit true goes on.
        if (dlg.ShowDialog() != true) return;

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(L.T("التقرير"));
        ws.RightToLeft = L.IsArabic;

        // Title block.
        ws.Cell(1, 1).Value = AppSettings.ShopName + " — " + report.Title;
        ws.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(15);
        ws.Cell(2, 1).Value = report.Period;

        // Totals.
        int r = 4;
        foreach (var item in report.Summary)
        {
            ws.Cell(r, 1).Value = item.Label;
            ws.Cell(r, 2).Value = item.Value;
            if (item.Highlight) ws.Range(r, 1, r, 2).Style.Font.SetBold();
            r++;
        }
        // Leaves one empty row before the table. With three summary items, r ends at 7 and the
        // table header lands on row 8.
        r++;

        // Data table.
        if (report.Table.Columns.Count > 0)
        {
            var tbl = ws.Cell(r, 1).InsertTable(report.Table.Copy(), "Data", true);
            tbl.Theme = XLTableTheme.TableStyleMedium12;
            foreach (System.Data.DataColumn c in report.Table.Columns)
                if (c.DataType == typeof(decimal))
                    tbl.Column(c.Ordinal + 1).Style.NumberFormat.Format = "#,##0.00";
        }

        ws.Columns().AdjustToContents(8, 60);
        wb.SaveAs(dlg.FileName);
        Dialogs.Info(L.T("تم حفظ التقرير:\n") + dlg.FileName);
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes a hyphen.
    /// </summary>
    private static string Safe(string s) =>
        string.Concat(s.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
}
