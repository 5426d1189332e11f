/*
 * Tests bookings for one doctor who works from 10:00 to 12:00 every day. A slot length above zero
 * gives timed bookings that must fit a free slot, while zero gives numbered queue places with a
 * daily cap. A client booked again within the follow-up days pays the lower fee. Collecting turns
 * the fee into a sales invoice once, and saving a visit stores vitals and a prescription and moves
 * the booking's status on.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The bookings and clinic page: slots, the queue, collecting the fee, follow-ups and the visit with its prescription.</summary>
public class BookingsTests
{
    /// <summary>
    /// Most bookings go on the next day, so they are never in the past.
    /// </summary>
    private static readonly DateTime Tomorrow = DateTime.Today.AddDays(1);

    /// <summary>A doctor working every day 10:00–12:00; slot 0 takes clients by queue.</summary>
    private static BookingProvider Doctor(int slot = 30, int maxPerDay = 0) => BookingService.SaveProvider(new BookingProvider
    {
        Name = "د. سامي", Fee = 300, FollowupFee = 100, FollowupDays = 14, SlotMinutes = slot, MaxPerDay = maxPerDay,
        Days = "0,1,2,3,4,5,6", StartTime = "10:00", EndTime = "12:00",
    });

    /// <summary>
    /// arrived and paid let a booking start as already checked in and with its fee paid.
    /// </summary>
    private static Booking Book(BookingProvider p, string phone, DateTime day, string? time = null, bool arrived = false, decimal paid = 0) =>
        BookingService.Create(new BookingService.NewBooking
        {
            CustomerName = "مريض", CustomerPhone = phone, ProviderId = p.Id, Day = day, Time = time, Arrived = arrived, Paid = paid,
        });

    [Fact]
    public void Timed_bookings_take_free_slots_inside_working_hours_and_refuse_clashes()
    {
        using var shop = new TestShop();
        var p = Doctor();
        // Slots of 30 minutes from 10:00 to 12:00 give four start times.
        Assert.Equal(["10:00", "10:30", "11:00", "11:30"], BookingService.Slots(p.Id, Tomorrow).Select(s => s.Time));

        var b = Book(p, "01000000041", Tomorrow, "10:30");
        // A first visit is New, charges the full 300 fee and lasts one slot.
        Assert.Equal((BookingService.New, 300m, 30), (b.Kind, b.Fee, b.Duration));
        Assert.Equal([true, false, true, true], BookingService.Slots(p.Id, Tomorrow).Select(s => s.Free));
        // These are refused: 10:45, which overlaps the 10:30 booking; 11:45; no time at all for a
        // timed doctor; and any time yesterday.
        Assert.Throws<InvalidOperationException>(() => Book(p, "01000000042", Tomorrow, "10:45"));
        Assert.Throws<InvalidOperationException>(() => Book(p, "01000000042", Tomorrow, "11:45"));
        Assert.Throws<InvalidOperationException>(() => Book(p, "01000000042", Tomorrow));
        Assert.Throws<InvalidOperationException>(() => Book(p, "01000000042", DateTime.Today.AddDays(-1), "10:00"));

        // A cancelled booking frees its slot.
        BookingService.SetStatus(b.Id, BookingService.Cancelled);
        Assert.Equal("10:30", Book(p, "01000000042", Tomorrow, "10:30").StartTime);
    }

    [Fact]
    public void Queue_numbers_run_on_without_reuse_and_the_daily_cap_counts_active_bookings()
    {
        using var shop = new TestShop();
        var p = Doctor(slot: 0, maxPerDay: 2);
        Assert.Empty(BookingService.Slots(p.Id, Tomorrow));

        var first = Book(p, "01000000043", Tomorrow);
        var second = Book(p, "01000000044", Tomorrow);
        // Queue bookings get numbers 1 and 2 and no duration, and a third one hits the cap of 2.
        Assert.Equal((1, 2, 0), (first.QueueNo, second.QueueNo, second.Duration));
        Assert.Throws<InvalidOperationException>(() => Book(p, "01000000045", Tomorrow));

        // A no-show stops counting toward the cap, but its number 2 is not given out again, so the
        // next booking gets 3.
        BookingService.SetStatus(second.Id, BookingService.NoShow);
        Assert.Equal(1, BookingService.TakenCount(p.Id, Tomorrow));
        Assert.Equal(3, Book(p, "01000000045", Tomorrow).QueueNo);
    }

    [Fact]
    public void Collecting_invoices_the_fee_once_and_a_return_visit_costs_the_followup_fee()
    {
        using var shop = new TestShop();
        var p = Doctor();
        var first = Book(p, "01000000046", DateTime.Today, "10:00", arrived: true, paid: 300);
        // Booking with paid 300 has already collected the fee into an invoice of 300, so a second
        // Collect is refused.
        var paid = BookingService.Get(first.Id).Booking;
        Assert.Equal((BookingService.Arrived, 300m), (paid.Status, paid.Paid));
        Assert.Equal(300m, SalesService.GetInvoice(paid.InvoiceId!.Value)!.NetTotal);
        Assert.Throws<InvalidOperationException>(() => BookingService.Collect(first.Id));
        BookingService.SetStatus(first.Id, BookingService.Done);

        // The same phone books again within 14 days after a finished visit, which makes it a
        // Followup at 100. Collecting with 40 paid leaves 60 on the customer's balance.
        var again = Book(p, "01000000046", Tomorrow, "11:00");
        Assert.Equal((BookingService.Followup, 100m), (again.Kind, again.Fee));
        var inv = BookingService.Collect(again.Id, 40);
        Assert.Equal((100m, 60m), (inv.NetTotal, inv.CreditAmount));
        Assert.Equal(60m, CustomerService.GetBalance(again.CustomerId));

        // An explicit fee of 0 leaves nothing to collect.
        var free = BookingService.Create(new BookingService.NewBooking { CustomerId = again.CustomerId, ProviderId = p.Id, Day = Tomorrow, Time = "10:00", Fee = 0 });
        Assert.Throws<InvalidOperationException>(() => BookingService.Collect(free.Id));
    }

    [Fact]
    public void Saving_a_visit_keeps_the_prescription_and_moves_the_booking_along()
    {
        using var shop = new TestShop();
        var p = Doctor();
        var b = Book(p, "01000000047", DateTime.Today, "10:00", arrived: true);
        var other = Book(p, "01000000048", DateTime.Today, "10:30");
        // The blank pulse, the color key and the blank drug line are not kept; only bp and the one
        // named drug are stored.
        var vitals = new Dictionary<string, string> { ["bp"] = "120/80", ["pulse"] = " ", ["color"] = "أحمر" };
        RxItem[] rx = [new() { Drug = "باراسيتامول", Dose = "500 مجم" }, new() { Drug = " " }];

        // A visit with no complaint is refused, and so is one for the booking not marked arrived.
        Assert.Throws<InvalidOperationException>(() => BookingService.SaveVisit(new Visit { CustomerId = b.CustomerId, BookingId = b.Id }, [], []));
        Assert.Throws<InvalidOperationException>(() => BookingService.SaveVisit(new Visit { CustomerId = b.CustomerId, BookingId = other.Id, Complaint = "صداع" }, [], rx));
        var v = BookingService.SaveVisit(new Visit { CustomerId = b.CustomerId, BookingId = b.Id, Complaint = "صداع" }, vitals, rx);

        // The provider is taken from the booking, and saving the visit moves the booking to In.
        Assert.Equal(p.Id, v.ProviderId);
        Assert.Equal(["باراسيتامول"], BookingService.RxOf(v.Id).Select(r => r.Drug));
        Assert.Equal(new Dictionary<string, string> { ["bp"] = "120/80" }, BookingService.VitalsOf(BookingService.GetVisit(v.Id)));
        Assert.Equal(BookingService.In, BookingService.Get(b.Id).Booking.Status);

        // Editing replaces the whole prescription; finishing closes the booking.
        BookingService.SaveVisit(new Visit { Id = v.Id, CustomerId = b.CustomerId, Diagnosis = "صداع نصفي" },
            vitals, [new() { Drug = "إيبوبروفين" }, new() { Drug = "فيتامين ب" }], finish: true);
        Assert.Equal(["إيبوبروفين", "فيتامين ب"], BookingService.LastRx(b.CustomerId).Select(r => r.Drug));
        Assert.Equal(BookingService.Done, BookingService.Get(b.Id).Booking.Status);
    }
}
