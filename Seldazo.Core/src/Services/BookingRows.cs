using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>
/// بيان عرض واحد لحجز — جدول الحجوزات بيعرضها من غير ما يعمل join في الـ UI.
/// </summary>
public sealed record BookingRow(
    Booking Booking,
    string CustomerName,
    string CustomerPhone,
    string ProviderName)
{
    public string StatusText => BookingService.StatusName(Booking.Status);
    public string KindText => BookingService.KindName(Booking.Kind);
    /// <summary>
    /// A booking with zero or negative duration is a queue entry and shows its queue number instead
    /// of a time.
    /// </summary>
    public string TimeText => Booking.Duration <= 0
        ? L.F("دور {0}", Booking.QueueNo)
        : BookingService.TimeLabel(Booking.StartTime);
    public string PaidText =>
        Booking.Fee <= 0 ? "—" : Booking.InvoiceId != null ? L.T("اتدفع") : L.T("لسه");
    public bool IsClosed => BookingService.IsClosed(Booking.Status);

    public override string ToString() => Booking.Number + " — " + CustomerName;
}

/// <summary>خانة في بيان المواعيد — بتوضّح المتاح والمحجوز قبل الضغط على حفظ.</summary>
public sealed record BookingSlot(string Time, bool Free, bool Past)
{
    /// <summary>
    /// Only free slots lack the booked suffix; Past does not change the label.
    /// </summary>
    public string Label => BookingService.TimeLabel(Time) + (Free ? "" : " — " + L.T("محجوز"));
    public override string ToString() => Label;
}
