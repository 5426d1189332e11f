using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

/// <summary>القوايم المشتركة بين الشاشات. بتتبني عند كل طلب عشان الأسماء تمشي مع اللغة الحالية.</summary>
public static class Options
{
    /// <summary>
    /// Pay-from/into choices: null first, which leaves the choice to the payment method's default
    /// account, then the active accounts.
    /// </summary>
    public static List<Option<int?>> AccountChoices() =>
        new List<Option<int?>> { new(null, L.T("— الحساب الافتراضي لطريقة الدفع —")) }
            .Concat(AccountService.GetActive().Select(a => new Option<int?>(a.Id, a.Name))).ToList();

    /// <summary>The methods a person pays with; Tamara/Tabby stay on the sale screen.</summary>
    public static List<Option<PaymentMethod>> PaymentMethods =>
        new[] { PaymentMethod.Cash, PaymentMethod.Card, PaymentMethod.Transfer }
            .Select(m => new Option<PaymentMethod>(m, Display.Of(m))).ToList();

    /// <summary>Order types offered on the sale screen when order types are on.</summary>
    public static List<Option<OrderType>> OrderTypes =>
        new[] { OrderType.DineIn, OrderType.Takeaway, OrderType.Delivery }
            .Select(t => new Option<OrderType>(t, Display.Of(t))).ToList();

    public static List<Option<BusinessType>> BusinessTypes =>
        new[] { BusinessType.Retail, BusinessType.Supermarket, BusinessType.Pharmacy, BusinessType.Restaurant, BusinessType.Services }
            .Select(b => new Option<BusinessType>(b, Display.Of(b))).ToList();
}
