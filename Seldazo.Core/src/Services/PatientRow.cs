using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// <summary>
/// صف في سجل المرضى — الزبون نفسه زي ما هو + آخر زيارة + عدد الحجوزات والزيارات.
/// </summary>
public sealed record PatientRow(Customer Customer, DateTime? LastDay, int Bookings, int Visits)
{
    /// <summary>
    /// Shows the customer's name when the row is displayed as plain text.
    /// </summary>
    public override string ToString() => Customer.Name;
}
