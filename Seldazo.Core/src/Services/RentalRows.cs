/*
 * Defines immutable row records that pair a rental contract, bill, maintenance request or unit
 * with looked-up names and computed amounts, and derive display strings from them. Status, kind
 * and period labels come from RentalService lookups or from L.T, and dates format as yyyy/MM/dd.
 * The late and expiring flags compare against DateTime.Today each time they are read, so their
 * values change from day to day.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

// ============================================================================
// صف عقد الإيجار — عقد مع الوحدة والمستأجر واسميهما + المبلغ المتأخر
// ============================================================================
public sealed record RentContractRow(
    RentContract Contract, string UnitName, string CustomerName,
    string CustomerPhone, decimal Overdue)
{
    public string StatusText => RentalService.ContractStatusName(Contract.Status);
    public string PeriodText => $"{Contract.StartDate:yyyy/MM/dd} ← {Contract.EndDate:yyyy/MM/dd}";
    /// <summary>
    /// Uses the #,0.## format, so 1500.5 shows as 1,500.5 and 1500 as 1,500, with separators taken
    /// from the current culture.
    /// </summary>
    public string RentText => $"{Contract.Rent:#,0.##} / {RentalService.PeriodPer(Contract.Period)}";

    /// <summary>قرب الانتهاء (≤30 يوماً) وهو ساري</summary>
    public bool Expiring => Contract.Status == "active"
                            && Contract.EndDate <= DateTime.Today.AddDays(30);

    public override string ToString() => $"{Contract.Number} — {UnitName} — {CustomerName}";
}

// ============================================================================
// صف فاتورة الإيجار — «آجل» عندما يبقى رصيد على الفاتورة.
// الحالة المخزَّنة due/invoiced/cancelled — آجل ليست حالة
// مخزَّنة، بل محسوبة من الرصيد
// ============================================================================
public sealed record RentBillRow(
    RentBill Bill, string InvoiceNumber, decimal Credit,
    string UnitName = "", string CustomerName = "", string CustomerPhone = null)
{
    public string KindText => RentalService.BillKindName(Bill.Kind)
        + (string.IsNullOrWhiteSpace(Bill.Description) ? "" : " — " + Bill.Description);

    /// <summary>
    /// Both PeriodFrom and PeriodTo must be set; if either is null, the text is a single dash.
    /// </summary>
    public string PeriodText => Bill.PeriodFrom is { } f && Bill.PeriodTo is { } t
        ? $"{f:yyyy/MM/dd} ← {t:yyyy/MM/dd}" : "—";

    /// <summary>
    /// Only the stored "due" status can be late, and only when DueDate is strictly before today, so
    /// a bill due today is not yet late.
    /// </summary>
    public bool Late => Bill.Status == "due" && Bill.DueDate.Date < DateTime.Today;

    /// <summary>
    /// Invoiced bills show the invoice number with a credit label only when Credit is above zero; a
    /// zero or negative Credit gets the paid label. Any status other than invoiced or cancelled
    /// falls through to the due or late text.
    /// </summary>
    public string StatusText => Bill.Status switch
    {
        "invoiced" => InvoiceNumber + " — " + (Credit > 0 ? L.T("آجل") : L.T("اتدفع")),
        "cancelled" => L.T("ملغي"),
        _ => Late ? L.T("متأخر") : L.T("مستحق")
    };
}

// ============================================================================
// صف طلب صيانة
// ============================================================================
public sealed record RentMaintRow(RentMaint Maint, string UnitName, decimal Cost)
{
    public string PriorityText => RentalService.PriorityName(Maint.Priority);
    public string StatusText => RentalService.MaintStatusName(Maint.Status);
}

// ============================================================================
// صف تقرير الربح — دخل مقابل تكاليف
// ============================================================================
public sealed record RentProfitRow(RentUnit Unit, decimal Income, decimal Cost)
{
    /// <summary>
    /// Net can go negative: income 1000 with cost 1500 gives -500.
    /// </summary>
    public decimal Net => Income - Cost;
    public string KindText => RentalService.KindName(Unit.Kind);
}
