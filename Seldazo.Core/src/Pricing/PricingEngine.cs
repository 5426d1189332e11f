using static Seldazo.Core.Localization.L;

namespace Seldazo.Core.Pricing;

/// <summary>
/// محرك الحساب.
/// </summary>
public static class PricingEngine
{
    /// <summary>
    /// Rounds half away from zero to two places, so 2.345 becomes 2.35 and -2.345 becomes -2.35,
    /// then drops trailing zeros.
    /// </summary>
    public static decimal Money(decimal v) =>
        Trim(Math.Round(v, 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Quantities keep three decimals with the same rounding, so 1.2345 becomes 1.235.
    /// </summary>
    public static decimal Qty(decimal v) =>
        Trim(Math.Round(v, 3, MidpointRounding.AwayFromZero));

    /// <summary>
    /// يُزيل الأصفار الزائدة تماماً. الحقل العشري يعدّ الأصفار بلا نهاية،
    /// فلو ظلّت فإن التحويل إلى نص في JSON يُخرج (9,50000) بدلاً من (9.5).
    /// </summary>
    public static decimal Trim(decimal v) => v / 1.0000000000000000000000000000m;

    /// <summary>بند واحد مع خصم بند ونصيبه من خصم الفاتورة.</summary>
    public static LineResult Line(LineInput i, bool pricesIncludeTax, decimal invoiceDiscountShare = 0m)
    {
        // A zero quantity or price is allowed and yields a line of all zeros.
        if (i.Qty < 0 || i.UnitPrice < 0 || i.Discount < 0 || i.TaxRate < 0)
            throw new ArgumentException(T("القيم لا يمكن أن تكون سالبة"));

        var gross = Money(i.Qty * i.UnitPrice);
        // The item discount is capped at the gross, and the invoice share at what remains, so the
        // discounted amount never goes below zero.
        var discount = Math.Min(Money(i.Discount), gross);
        var invDisc = Math.Min(Money(invoiceDiscountShare), gross - discount);
        var afterDiscount = gross - discount - invDisc;

        decimal net, tax, total;
        if (pricesIncludeTax)
        {
            // السعر شامل الضريبة فنستعيدها منه
            total = afterDiscount;
            // Extracts tax from an inclusive price: total 115 at rate 15 gives 115*15/115 = 15 tax
            // and 100 net.
            tax = i.TaxRate > 0 ? Money(total * i.TaxRate / (100 + i.TaxRate)) : 0;
            net = total - tax;
        }
        else
        {
            net = afterDiscount;
            // Tax is rounded on the line, so the invoice tax is a sum of rounded line taxes.
            tax = Money(net * i.TaxRate / 100);
            total = net + tax;
        }

        return new LineResult
        {
            Gross = gross,
            Discount = discount,
            InvoiceDiscount = invDisc,
            Net = net,
            TaxRate = i.TaxRate,
            Tax = tax,
            Total = total,
        };
    }

    /// <summary>
    /// يوزّع خصم الفاتورة على البنود بالنسبة المئوية، ويضع فرق التقريب في أكبرها
    /// فيصل مجموع الإجماليين إلى الخصم المطلوب بالضبط.
    /// </summary>
    public static InvoiceTotals Calculate(IReadOnlyList<LineInput> lines, decimal invoiceDiscount, bool pricesIncludeTax)
    {
        if (invoiceDiscount < 0) throw new ArgumentException(T("القيم لا يمكن أن تكون سالبة"));

        // الخصم يقع على البنود القابلة له فقط
        var netsForShares = lines
            .Select(l => l.Discountable
                ? Math.Max(0, Money(l.Qty * l.UnitPrice) - Math.Min(Money(l.Discount), Money(l.Qty * l.UnitPrice)))
                : 0)
            .ToList();
        // Lines that are not discountable count as zero here, so they take no part of the invoice
        // discount.
        var netSum = netsForShares.Sum();

        // The invoice discount is capped at the discountable net, so a discount above it is
        // reduced silently.
        invoiceDiscount = Math.Min(Money(invoiceDiscount), netSum);
        var shares = new decimal[lines.Count];

        if (invoiceDiscount > 0 && netSum > 0)
        {
            // توزيع بالنسبة المئوية
            for (var k = 0; k < lines.Count; k++)
                shares[k] = Money(invoiceDiscount * netsForShares[k] / netSum);

            // فرق التقريب يذهب للبند الأكبر حتى يتطابق الجمع بالضبط
            var remainder = invoiceDiscount - shares.Sum();
            // Example: 10 split over three equal lines gives 3.33 each, and the extra 0.01 goes to
            // the first largest line.
            if (remainder != 0)
            {
                // IndexOf picks the first line when several share the maximum.
                var big = netsForShares.IndexOf(netsForShares.Max());
                shares[big] += remainder;
            }
        }

        var results = lines.Select((l, k) => Line(l, pricesIncludeTax, shares[k])).ToList();

        return new InvoiceTotals
        {
            Lines = results,
            SubTotal = results.Sum(r => r.Gross),
            LinesDiscount = results.Sum(r => r.Discount),
            InvoiceDiscount = results.Sum(r => r.InvoiceDiscount),
            Tax = results.Sum(r => r.Tax),
            Total = results.Sum(r => r.Total),
        };
    }

    /// <summary>النسبة المئوية للخصم.</summary>
    public static decimal DiscountPercent(decimal discount, decimal gross) =>
        gross > 0 ? Math.Round(discount / gross * 100, 2) : 0;
}
