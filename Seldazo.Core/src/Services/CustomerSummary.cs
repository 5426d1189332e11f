using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// <summary>العميل مع عدد فواتيره وإجمالي مشترياته ورصيده (الموجب مستحق عليه) وآخر زيارة.</summary>
public sealed class CustomerSummary
{
    public Customer Customer { get; init; } = null!;
    public int InvoicesCount { get; init; }
    public decimal TotalPurchases { get; init; }
    public decimal Balance { get; init; }
    public DateTime? LastVisit { get; init; }
}

/// <summary>عنوان للعميل؛ العنوان الرئيسي (Customer.Address) رقمه صفر.</summary>
public sealed record AddressItem(int Id, string Label, string Address)
{
    public bool IsMain => Id == 0;
}
