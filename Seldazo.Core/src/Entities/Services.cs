/*
 * Records for service work: recurring subscriptions and their billed periods, repair orders with
 * parts and a status history, bookings with their providers, patient profiles, visits with
 * prescription lines, and optical prescriptions and orders. They link to each other and to
 * customers and invoices through plain integer ids, not navigation properties. Status fields are
 * free strings, and RepairEvent alone turns its status into display text, through
 * RepairService.StatusName.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Seldazo.Core.Services;

namespace Seldazo.Core.Entities;

/// <summary>
/// NextDue, Renewals and LastInvoiceId are kept on the subscription itself. SubscriptionBill rows
/// record each billed period separately by SubscriptionId.
/// </summary>
public class Subscription
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? ProductId { get; set; }
    public string Number { get; set; } = "";
    public string Title { get; set; } = "";
    public decimal Price { get; set; }
    public int PeriodMonths { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime NextDue { get; set; }
    public DateTime? EndDate { get; set; }
    public string Status { get; set; } = "";
    public int Renewals { get; set; }
    public int? LastInvoiceId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}

/// <summary>
/// One row per billed period, PeriodFrom to PeriodTo. Unlike the nullable invoice links on the
/// other records here, InvoiceId is required.
/// </summary>
public class SubscriptionBill
{
    public int Id { get; set; }
    public int SubscriptionId { get; set; }
    public int InvoiceId { get; set; }
    public DateTime PeriodFrom { get; set; }
    public DateTime PeriodTo { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Estimate, Deposit and Labor are independent decimals, and nothing here totals them. Parts used
/// live in RepairPart rows keyed by RepairId, and status changes live in RepairEvent rows.
/// </summary>
public class RepairOrder
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Number { get; set; } = "";
    public string DeviceType { get; set; } = "";
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? Serial { get; set; }
    public string Problem { get; set; } = "";
    public string? Accessories { get; set; }
    public string? ConditionNotes { get; set; }
    public string? Diagnosis { get; set; }
    public decimal Estimate { get; set; }
    public decimal Deposit { get; set; }
    public decimal Labor { get; set; }
    public string? Technician { get; set; }
    public string Status { get; set; } = "";
    public DateTime? DueDate { get; set; }
    /// <summary>
    /// WarrantyDays and WarrantyUntil are both stored, and this class does not compute one from the
    /// other, so whatever sets them has to keep them in step.
    /// </summary>
    public int WarrantyDays { get; set; }
    public DateTime? WarrantyUntil { get; set; }
    public int? InvoiceId { get; set; }
    public string? Notes { get; set; }
    public DateTime ReceivedAt { get; set; }
    public DateTime? ReadyAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string UserName { get; set; } = "";
}

/// <summary>
/// A part used on a repair. ProductId is required here, and no line total is computed from Qty and
/// UnitPrice.
/// </summary>
public class RepairPart
{
    public int Id { get; set; }
    public int RepairId { get; set; }
    public int ProductId { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One entry in a repair's status history. StatusText is computed on each read and left out of
/// database mapping.
/// </summary>
public class RepairEvent
{
    public int Id { get; set; }
    public int RepairId { get; set; }
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public string UserName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    [NotMapped] public string StatusText => RepairService.StatusName(Status);
}

/// <summary>
/// Days, StartTime and EndTime are kept as strings, so their format is fixed by whatever code reads
/// them, not by this class.
/// </summary>
public class BookingProvider
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Title { get; set; }
    public decimal Fee { get; set; }
    public decimal FollowupFee { get; set; }
    public int FollowupDays { get; set; }
    public int SlotMinutes { get; set; }
    public string Days { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public int MaxPerDay { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// StartTime is text like the provider's times. Fee and Paid are stored as separate amounts, and
/// nothing here derives one from the other.
/// </summary>
public class Booking
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int ProviderId { get; set; }
    public string Number { get; set; } = "";
    public DateTime Day { get; set; }
    public string StartTime { get; set; } = "";
    public int Duration { get; set; }
    public int QueueNo { get; set; }
    public string Kind { get; set; } = "";
    public string? Service { get; set; }
    public decimal Fee { get; set; }
    public string Status { get; set; } = "";
    public int? InvoiceId { get; set; }
    public decimal Paid { get; set; }
    public string? Notes { get; set; }
    public DateTime? ArrivedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string UserName { get; set; } = "";
}

/// <summary>
/// Medical details for one customer, keyed by CustomerId; every field except the ids is optional.
/// </summary>
public class PatientProfile
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? Gender { get; set; }
    public string? BloodType { get; set; }
    public string? Allergies { get; set; }
    public string? Chronic { get; set; }
    public string? Medications { get; set; }
    public string? Notes { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// BookingId is nullable, so a visit can exist without a booking. ProviderName is stored beside
/// ProviderId, and prescription lines are RxItem rows pointing here by VisitId.
/// </summary>
public class Visit
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? BookingId { get; set; }
    public int? ProviderId { get; set; }
    public string? ProviderName { get; set; }
    public DateTime VisitAt { get; set; }
    public string? Complaint { get; set; }
    public string? Vitals { get; set; }
    public string? Examination { get; set; }
    public string? Diagnosis { get; set; }
    public string? Tests { get; set; }
    public string? Advice { get; set; }
    public DateTime? FollowupDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string UserName { get; set; } = "";
}

/// <summary>
/// Rows are linked only by VisitId, so SortOrder is the stored value for ordering the lines of one
/// visit.
/// </summary>
public class RxItem
{
    public int Id { get; set; }
    public int VisitId { get; set; }
    public int SortOrder { get; set; }
    public string Drug { get; set; } = "";
    public string? Dose { get; set; }
    public string? Frequency { get; set; }
    public string? Duration { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// The per-eye values are nullable decimals, so a value left unrecorded stays null rather than
/// zero.
/// </summary>
public class OpticalRx
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public DateTime Date { get; set; }
    public string? Doctor { get; set; }
    public decimal? OdSph { get; set; }
    public decimal? OdCyl { get; set; }
    public decimal? OdAxis { get; set; }
    public decimal? OdAdd { get; set; }
    public decimal? OsSph { get; set; }
    public decimal? OsCyl { get; set; }
    public decimal? OsAxis { get; set; }
    public decimal? OsAdd { get; set; }
    public decimal? Pd { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}

/// <summary>
/// It may reference a saved OpticalRx through RxId and a frame product through FrameProductId, with
/// FrameDesc and LensDesc holding text.
/// </summary>
public class OpticalOrder
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int CustomerId { get; set; }
    public int? RxId { get; set; }
    public int? FrameProductId { get; set; }
    public string? FrameDesc { get; set; }
    /// <summary>
    /// New orders start with LensType "single". It is a free string rather than an enum.
    /// </summary>
    public string LensType { get; set; } = "single";
    public string? LensDesc { get; set; }
    public decimal LensPrice { get; set; }
    public string? LabName { get; set; }
    public string Status { get; set; } = "";
    public DateTime? DueDate { get; set; }
    public int? InvoiceId { get; set; }
    public decimal Total { get; set; }
    public decimal Deposit { get; set; }
    public string? Notes { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
}
