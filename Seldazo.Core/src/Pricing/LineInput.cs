namespace Seldazo.Core.Pricing;

public sealed record LineInput
{
    public decimal Qty { get; init; }
    public decimal UnitPrice { get; init; }
    /// <summary>خصم على هذا البند وحده (عدد).</summary>
    public decimal Discount { get; init; }
    public decimal TaxRate { get; init; }
    /// <summary>هل يُحتسب على البند خصم الفاتورة (الأصناف المعفاة لا).</summary>
    public bool Discountable { get; init; } = true;
}

public sealed record LineResult
{
    /// <summary>
    /// Gross is Qty times UnitPrice. For example, 3 × 10 = 30.
    /// </summary>
    public decimal Gross { get; init; }          // = الإجمالي للبند
    /// <summary>
    /// Holds both discounts. For example, a line discount of 2 plus an invoice share of 1 gives 3.
    /// </summary>
    public decimal Discount { get; init; }       // خصم البند + نصيب خصم الفاتورة
    public decimal InvoiceDiscount { get; init; }// نصيب هذا البند من خصم الفاتورة
    public decimal Net { get; init; }            // قبل الضريبة
    public decimal TaxRate { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }          // الصافي شامل الضريبة
}
