/*
 * Runs the bookings screen. It covers a day schedule of booking rows, a new-booking form, an
 * edit-and-collect panel for the selected booking, patient files with visits and prescriptions,
 * and the provider and settings editor. Each save goes through a BookingService call wrapped in
 * Guard.Run. The affected lists are reloaded only when that call returns true, so a failed save
 * leaves the typed input in place. Changing a selection fires the generated On…Changed hooks: a
 * booking fills the edit fields and its slots, and a patient loads that patient's bookings and, in
 * medical mode, the profile and visits. Refresh, LoadProviders and SearchPatients remember the
 * selected id before rebuilding a collection, then pick the same id again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>
/// الحجوزات: مكتب الاستقبال + العيادة الطبية (حجز / لوحة الانتظار / مريض / كشف / روشتة) + الأطباء والإعدادات.
/// الطبي يظهر بس لو شغال (إعدادات → حجز).
/// عمليات الحفظ خلف Guard.Run.
/// </summary>
public partial class BookingsViewModel : ObservableObject
{
    /// <summary>
    /// The option lists are set to their first entries before anything loads. LoadProviders runs
    /// before Refresh so the provider filter already holds a list entry. Setting FilterProvider
    /// inside LoadProviders fires OnFilterProviderChanged, which also refreshes. DrugNames is
    /// fetched only in medical mode and otherwise stays empty. ClearProvider puts the provider
    /// editor on its defaults, and Rx starts with one blank line for the prescription grid.
    /// </summary>
    public BookingsViewModel()
    {
        Method = Methods[0];
        NewKind = Kinds[0];
        Gender = Genders[0];
        LoadProviders();
        Refresh();
        if (MedicalAllowed) DrugNames = BookingService.DrugNames();
        SearchPatients();
        ClearProvider();
        Rx.Add(new RxEdit());
    }

    /// <summary>
    /// The wording properties come from BookingService.Word. PatientsTitle switches on
    /// BookingService.Medical, which is read separately from MedicalAllowed.
    /// </summary>
    public bool CanDesk => Session.Can(Perm.BookingsManage);
    public bool MedicalAllowed => BookingService.MedicalAllowed;
    public bool CanSettings => Session.IsAdmin;
    public string ClientWord => BookingService.Word("client");
    public string ProviderWord => BookingService.Word("provider");
    public string ProvidersWord => BookingService.Word("providers");
    public string PatientsTitle => BookingService.Medical ? L.T("المرضى وسجل المريض") : L.T("العملاء");

    /// <summary>
    /// Tab 0 holds the new-booking form and tab 1 the patient file; OpenPatientFile switches to 1
    /// and BookFollowup back to 0.
    /// </summary>
    [ObservableProperty] private int _tabIndex;

    #region لوحة الجدول

    /// <summary>
    /// Each change runs OnDayChanged, which updates DayTitle and reloads Rows for the new day.
    /// </summary>
    [ObservableProperty] private DateTime _day = DateTime.Today;
    [ObservableProperty] private BookingProvider? _filterProvider;
    [ObservableProperty] private string _summary = "";
    /// <summary>
    /// Refresh rebuilds Rows and re-selects by booking id, so this reference is replaced by a fresh
    /// row object on every reload.
    /// </summary>
    [ObservableProperty] private BookingRow? _selected;

    public ObservableCollection<BookingRow> Rows { get; } = new();
    public ObservableCollection<BookingProvider> ProviderFilter { get; } = new();

    /// <summary>
    /// The day name is looked up by the .NET DayOfWeek number (Sunday = 0) and followed by the date
    /// as yyyy/MM/dd.
    /// </summary>
    public string DayTitle => $"{BookingService.DayName((int)Day.DayOfWeek)} {Day:yyyy/MM/dd}";

    public bool HasSelected => Selected != null;
    public bool SelectedOpen => Selected is { IsClosed: false };
    /// <summary>
    /// True only for a desk user, on a booking with no invoice and a fee above zero whose status is
    /// neither cancelled nor no_show. For example, Fee 150 with InvoiceId still null and status
    /// arrived gives true; the same booking after collection has an InvoiceId and gives false.
    /// </summary>
    public bool CanCollect => CanDesk && Selected is { Booking.InvoiceId: null, Booking.Fee: > 0 }
                              && Selected.Booking.Status is not ("cancelled" or "no_show");

    /// <summary>معلومات الحجز المحدد في شاشة واحدة — مكتب (أسم ورقم)، عيادة (دكتور والدور).</summary>
    public string SelectedInfo
    {
        get
        {
            if (Selected == null) return "";
            var b = Selected.Booking;
            var lines = new List<string>
            {
                $"{b.Number} — {Selected.CustomerName} — {Selected.CustomerPhone}",
                L.F("{0} يوم {1} {2:yyyy/MM/dd} — {3} — دور {4}",
                    Selected.ProviderName, BookingService.DayName((int)b.Day.DayOfWeek), b.Day, Selected.TimeText, b.QueueNo),
                L.F("{0}{1} — السعر {2:N2} — المدفوع {3:N2} {4}",
                    Selected.KindText, string.IsNullOrWhiteSpace(b.Service) ? "" : " (" + b.Service + ")",
                    b.Fee, b.Paid, AppSettings.Currency),
            };
            // The finish time is appended to the arrival line only when both are set, so a booking
            // with FinishedAt but no ArrivedAt shows neither time.
            if (b.ArrivedAt is { } a) lines.Add(L.F("وصل {0:HH:mm}", a) + (b.FinishedAt is { } fin ? " — " + L.F("خلص {0:HH:mm}", fin) : ""));
            if (!string.IsNullOrWhiteSpace(b.Notes)) lines.Add(b.Notes);
            return string.Join("\n", lines);
        }
    }

    #endregion

    #region حجز جديد

    /// <summary>
    /// IsNewCustomer mirrors this being null. Create sends its Id, or null when none is picked,
    /// together with NewName and NewPhone.
    /// </summary>
    [ObservableProperty] private Customer? _newCustomer;
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newPhone = "";
    [ObservableProperty] private BookingProvider? _newProvider;
    /// <summary>
    /// Nullable because the date picker can be cleared; Create then books for today and
    /// LoadNewSlots shows nothing.
    /// </summary>
    [ObservableProperty] private DateTime? _newDay = DateTime.Today;
    [ObservableProperty] private BookingSlot? _newSlot;
    /// <summary>
    /// The first Kinds entry has an empty value, which the form offers as the automatic choice;
    /// Create resets to it after each booking.
    /// </summary>
    [ObservableProperty] private Option<string>? _newKind;
    /// <summary>
    /// A blank fee is sent as null rather than zero, while NewPaid is always run through Num.Parse,
    /// blank included.
    /// </summary>
    [ObservableProperty] private string _newFee = "";
    [ObservableProperty] private string _newService = "";
    [ObservableProperty] private string _newNotes = "";
    [ObservableProperty] private bool _newArrived;
    [ObservableProperty] private string _newPaid = "";
    [ObservableProperty] private Option<PaymentMethod>? _method;
    [ObservableProperty] private string _newInfo = "";

    public bool IsNewCustomer => NewCustomer == null;
    /// <summary>
    /// Loaded once here, sorted by name. Create rebuilds it and raises the change by hand, because
    /// the property is not generated as observable.
    /// </summary>
    public List<Customer> Customers { get; private set; } = CustomerService.GetSummaries()
        .Select(s => s.Customer).OrderBy(c => c.Name).ToList();
    public ObservableCollection<BookingProvider> Providers { get; } = new();
    public ObservableCollection<BookingSlot> NewSlots { get; } = new();
    public List<Option<PaymentMethod>> Methods { get; } = Options.PaymentMethods;
    public List<Option<string>> Kinds { get; } = new()
    {
        new Option<string>("", L.T("تلقائي")),
        new Option<string>("new", BookingService.KindName("new")),
        new Option<string>("followup", BookingService.KindName("followup")),
    };

    #endregion

    #region تعديل الحجز

    [ObservableProperty] private BookingProvider? _editProvider;
    [ObservableProperty] private DateTime? _editDay;
    [ObservableProperty] private BookingSlot? _editSlot;
    [ObservableProperty] private Option<string>? _editKind;
    [ObservableProperty] private string _editFee = "";
    [ObservableProperty] private string _editService = "";
    [ObservableProperty] private string _editNotes = "";
    /// <summary>
    /// OnSelectedChanged presets this to the booking's full fee, so collecting without editing pays
    /// the whole price.
    /// </summary>
    [ObservableProperty] private string _collectPaid = "";
    public ObservableCollection<BookingSlot> EditSlots { get; } = new();

    #endregion

    #region المرضى وملف المريض

    [ObservableProperty] private string _patientSearch = "";
    [ObservableProperty] private PatientRow? _selectedPatient;
    [ObservableProperty] private DateTime? _birthDate;
    [ObservableProperty] private string _ageYears = "";
    [ObservableProperty] private Option<string>? _gender;
    [ObservableProperty] private string _bloodType = "";
    [ObservableProperty] private string _allergies = "";
    [ObservableProperty] private string _chronic = "";
    [ObservableProperty] private string _medications = "";
    [ObservableProperty] private string _profileNotes = "";
    [ObservableProperty] private string _patientInfo = "";

    public ObservableCollection<PatientRow> Patients { get; } = new();
    public ObservableCollection<BookingRow> PatientBookings { get; } = new();
    public ObservableCollection<Visit> Visits { get; } = new();
    public List<Option<string>> Genders { get; } = new()
    {
        new Option<string>("", "—"), new Option<string>("m", L.T("ذكر")), new Option<string>("f", L.T("أنثى")),
    };
    /// <summary>
    /// The leading empty entry lets the profile be saved with no blood type.
    /// </summary>
    public List<string> BloodTypes { get; } = new[] { "" }.Concat(BookingService.BloodTypes).ToList();

    public bool HasPatient => SelectedPatient != null;

    #endregion

    #region الكشف والروشتة

    [ObservableProperty] private Visit? _selectedVisit;
    /// <summary>
    /// 0 means the visit on screen has not been saved yet. DoSaveVisit sends it as the Visit Id,
    /// PrintRx prints only above 0, and RepeatLastRx passes it to LastRx.
    /// </summary>
    [ObservableProperty] private int _visitId;
    /// <summary>
    /// Links the visit to a booking; StartVisit sets it from OpenPatient's booking id, and
    /// LoadVisit copies it from a stored visit.
    /// </summary>
    [ObservableProperty] private int? _visitBookingId;
    [ObservableProperty] private string _visitTitle = "";
    [ObservableProperty] private string _complaint = "";
    /// <summary>
    /// The seven vital fields map one-to-one to the dictionary keys bp, pulse, temp, weight,
    /// height, sugar and spo2 used by LoadVisit and DoSaveVisit.
    /// </summary>
    [ObservableProperty] private string _vBp = "", _vPulse = "", _vTemp = "", _vWeight = "", _vHeight = "", _vSugar = "", _vSpo2 = "";
    [ObservableProperty] private string _examination = "", _diagnosis = "", _tests = "", _advice = "";
    [ObservableProperty] private DateTime? _followupDate;

    public ObservableCollection<RxEdit> Rx { get; } = new();
    public List<string> DrugNames { get; private set; } = new();
    /// <summary>
    /// The pick lists for dose, frequency, duration and notes are passed through L.T so they show
    /// in the current language.
    /// </summary>
    public List<string> Doses { get; } = new[] { "قرص", "نص قرص", "كبسولة", "5 مل", "10 مل", "حقنة", "لبوسة", "نقطتين", "بخة", "دهان" }.Select(L.T).ToList();
    public List<string> Frequencies { get; } = new[] { "مرة في اليوم", "مرتين في اليوم", "3 مرات في اليوم", "كل 8 ساعات", "كل 12 ساعة", "قبل النوم", "عند اللزوم" }.Select(L.T).ToList();
    public List<string> Durations { get; } = new[] { "3 أيام", "5 أيام", "7 أيام", "10 أيام", "14 يوم", "شهر", "مستمر" }.Select(L.T).ToList();
    public List<string> RxNotes { get; } = new[] { "قبل الأكل", "بعد الأكل", "على الريق", "مع الأكل" }.Select(L.T).ToList();

    public bool VisitHasBooking => VisitBookingId != null;

    #endregion

    #region الأطباء والإعدادات

    [ObservableProperty] private BookingProvider? _selectedProvider;
    /// <summary>
    /// The provider editor holds its numbers as text; SaveProvider parses them with Num.Parse.
    /// These defaults match the ones ClearProvider restores.
    /// </summary>
    [ObservableProperty] private string _pName = "", _pTitle = "", _pFee = "", _pFollowupFee = "", _pFollowupDays = "14";
    [ObservableProperty] private string _pSlot = "15", _pStart = "10:00", _pEnd = "18:00", _pMax = "0", _pSort = "0";
    [ObservableProperty] private bool _pActive = true;
    public ObservableCollection<BookingProvider> AllProviders { get; } = new();
    /// <summary>
    /// One checkbox row per weekday, ordered by BookingService.WeekOrder; SaveProvider joins the
    /// checked ones in this order.
    /// </summary>
    public ObservableCollection<DayOption> ProviderDays { get; } = new(BookingService.WeekOrder.Select(d => new DayOption { Day = d, Name = BookingService.DayName(d) }));

    /// <summary>
    /// Both start from AppSettings and are written back only by SaveSettings.
    /// </summary>
    [ObservableProperty] private bool _medicalSetting = AppSettings.BookingMedical;
    [ObservableProperty] private string _rxFooter = AppSettings.BookingRxFooter;

    #endregion

    #region الجدول

    /// <summary>
    /// Each of these only moves Day; the reload happens in OnDayChanged.
    /// </summary>
    [RelayCommand] private void PrevDay() => Day = Day.AddDays(-1);
    [RelayCommand] private void NextDay() => Day = Day.AddDays(1);
    [RelayCommand] private void GoToday() => Day = DateTime.Today;

    partial void OnDayChanged(DateTime value)
    {
        OnPropertyChanged(nameof(DayTitle));
        Refresh();
    }

    partial void OnFilterProviderChanged(BookingProvider? value) => Refresh();

    /// <summary>
    /// EditProvider is looked up first in Providers, then in AllProviders, so the booking's
    /// provider still resolves when it is only in the wider list. If the kind matches no option,
    /// the second entry is used. Setting EditProvider and EditDay already reloads slots through
    /// their hooks. The explicit LoadEditSlots covers the case where neither value changed. The
    /// flags are raised even when value is null, so the panel hides when the selection clears.
    /// </summary>
    partial void OnSelectedChanged(BookingRow? value)
    {
        if (value != null)
        {
            var b = value.Booking;
            EditProvider = Providers.FirstOrDefault(p => p.Id == b.ProviderId) ?? AllProviders.FirstOrDefault(p => p.Id == b.ProviderId);
            EditDay = b.Day;
            EditKind = Kinds.FirstOrDefault(k => k.Value == b.Kind) ?? Kinds[1];
            EditFee = b.Fee.ToString("0.##");
            EditService = b.Service ?? "";
            EditNotes = b.Notes ?? "";
            CollectPaid = b.Fee.ToString("0.##");
            LoadEditSlots();
        }
        foreach (var p in new[] { nameof(HasSelected), nameof(SelectedOpen), nameof(CanCollect), nameof(SelectedInfo) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// keep lets a caller choose which booking to select after the reload, as Create and Collect
    /// do; otherwise the current selection's id is kept. A provider filter of null or the Id 0
    /// entry asks for all providers. The summary leaves out cancelled rows. For example, five rows
    /// with one cancelled, two arrived and one done give 4 bookings, 2 waiting and 1 done, with
    /// Paid summed over those 4.
    /// </summary>
    private void Refresh(int? keep = null)
    {
        var sel = keep ?? Selected?.Booking.Id;
        Rows.Clear();
        foreach (var r in BookingService.Day(Day, FilterProvider?.Id ?? 0)) Rows.Add(r);
        Selected = sel is int id ? Rows.FirstOrDefault(r => r.Booking.Id == id) : null;
        var active = Rows.Where(r => r.Booking.Status != "cancelled").ToList();
        Summary = L.F("{0}: {1} حجز — في الانتظار {2} — خلص {3} — المحصّل {4:N2} {5}",
            DayTitle, active.Count, active.Count(r => r.Booking.Status == "arrived"),
            active.Count(r => r.Booking.Status == "done"), active.Sum(r => r.Booking.Paid), AppSettings.Currency);
    }

    #endregion

    #region حجز جديد — أحداث

    partial void OnNewCustomerChanged(Customer? value)
    {
        OnPropertyChanged(nameof(IsNewCustomer));
        LoadNewSlots();
    }

    partial void OnNewProviderChanged(BookingProvider? value) => LoadNewSlots();
    partial void OnNewDayChanged(DateTime? value) => LoadNewSlots();

    /// <summary>
    /// The list and text are cleared first, so a missing provider or day leaves both empty.
    /// </summary>
    private void LoadNewSlots()
    {
        NewSlots.Clear();
        NewInfo = "";
        if (NewProvider is not { } p || NewDay is not { } day) return;

        var info = new List<string>();
        // On a day the provider does not work, no slots are listed, and the nearest free day and
        // time from NextFree is suggested when there is one.
        if (!BookingService.WorksOn(p, day))
        {
            info.Add(L.F("{0} مش شغال اليوم ده", p.Name));
            if (BookingService.NextFree(p.Id) is { } nf) info.Add(L.F("أقرب ميعاد فاضي: {0} {1:yyyy/MM/dd} {2}", BookingService.DayName((int)nf.Item1.DayOfWeek), nf.Item1, BookingService.TimeLabel(nf.Item2)));
        }
        else
        {
            var taken = BookingService.TakenCount(p.Id, day);
            info.Add(BookingService.TimeLabel(p.StartTime) + " — " + BookingService.TimeLabel(p.EndTime));
            // With MaxPerDay 0 only the count is shown; with MaxPerDay 20 and 7 taken it reads as
            // 7 of 20.
            info.Add(p.MaxPerDay > 0 ? L.F("{0} من {1} حجز", taken, p.MaxPerDay) : L.F("{0} حجز", taken));
            // A slot length of zero or less means first-come order. With 7 already taken, the next
            // booking's queue number shown is 8.
            if (p.SlotMinutes <= 0) info.Add(L.F("بالدور — دوره هيبقى {0}", taken + 1));
            // Past slots are dropped and the first free one is preselected; NewSlot becomes null
            // when none are free.
            foreach (var s in BookingService.Slots(p.Id, day).Where(s => !s.Past)) NewSlots.Add(s);
            NewSlot = NewSlots.FirstOrDefault(s => s.Free);
        }

        // الإعادة بسعرها — لو العميل له كشف سابق
        var f = NewCustomer != null ? BookingService.FollowupOf(NewCustomer.Id, p, day) : null;
        // The follow-up price and the date of the earlier booking are shown only when a customer
        // is picked and FollowupOf finds that booking; otherwise the normal fee is shown.
        info.Add(f != null
            ? L.F("إعادة ({0:N2} {1}) — آخر كشف {2:yyyy/MM/dd}", p.FollowupFee, AppSettings.Currency, f.Day)
            : L.F("السعر {0:N2} {1}", p.Fee, AppSettings.Currency));

        NewInfo = string.Join(" · ", info);
    }

    #endregion

    #region تعديل الحجز — أحداث

    partial void OnEditProviderChanged(BookingProvider? value) => LoadEditSlots();
    partial void OnEditDayChanged(DateTime? value) => LoadEditSlots();

    /// <summary>
    /// The booking's own id is passed to Slots along with the provider and day. Past slots are
    /// hidden except the one at the booking's current start time, so an existing time can still be
    /// shown. That time is preselected only while provider and day are unchanged; after either
    /// changes, the first free slot is used.
    /// </summary>
    private void LoadEditSlots()
    {
        EditSlots.Clear();
        if (Selected == null || EditProvider == null || EditDay is not { } day) return;
        foreach (var s in BookingService.Slots(EditProvider.Id, day, Selected.Booking.Id).Where(s => !s.Past || s.Time == Selected.Booking.StartTime))
            EditSlots.Add(s);
        EditSlot = EditSlots.FirstOrDefault(s => s.Time == Selected.Booking.StartTime && EditProvider.Id == Selected.Booking.ProviderId && day == Selected.Booking.Day)
                   ?? EditSlots.FirstOrDefault(s => s.Free);
    }

    #endregion

    #region حجز جديد — أمر

    /// <summary>
    /// On failure the method returns before any reset, so the form keeps what was typed.
    /// </summary>
    [RelayCommand]
    private void Create()
    {
        Booking? made = null;
        // A blank fee becomes null; anything else is parsed.
        var fee = string.IsNullOrWhiteSpace(NewFee) ? (decimal?)null : Num.Parse(NewFee);
        if (!Guard.Run(() => made = BookingService.Create(new BookingService.NewBooking
        {
            CustomerId = NewCustomer?.Id,
            CustomerName = NewName,
            CustomerPhone = NewPhone,
            ProviderId = NewProvider?.Id ?? 0,
            Day = NewDay ?? DateTime.Today,
            Time = NewSlot?.Time,
            Kind = NewKind?.Value,
            Fee = fee,
            Service = NewService,
            Notes = NewNotes,
            Arrived = NewArrived,
            Paid = Num.Parse(NewPaid),
            Method = Method?.Value ?? PaymentMethod.Cash,
        }))) return;

        // The form is cleared only after a successful create; on failure it keeps what was typed.
        // Slots are reloaded below so the new booking shows as taken, and the customers so a
        // customer the booking added can be picked.
        NewCustomer = null;
        Customers = CustomerService.GetSummaries().Select(s => s.Customer).OrderBy(c => c.Name).ToList();
        OnPropertyChanged(nameof(Customers));
        NewName = NewPhone = NewFee = NewService = NewNotes = NewPaid = "";
        NewArrived = false;
        NewKind = Kinds[0];
        // Day is moved to the booking's day first because Refresh reads Day. When Day actually
        // changes, OnDayChanged has already refreshed once. The explicit Refresh(made.Id) selects
        // the new row and covers the case where Day did not change.
        Day = made!.Day;
        Refresh(made.Id);
        LoadNewSlots();
        // The row is re-read from the service to get the customer phone and time text. WhatsApp
        // works on Selected, which Refresh has just pointed at the new row when the current filter
        // shows it.
        var r = BookingService.Get(made.Id);
        if (!string.IsNullOrWhiteSpace(r.CustomerPhone)
            && Dialogs.Confirm(L.F("تم الحجز {0} — {1}. ابعت التأكيد على واتساب؟", made.Number, r.TimeText)))
            WhatsApp();
    }

    /// <summary>
    /// Only cancelling asks for confirmation; other statuses are applied at once, and Refresh keeps
    /// the same booking selected by id.
    /// </summary>
    [RelayCommand]
    private void SetStatus(string? status)
    {
        if (Selected == null || string.IsNullOrEmpty(status)) return;
        if (status == "cancelled" && !Dialogs.Confirm(L.T("إلغاء الحجز؟"))) return;
        if (Guard.Run(() => BookingService.SetStatus(Selected.Booking.Id, status))) Refresh();
    }

    [RelayCommand]
    private void Collect()
    {
        if (Selected == null) return;
        Invoice? inv = null;
        // The id is taken before the call because Refresh replaces Selected with a new row object.
        var id = Selected.Booking.Id;
        if (!Guard.Run(() => inv = BookingService.Collect(id, Num.Parse(CollectPaid), Method?.Value ?? PaymentMethod.Cash)))
            return;
        Refresh(id);
        // The invoice is printed only when Collect returned one and the user agrees. It is re-read
        // through SalesService.GetInvoice rather than printed from the returned object.
        if (inv != null && Dialogs.Confirm(L.F("تم التحصيل — فاتورة {0}. طباعة الفاتورة؟", inv.Number)))
            Guard.Run(() => PrintService.PrintInvoice(Core.Services.SalesService.GetInvoice(inv.Id)));
    }

    [RelayCommand]
    private void SaveEdit()
    {
        if (Selected == null || EditProvider == null) return;
        var id = Selected.Booking.Id;
        // When the date field is cleared, the booking's current day is kept. A null slot sends a
        // null time, and a missing kind keeps the stored kind.
        if (Guard.Run(() => BookingService.Update(id, EditProvider.Id, EditDay ?? Selected.Booking.Day,
            EditSlot?.Time, EditKind?.Value ?? Selected.Booking.Kind, Num.Parse(EditFee), EditService, EditNotes)))
        {
            Day = EditDay ?? Day; // الجدول بيروح لليوم اللي الحجز اتنقل ليه
            Refresh(id);
        }
    }

    /// <summary>
    /// The row is re-read to get the current phone. The link is built from that phone and
    /// BookingService.MessageText, then opened with UseShellExecute, so the system's default
    /// handler for the link opens it.
    /// </summary>
    [RelayCommand]
    private void WhatsApp()
    {
        if (Selected == null) return;
        var r = BookingService.Get(Selected.Booking.Id);
        var link = string.IsNullOrWhiteSpace(r.CustomerPhone) ? null
            : DailySummary.WhatsAppLink(r.CustomerPhone, BookingService.MessageText(r));
        if (link == null) { Dialogs.Error(L.T("العميل مالوش رقم موبايل")); return; }
        Guard.Run(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }));
    }

    /// <summary>
    /// OpenPatientFile selects the patient, which in medical mode already starts a blank visit.
    /// This method then overrides that blank visit. It selects the visit already tied to this
    /// booking, looked up in the Visits list the selection loaded, or it starts a new visit linked
    /// to the booking.
    /// </summary>
    [RelayCommand]
    private void OpenPatient()
    {
        if (Selected == null) return;
        var b = Selected.Booking;
        OpenPatientFile(b.CustomerId);
        if (MedicalAllowed && BookingService.VisitOfBooking(b.Id) is { } v)
            SelectedVisit = Visits.FirstOrDefault(x => x.Id == v.Id);
        else if (MedicalAllowed) StartVisit(b.Id);
    }

    /// <summary>فتح ملف مريض بالـ Id (من الجدول أو من فاتورة). بيظبط التبويب والاختيار.</summary>
    private void OpenPatientFile(int customerId)
    {
        // Clearing the search reruns SearchPatients through its hook when the text changes. If the
        // patient is still not listed, the method searches again explicitly.
        PatientSearch = "";
        var row = Patients.FirstOrDefault(p => p.Customer.Id == customerId);
        if (row == null) { SearchPatients(); row = Patients.FirstOrDefault(p => p.Customer.Id == customerId); }
        SelectedPatient = row;
        TabIndex = 1;
    }

    #endregion

    #region المرضى — أحداث

    partial void OnPatientSearchChanged(string value) => SearchPatients();

    /// <summary>
    /// After the list is rebuilt, the same patient is selected again by id. If that patient is
    /// filtered out, the previous SelectedPatient object stays selected, so the open file does not
    /// close while the user types a search.
    /// </summary>
    private void SearchPatients()
    {
        var keep = SelectedPatient?.Customer.Id;
        Patients.Clear();
        foreach (var p in BookingService.Patients(PatientSearch)) Patients.Add(p);
        if (keep is int id) SelectedPatient = Patients.FirstOrDefault(p => p.Customer.Id == id) ?? SelectedPatient;
    }

    /// <summary>
    /// The dependent lists are cleared first, so a null selection leaves an empty file. Outside
    /// medical mode, only the bookings and a name and phone line are shown.
    /// </summary>
    partial void OnSelectedPatientChanged(PatientRow? value)
    {
        Visits.Clear();
        PatientBookings.Clear();
        PatientInfo = "";
        OnPropertyChanged(nameof(HasPatient));
        if (value == null) return;

        var cid = value.Customer.Id;
        foreach (var b in BookingService.OfCustomer(cid)) PatientBookings.Add(b);

        if (!MedicalAllowed) { PatientInfo = value.Customer.Name + " — " + value.Customer.Phone; return; }

        var pr = BookingService.Profile(cid);
        BirthDate = pr.BirthDate;
        // AgeYears is cleared because the loaded BirthDate already carries the age; the field is
        // only an alternative input for SaveProfile.
        AgeYears = "";
        Gender = Genders.FirstOrDefault(g => g.Value == (pr.Gender ?? "")) ?? Genders[0];
        BloodType = pr.BloodType ?? "";
        Allergies = pr.Allergies ?? "";
        Chronic = pr.Chronic ?? "";
        Medications = pr.Medications ?? "";
        ProfileNotes = pr.Notes ?? "";
        UpdatePatientInfo(pr);
        foreach (var v in BookingService.Visits(cid)) Visits.Add(v);
        // Each newly selected patient starts on a blank visit form.
        StartVisit();
    }

    /// <summary>
    /// Builds one header line joined with " — " from name, age (skipped when Age returns ""),
    /// gender and blood type. Allergy, chronic-disease and regular-medication lines follow only
    /// when non-blank. Any gender value other than "m" is shown as female.
    /// </summary>
    private void UpdatePatientInfo(PatientProfile pr)
    {
        if (SelectedPatient == null) return;
        var lines = new List<string> { SelectedPatient.Customer.Name };
        var age = BookingService.Age(pr.BirthDate);
        if (age != "") lines.Add(age);
        if (pr.Gender != null) lines.Add(pr.Gender == "m" ? L.T("ذكر") : L.T("أنثى"));
        if (pr.BloodType != null) lines.Add(L.T("فصيلة الدم") + " " + pr.BloodType);
        var info = string.Join(" — ", lines);
        if (!string.IsNullOrWhiteSpace(pr.Allergies)) info += "\n⚠ " + L.T("حساسية:") + " " + pr.Allergies;
        if (!string.IsNullOrWhiteSpace(pr.Chronic)) info += "\n" + L.T("أمراض مزمنة:") + " " + pr.Chronic;
        if (!string.IsNullOrWhiteSpace(pr.Medications)) info += "\n" + L.T("أدوية مستمرة:") + " " + pr.Medications;
        PatientInfo = info;
    }

    [RelayCommand]
    private void SaveProfile()
    {
        if (SelectedPatient == null) return;
        var birth = BirthDate;
        // A typed age overrides the picked birth date. For example, 40 gives today's date minus 40
        // years. Values outside 0 to 130 are rejected before anything is saved.
        if (!string.IsNullOrWhiteSpace(AgeYears))
        {
            var age = (int)Num.Parse(AgeYears);
            if (age < 0 || age > 130) { Dialogs.Error(L.T("السن غير صحيح")); return; }
            birth = DateTime.Today.AddYears(-age); // اللي يدخل السن بس بدون تاريخ
        }
        var pr = new PatientProfile
        {
            CustomerId = SelectedPatient.Customer.Id, BirthDate = birth, Gender = Gender?.Value, BloodType = BloodType,
            Allergies = Allergies, Chronic = Chronic, Medications = Medications, Notes = ProfileNotes,
        };
        if (!Guard.Run(() => BookingService.SaveProfile(pr))) return;
        BirthDate = birth;
        AgeYears = "";
        // The profile is re-read after saving, so the header shows what was stored.
        UpdatePatientInfo(BookingService.Profile(pr.CustomerId));
        Dialogs.Info(L.T("تم حفظ ملف المريض"));
    }

    #endregion

    #region الكشف والروشتة — أحداث وأوامر

    /// <summary>
    /// A null value is ignored, so StartVisit can clear the selection without this hook wiping the
    /// fields it resets itself.
    /// </summary>
    partial void OnSelectedVisitChanged(Visit? value)
    {
        if (value == null) return;
        LoadVisit(value);
    }

    private void LoadVisit(Visit v)
    {
        VisitId = v.Id;
        VisitBookingId = v.BookingId;
        VisitTitle = L.F("كشف {0:yyyy/MM/dd HH:mm} — {1}", v.VisitAt, v.ProviderName);
        Complaint = v.Complaint ?? "";
        // Vital keys missing from the stored visit show as empty text.
        var vit = BookingService.VitalsOf(v);
        VBp = vit.GetValueOrDefault("bp", ""); VPulse = vit.GetValueOrDefault("pulse", ""); VTemp = vit.GetValueOrDefault("temp", "");
        VWeight = vit.GetValueOrDefault("weight", ""); VHeight = vit.GetValueOrDefault("height", ""); VSugar = vit.GetValueOrDefault("sugar", ""); VSpo2 = vit.GetValueOrDefault("spo2", "");
        Examination = v.Examination ?? ""; Diagnosis = v.Diagnosis ?? ""; Tests = v.Tests ?? ""; Advice = v.Advice ?? "";
        FollowupDate = v.FollowupDate;
        Rx.Clear();
        foreach (var r in BookingService.RxOf(v.Id)) Rx.Add(RxEdit.From(r));
        // The prescription grid always gets at least one line, even for a visit with no items.
        if (Rx.Count == 0) Rx.Add(new RxEdit());
        OnPropertyChanged(nameof(VisitHasBooking));
    }

    /// <summary>
    /// Resets the visit editor to an unsaved visit with VisitId 0. bookingId links the visit to a
    /// booking when it is opened from the schedule.
    /// </summary>
    private void StartVisit(int? bookingId = null)
    {
        SelectedVisit = null;
        VisitId = 0;
        VisitBookingId = bookingId;
        VisitTitle = bookingId != null ? L.T("كشف جديد — من الحجز") : L.T("كشف جديد");
        Complaint = VBp = VPulse = VTemp = VWeight = VHeight = VSugar = VSpo2 = "";
        Examination = Diagnosis = Tests = Advice = "";
        FollowupDate = null;
        Rx.Clear();
        Rx.Add(new RxEdit());
        OnPropertyChanged(nameof(VisitHasBooking));
    }

    [RelayCommand] private void NewVisit() => StartVisit();

    [RelayCommand] private void AddRx() => Rx.Add(new RxEdit());

    [RelayCommand]
    private void RemoveRx(RxEdit? r)
    {
        if (r == null) return;
        Rx.Remove(r);
        // Removing the last line puts a blank one back, so the grid never ends up empty.
        if (Rx.Count == 0) Rx.Add(new RxEdit());
    }

    [RelayCommand]
    private void RepeatLastRx()
    {
        if (SelectedPatient == null) return;
        // The current VisitId is passed along with the customer. When LastRx returns nothing, the
        // user is told and the grid is left as it is.
        var last = BookingService.LastRx(SelectedPatient.Customer.Id, VisitId);
        if (last.Count == 0) { Dialogs.Info(L.T("مفيش روشتة سابقة")); return; }
        // Only lines with no drug are removed before appending, so lines already filled in are
        // kept and the repeated items follow them.
        foreach (var r in Rx.Where(x => string.IsNullOrWhiteSpace(x.Drug)).ToList()) Rx.Remove(r);
        foreach (var r in last) Rx.Add(RxEdit.From(r));
    }

    /// <summary>
    /// Returns null when no patient is selected or Guard.Run reports failure. finish is passed
    /// straight to SaveVisit, which is the only difference between SaveVisit and FinishVisit.
    /// </summary>
    private Visit? DoSaveVisit(bool finish)
    {
        if (SelectedPatient == null) return null;
        var input = new Visit
        {
            Id = VisitId, CustomerId = SelectedPatient.Customer.Id, BookingId = VisitBookingId,
            Complaint = Complaint, Examination = Examination, Diagnosis = Diagnosis, Tests = Tests,
            Advice = Advice, FollowupDate = FollowupDate,
        };
        var vit = new Dictionary<string, string>
        {
            ["bp"] = VBp, ["pulse"] = VPulse, ["temp"] = VTemp, ["weight"] = VWeight,
            ["height"] = VHeight, ["sugar"] = VSugar, ["spo2"] = VSpo2,
        };
        Visit? saved = null;
        if (!Guard.Run(() => saved = BookingService.SaveVisit(input, vit, Rx.Select(r => r.ToItem()).ToList(), finish)))
            return null;
        var cid = SelectedPatient.Customer.Id;
        Visits.Clear();
        // The visit list is reloaded and the saved visit is selected, so the editor shows what was
        // stored and VisitId takes the new id.
        foreach (var v in BookingService.Visits(cid)) Visits.Add(v);
        SelectedVisit = Visits.FirstOrDefault(v => v.Id == saved!.Id);
        // Drug names are reloaded so the suggestions include names from the saved prescription,
        // and Refresh reloads the schedule rows.
        DrugNames = BookingService.DrugNames();
        OnPropertyChanged(nameof(DrugNames));
        Refresh();
        return saved;
    }

    [RelayCommand]
    private void SaveVisit()
    {
        if (DoSaveVisit(false) != null) Dialogs.Info(L.T("تم حفظ الكشف"));
    }

    [RelayCommand]
    private void FinishVisit()
    {
        if (DoSaveVisit(true) != null) Dialogs.Info(L.T("تم حفظ الكشف"));
    }

    [RelayCommand]
    private void SaveAndPrint()
    {
        if (DoSaveVisit(false) is { } v) PrintVisit(v.Id); // الطباعة من المسترجع من الداتابيز مش من اللي في الشاشة
    }

    [RelayCommand] private void PrintRx()
    {
        if (VisitId > 0) PrintVisit(VisitId); // الطباعة من المسترجع من الداتابيز مش من اللي في الشاشة
    }

    private void PrintVisit(int visitId)
    {
        var v = BookingService.GetVisit(visitId);          // من الداتابيز، مش من الشاشة
        var pr = BookingService.Profile(v.CustomerId);
        // A customer missing from Customers falls back to the selected patient's name.
        var name = Customers.FirstOrDefault(c => c.Id == v.CustomerId)?.Name ?? SelectedPatient?.Customer.Name ?? "";
        // The provider is looked up in AllProviders and stays null when the visit has no provider
        // id. Age is computed at the visit time, not at today's date.
        var prov = v.ProviderId is int pid ? AllProviders.FirstOrDefault(p => p.Id == pid) : null;
        Guard.Run(() => PrintService.PrintPrescription(v, BookingService.RxOf(v.Id), name,
            BookingService.Age(pr.BirthDate, v.VisitAt), prov));
    }

    /// <summary>
    /// Prefills the new-booking form for a follow-up. Setting NewCustomer, NewProvider and NewDay
    /// each reloads the slots through their hooks. The provider comes from the stored visit and
    /// otherwise stays as it was. The day is the follow-up date when one is set, else today.
    /// </summary>
    [RelayCommand]
    private void BookFollowup()
    {
        if (SelectedPatient == null) return;
        var v = VisitId > 0 ? BookingService.GetVisit(VisitId) : null;   // المعاد من اللي في الداتابيز
        NewCustomer = Customers.FirstOrDefault(c => c.Id == SelectedPatient.Customer.Id);
        if (v?.ProviderId is int pid) NewProvider = Providers.FirstOrDefault(p => p.Id == pid) ?? NewProvider;
        NewDay = FollowupDate ?? DateTime.Today;
        NewKind = Kinds.First(k => k.Value == "followup");
        TabIndex = 0;
    }

    #endregion

    #region الأطباء والإعدادات — أوامر

    /// <summary>
    /// A null value is ignored because ClearProvider sets null and then resets the fields itself.
    /// The day checkboxes are set from the provider's stored days.
    /// </summary>
    partial void OnSelectedProviderChanged(BookingProvider? value)
    {
        if (value == null) return;
        PName = value.Name; PTitle = value.Title ?? "";
        PFee = value.Fee.ToString("0.##"); PFollowupFee = value.FollowupFee.ToString("0.##"); PFollowupDays = value.FollowupDays.ToString();
        PSlot = value.SlotMinutes.ToString(); PStart = value.StartTime; PEnd = value.EndTime;
        PMax = value.MaxPerDay.ToString(); PSort = value.SortOrder.ToString(); PActive = value.IsActive;
        var days = BookingService.DaysOf(value).ToHashSet();
        foreach (var d in ProviderDays) d.IsChecked = days.Contains(d.Day);
    }

    /// <summary>
    /// Setting SelectedProvider to null makes a following SaveProvider send Id 0.
    /// </summary>
    [RelayCommand] private void ClearProvider()
    {
        SelectedProvider = null;
        PName = PTitle = PFee = PFollowupFee = ""; PFollowupDays = "14";
        PSlot = "15"; PStart = "10:00"; PEnd = "18:00"; PMax = PSort = "0"; PActive = true;
        foreach (var d in ProviderDays) d.IsChecked = d.Day != 5; // الجمعة إجازة افتراضياً
    }

    [RelayCommand]
    private void SaveProvider()
    {
        var input = new BookingProvider
        {
            Id = SelectedProvider?.Id ?? 0, Name = PName, Title = PTitle,
            Fee = Num.Parse(PFee), FollowupFee = Num.Parse(PFollowupFee), FollowupDays = (int)Num.Parse(PFollowupDays),
            SlotMinutes = (int)Num.Parse(PSlot), StartTime = PStart, EndTime = PEnd,
            MaxPerDay = (int)Num.Parse(PMax), SortOrder = (int)Num.Parse(PSort), IsActive = PActive,
            Days = string.Join(",", ProviderDays.Where(d => d.IsChecked).Select(d => d.Day)),
        };
        BookingProvider? saved = null;
        if (!Guard.Run(() => saved = BookingService.SaveProvider(input))) return;
        // The lists are reloaded, the saved provider is selected again by id, and the schedule and
        // new-booking slots are rebuilt so new hours or days show at once.
        LoadProviders();
        SelectedProvider = AllProviders.FirstOrDefault(p => p.Id == saved!.Id);
        Refresh();
        LoadNewSlots();
        Dialogs.Info(L.T("تم الحفظ"));
    }

    /// <summary>
    /// The filter list starts with an entry of Id 0 that Refresh treats as all providers. The
    /// filter and new-booking provider are restored by id after the reload. A new-booking provider
    /// is chosen automatically only when exactly one provider is listed.
    /// </summary>
    private void LoadProviders()
    {
        var keepF = FilterProvider?.Id;
        var keepN = NewProvider?.Id;
        Providers.Clear();
        ProviderFilter.Clear();
        AllProviders.Clear();
        ProviderFilter.Add(new BookingProvider { Id = 0, Name = L.T("الكل") });
        foreach (var p in BookingService.Providers(true)) { Providers.Add(p); ProviderFilter.Add(p); }
        foreach (var p in BookingService.Providers(false)) AllProviders.Add(p);
        FilterProvider = ProviderFilter.FirstOrDefault(p => p.Id == keepF) ?? ProviderFilter[0];
        NewProvider = Providers.FirstOrDefault(p => p.Id == keepN) ?? (Providers.Count == 1 ? Providers[0] : null);
    }

    [RelayCommand]
    private void SaveSettings()
    {
        // Only admins can save settings. The footer is trimmed before it is stored.
        if (!Session.IsAdmin) return;
        AppSettings.BookingMedical = MedicalSetting;
        AppSettings.BookingRxFooter = RxFooter.Trim();
        // الشاشة بتتبني وقت فتحها — لازم تتفتح تاني عشان الوضع الجديد يظهر
        Dialogs.Info(L.T("تم حفظ الإعدادات — افتح الشاشة تاني عشان التغيير يظهر"));
    }

    #endregion
}
