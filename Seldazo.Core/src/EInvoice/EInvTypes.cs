using Seldazo.Core.Entities;

namespace Seldazo.Core.EInvoice;

/// <summary>
/// بيانات المستند اللي بتتسلم لبنّاء الدولة (فاتورة السعودية / الضرايب المصرية). EInvoiceService.DocData
/// fills it from a saved invoice; the builders read it and never touch the database.
/// </summary>
public sealed class EInvDoc
{
    /// <summary>"invoice" / "credit" / "debit".</summary>
    public string Kind { get; init; } = "invoice";
    /// <summary>الرقم الضريبي للمستند (INV-2026-000123).</summary>
    public string Number { get; init; } = "";
    /// <summary>وقت الإصدار بتوقيت الجهاز — the builders convert it when the format wants UTC.</summary>
    public DateTime IssuedLocal { get; init; }
    /// <summary>البنود — lines with nothing to report are already dropped.</summary>
    public List<EInvLine> Lines { get; init; } = [];
    /// <summary>الصافي قبل الضريبة (مجموع Amount).</summary>
    public decimal Net { get; init; }
    /// <summary>الضريبة (مجموع Tax).</summary>
    public decimal Tax { get; init; }
    /// <summary>الإجمالي = الصافي + الضريبة.</summary>
    public decimal Total { get; init; }
    /// <summary>"cash" / "card" / "transfer" / "credit".</summary>
    public string Payment { get; init; } = "cash";
    /// <summary>سبب الإشعار (فاضي للفاتورة).</summary>
    public string Reason { get; init; } = "";
    /// <summary>المستند الأصلي اللي الإشعار بيرجع له — null للفاتورة.</summary>
    public TaxDoc? Ref { get; init; }
    /// <summary>رقم الفاتورة الداخلي في البرنامج.</summary>
    public string InvoiceNumber { get; init; } = "";
    /// <summary>بيانات المشتري — never null; an empty buyer means a walk-in customer.</summary>
    public EInvBuyer Buyer { get; init; } = new();
}

/// <summary>
/// بند واحد: Amount is the line net before tax, Tax its tax at Rate percent. Quantity is not
/// carried: the builders report every line as one unit priced at Amount.
/// </summary>
/// <param name="Type">نوع البند ("item").</param>
/// <param name="ItemKey">الكود الداخلي: "P" + رقم الصنف، أو نوع السطر.</param>
/// <param name="EgsCode">كود الصنف في منظومة الضرايب المصرية (EGS أو GS1): كود الصنف أو الكود الافتراضي.</param>
public sealed record EInvLine(string Type, string ItemKey, string Name, decimal Amount, decimal Rate, decimal Tax, string EgsCode = "");

/// <summary>المشتري — every member is "" when unknown, so builders test with != "".</summary>
public sealed class EInvBuyer
{
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    /// <summary>الرقم الضريبي — وجوده يخلي المستند B2B.</summary>
    public string TaxId { get; init; } = "";
    /// <summary>الرقم القومي للأفراد.</summary>
    public string NationalId { get; init; } = "";
    public string Street { get; init; } = "";
    public string Building { get; init; } = "";
    public string District { get; init; } = "";
    public string City { get; init; } = "";
    public string Postal { get; init; } = "";
}

/// <summary>
/// المستند بعد البناء: Payload is the text sent to the authority; Hash, Uuid and Qr may be ""
/// when the format has none yet (Issue stores "" Hash and Uuid as null); DocType is "kind:code", and ETA
/// receipts start with "receipt".
/// </summary>
public sealed record EInvBuilt(string Payload, string Hash, string Uuid, string Qr, string DocType);

/// <summary>
/// نتيجة إرسال مستند: Status is one of EInvoiceService's status strings. The nullable members
/// replace the stored values only when set.
/// </summary>
public sealed class EInvResult
{
    public string Status { get; init; } = EInvoiceService.Error;
    public string? Error { get; init; }
    /// <summary>رد السيرفر كما هو — never null.</summary>
    public string Response { get; init; } = "";
    public string? SubmissionId { get; init; }
    public string? Payload { get; init; }
    public string? Qr { get; init; }
    public string? Uuid { get; init; }
}
