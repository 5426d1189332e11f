namespace Seldazo.Core.Licensing;

/// <summary>
/// حالة الترخيص. الأسماء المزدوجة لنفس الحالة لها قيمة واحدة:
/// None/Inactive، Licensed/Active/Activated، LicenseExpired/Expired، NeedsOnlineCheck/OfflineGrace.
/// </summary>
public enum LicenseState
{
    None, Trial, Licensed, TrialExpired, LicenseExpired, NeedsOnlineCheck, Suspended, ClockTampered,
    Inactive = None, Active = Licensed, Activated = Licensed, Expired = LicenseExpired, OfflineGrace = NeedsOnlineCheck,
}
