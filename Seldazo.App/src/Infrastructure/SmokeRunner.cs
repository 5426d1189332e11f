/*
 * Runs the application through a scripted, unattended pass and records the result as a log file
 * plus screenshots. It points the database at a fresh temporary folder, seeds a company and demo
 * records for every module, then opens the main window. It saves a PNG of each page, tab, dialog
 * and printed document into the output folder. Progress, failures, binding warnings and
 * intercepted dialog messages are appended to smoke.log in that folder, so the run can be judged
 * from the log and the images alone. Most stages sit in their own try block, so one failure is
 * logged and the next stage still runs. Environment variables choose the market, language,
 * business type, theme, window size and the optional stages, and Pump, Pause, Save and RenderDoc
 * keep the dispatcher turning and turn visuals into bitmaps.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ClosedXML.Excel;
using Seldazo.App.ViewModels;
using Seldazo.App.Views;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;
using L = Seldazo.Core.Localization.L;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Headless check mode: seeds data, renders every page to PNG, then exits.
/// </summary>
internal static class SmokeRunner
{
    /// <summary>
    /// Runs on the UI thread with Application.Current set, since it creates windows and pumps
    /// Application.Current.Dispatcher directly. On its normal paths it ends the process with
    /// Environment.Exit(0) rather than returning.
    /// </summary>
    public static void Run(string outDir)
    {
        // CreateDirectory does nothing when the folder already exists, so an existing output
        // folder is reused and PNGs with the same names are overwritten.
        Directory.CreateDirectory(outDir);
        var log = Path.Combine(outDir, "smoke.log");
        // Truncates the log, so lines from an earlier run into the same folder do not mix with
        // this run's lines.
        File.WriteAllText(log, "");
        // Every message handed to Dialogs.Interceptor is appended with a DIALOG prefix, so
        // messages meant for the user still leave a trace in an unattended run.
        Dialogs.Interceptor = m => File.AppendAllText(log, "DIALOG: " + m + Environment.NewLine);
        PrintService.Suppress = true;
        Application.Current.DispatcherUnhandledException += (_, e) =>
        {
            File.AppendAllText(log, "UNHANDLED: " + e.Exception?.ToString() + Environment.NewLine);
            // Marking the exception handled keeps the dispatcher running, so a crash inside one
            // page is logged with its stack trace and the remaining screenshots are still taken.
            e.Handled = true;
        };
        // Every binding/validation error goes to the log.
        System.Diagnostics.PresentationTraceSources.Refresh();
        // Refresh reloads the WPF trace sources. The listener added next routes the binding
        // source's output through FileTraceListener, and the Warning level lets binding warnings
        // and errors through.
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners
            .Add(new FileTraceListener(s => File.AppendAllText(log, s + Environment.NewLine)));
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level =
            System.Diagnostics.SourceLevels.Warning;

        // Each run gets its own folder, named by a GUID in "N" format (32 hex digits, no dashes),
        // so it starts from an empty database. UseDataFolder comes before Initialize so the
        // database is created in that folder.
        var dataDir = Path.Combine(Path.GetTempPath(), "SeldazoSmoke", Guid.NewGuid().ToString("N"));
        Db.UseDataFolder(dataDir);
        Db.Initialize();
        AppSettings.Load();

        // Market, language and business type come from environment variables.
        var market = Environment.GetEnvironmentVariable("SELDAZO_SMOKE_MARKET") ?? "EG";
        // Language defaults to "ar" when the variable is unset. SetLanguage runs before any demo
        // name is chosen, because every name below branches on L.IsEnglish.
        var langName = Environment.GetEnvironmentVariable("SELDAZO_SMOKE_LANG") ?? "ar";
        // TryParse ignores case, so "pharmacy" matches Pharmacy. An unset variable (null) or an
        // unknown name fails the parse, and the business type falls back to Supermarket.
        var biz = Enum.TryParse<BusinessType>(
            Environment.GetEnvironmentVariable("SELDAZO_SMOKE_BIZ"), true, out var b)
            ? b : BusinessType.Supermarket;
        L.SetLanguage(langName);

        // Chooses the demo company name by business type in the active language. Any type not
        // listed takes the last, generic arm.
        var company = biz switch
        {
            BusinessType.Pharmacy => L.IsEnglish ? "Al Shifa Pharmacy" : "صيدلية الشفاء",
            BusinessType.Restaurant => L.IsEnglish ? "Al Sultan Restaurant" : "مطعم السلطان",
            BusinessType.Supermarket => L.IsEnglish ? "Al Baraka Market" : "ماركت البركة",
            _ => L.IsEnglish ? "Al Nour Store" : "محلات النور",
        };
        // The admin user name and password seeded here must match the ones AuthService.Login uses
        // a few lines below.
        SeedService.CreateInitialData(company,
            L.IsEnglish ? "Shop Manager" : "مدير المحل", "admin", "1234", biz, market, 12);
        SeedService.LocalizeDefaultNames();
        // Settings are read again once seeding has written its data, so values used from here on
        // come from the seeded database.
        AppSettings.Load();

        AuthService.Login("admin", "1234");

        // An optional "colour,ink" theme.
        var theme = Environment.GetEnvironmentVariable("SELDAZO_SMOKE_THEME");
        if (!string.IsNullOrEmpty(theme))
        {
            // The value is used only when it splits into exactly two parts. For example
            // "#0F766E,#FFFFFF" gives colour and ink, while one part or three parts leave the
            // theme untouched.
            var c = theme.Split(',');
            if (c.Length == 2)
            {
                AppSettings.AppColor = c[0];
                AppSettings.AppInk = c[1];
                AppTheme.Apply();
            }
        }

        // One try covers every seed step below. The first exception skips the rest of the seeding
        // and is logged as SEED FAIL, and the run goes on to the screenshots with whatever was
        // seeded by then.
        try
        {
            // A capital movement on the cash account.
            var cashAccount = AccountService.Default(PaymentMethod.Cash)!.Value;
            AccountService.CashMove(cashAccount, false, 20000m, L.IsEnglish ? "Capital" : "رأس مال");

            DemoDataService.Seed();
            // Picture seeding is opt-in. With SELDAZO_SMOKE_IMAGES unset or set to anything but
            // "1", products keep no image.
            if (Environment.GetEnvironmentVariable("SELDAZO_SMOKE_IMAGES") == "1")
                SeedImages(outDir);

            // Instalment providers outside the default market; restaurant fees.
            var fees = market != "EG";
            AppSettings.TabbyEnabled = fees;
            AppSettings.TamaraEnabled = fees;
            if (biz == BusinessType.Restaurant)
            {
                AppSettings.ServicePercent = 12m;
                AppSettings.DeliveryFees = "15, 20, 25, 30";
            }

            // Shifts on, with one open shift.
            ShiftService.Enabled = true;
            // With shifts enabled, one shift is opened with 500 so shift-dependent screens have an
            // open shift to show.
            Shifts.Open(500m, null, L.IsEnglish ? "Morning shift" : "وردية الصبح");

            // Journal posting on, with the last month generated.
            AccountingService.Enabled = true;
            // Covers the 30 days ending today. It runs after the demo data and the capital
            // movement exist, so those records are present when entries are generated.
            AccountingService.GenerateAuto(DateTime.Today.AddDays(-30), DateTime.Today);

            // Every module on, then a little data in each so the screens have
            // something to show.
            Modules.Optical = Modules.Rentals = Modules.Bookings =
                Modules.Assets = Modules.Hr = Modules.Repairs = Modules.Bi =
                Modules.Procurement = Modules.Installments = Modules.Loyalty = Modules.Recipes = true;
            // The first employee is tied to the logged-in session user and carries a commission
            // percentage. It is the employee used for the punch, the bonus and advance moves, and
            // the payroll build below.
            var emp1 = HrService.SaveEmployee(new Employee
            {
                Name = L.IsEnglish ? "Ahmed Saeed" : "أحمد سعيد", JobTitle = L.IsEnglish ? "Cashier" : "كاشير",
                BasicSalary = 4000m, Allowances = 500m, Insurance = 150m,
                UserId = Core.Security.Session.UserId, CommissionPct = 1m
            });
            HrService.SaveEmployee(new Employee
            {
                Name = L.IsEnglish ? "Mona Adel" : "منى عادل", JobTitle = L.IsEnglish ? "Accountant" : "محاسبة",
                BasicSalary = 5500m
            });
            HrService.Punch(emp1.Id, "pos");
            HrService.AddMove(emp1.Id, "bonus", 300m, DateTime.Today);
            HrService.AddMove(emp1.Id, "advance", 500m, DateTime.Today);
            // Payroll is built for the current month, keyed by a "yyyy-MM" string, after the
            // punch, bonus and advance have been recorded.
            HrService.Build(DateTime.Today.ToString("yyyy-MM"));

            // Default returns a nullable account, and it is passed to the first asset only. The
            // fridge is saved with it, while the laptop is saved without an account argument.
            var cash = AccountService.Default(Core.Entities.PaymentMethod.Cash);
            AssetService.Save(new FixedAsset
            {
                Name = L.IsEnglish ? "Display fridge" : "ثلاجة عرض", Category = "equipment",
                PurchaseDate = DateTime.Today.AddMonths(-4), Cost = 24000m, LifeMonths = 60,
                Custodian = L.IsEnglish ? "Ahmed" : "أحمد", Location = L.IsEnglish ? "Hall" : "الصالة"
            }, cash);
            AssetService.Save(new FixedAsset
            {
                Name = L.IsEnglish ? "Cashier laptop" : "لابتوب الكاشير", Category = "computers",
                PurchaseDate = DateTime.Today.AddMonths(-2), Cost = 18000m, LifeMonths = 36
            });
            // One month already depreciated.
            AssetService.Depreciate(DateTime.Today.AddMonths(-1));

            // Repairs — one priced order with a part, ready for pickup, and one overdue.
            var repair = RepairService.Create(new RepairService.NewRepair
            {
                CustomerName = L.IsEnglish ? "Mohamed Hassan" : "محمد حسن",
                CustomerPhone = "01099998888",
                DeviceType = L.IsEnglish ? "Mobile" : "موبايل", Brand = "iPhone", Model = "13",
                Serial = "359876543210987",
                Problem = L.IsEnglish ? "Battery drains fast" : "البطارية بتفصل بسرعة",
                Accessories = L.IsEnglish ? "Case + charger" : "جراب + شاحن",
                Estimate = 1500m, Deposit = 300m, DueDate = DateTime.Today.AddDays(2)
            });
            // Create returns only a handle, so the full order is read back to set diagnosis and
            // labour. Update writes it back before the part and status changes.
            var order = RepairService.Get(repair.Id).Order;
            order.Diagnosis = L.IsEnglish ? "Battery replacement" : "البطارية محتاجة تغيير";
            order.Labor = 200m;
            RepairService.Update(order);
            // The first active product, if any, becomes a single repair part. With no active
            // products the order keeps no part, and the repairs screen later shows an empty parts
            // list.
            var part = Seldazo.Core.Services.RecipeService.ActiveProducts(true).FirstOrDefault();
            if (part != null) RepairService.AddPart(repair.Id, part.Id, 1);
            // "ready" is the status the repairs-screen section further down looks for when it
            // picks a row to select.
            RepairService.SetStatus(repair.Id, "ready");
            // This second order is due yesterday and never moves on, so it is the overdue one.
            RepairService.Create(new RepairService.NewRepair
            {
                CustomerName = L.IsEnglish ? "Sara Ali" : "سارة علي",
                CustomerPhone = "01277776666",
                DeviceType = L.IsEnglish ? "Laptop" : "لابتوب", Brand = "Dell",
                Problem = L.IsEnglish ? "Does not turn on" : "مش بيفتح",
                DueDate = DateTime.Today.AddDays(-1)
            });
            // Builds the printed repair receipt from the re-read order and its parts, so the
            // layout is exercised with a real part line.
            PrintService.BuildRepairReceipt(RepairService.Get(repair.Id), RepairService.PartsOf(repair.Id));

            // Clinic — a provider, a day of bookings, a visit with a
            // prescription, and the printed prescription.
            var provider = BookingService.SaveProvider(new BookingProvider
            {
                Name = L.IsEnglish ? "Dr. Ahmed Samy" : "د. أحمد سامي", Title = L.IsEnglish ? "Internal medicine consultant" : "استشاري الباطنة والقلب",
                Fee = 350m, FollowupFee = 150m, FollowupDays = 14,
                SlotMinutes = 0, Days = "0,1,2,3,4,5,6", StartTime = "00:00", EndTime = "23:59"
            });
            // The provider has SlotMinutes 0, every day 0 to 6 and hours 00:00 to 23:59, so
            // bookings made at whatever time the run happens fit its schedule. This first booking
            // has arrived and paid 350, equal to the provider's Fee.
            var bk1 = BookingService.Create(new BookingService.NewBooking
            {
                CustomerName = L.IsEnglish ? "Mona Hassan" : "منى حسن", CustomerPhone = "01011112222",
                ProviderId = provider.Id, Arrived = true, Paid = 350m
            });
            // The second booking has arrived but carries no payment. Its queue number is logged
            // below.
            var bk2 = BookingService.Create(new BookingService.NewBooking
            {
                CustomerName = L.IsEnglish ? "Karim Adel" : "كريم عادل", CustomerPhone = "01033334444",
                ProviderId = provider.Id, Arrived = true
            });
            // The third booking has not arrived, so the day's list has a row in a third state next
            // to the two arrivals.
            BookingService.Create(new BookingService.NewBooking
            {
                CustomerName = L.IsEnglish ? "Sayed Ali" : "سيد علي", CustomerPhone = "01055556666",
                ProviderId = provider.Id
            });
            // A patient profile, so the patient record shows more than a visit list.
            BookingService.SaveProfile(new PatientProfile
            {
                CustomerId = bk1.CustomerId, BirthDate = DateTime.Today.AddYears(-34), Gender = "f",
                BloodType = "O+", Allergies = L.IsEnglish ? "Penicillin" : "البنسلين"
            });
            // SaveVisit takes the visit, a dictionary of readings keyed by short codes, and the
            // prescription lines. The Id of the returned visit is what RxOf reads the lines back
            // by.
            var visit = BookingService.SaveVisit(new Visit
            {
                CustomerId = bk1.CustomerId, BookingId = bk1.Id,
                Complaint = L.IsEnglish ? "Fever and cough" : "سخونية وكحة",
                Diagnosis = L.IsEnglish ? "Pharyngitis" : "التهاب حلق"
            }, new Dictionary<string, string> { ["temp"] = "38.4", ["bp"] = "120/80" },
                new[]
                {
                    new RxItem { Drug = "Augmentin 1g", Dose = L.IsEnglish ? "Tablet" : "قرص",
                        Frequency = L.IsEnglish ? "Every 12 hours" : "كل 12 ساعة",
                        Duration = L.IsEnglish ? "7 days" : "7 أيام", Notes = L.IsEnglish ? "After meals" : "بعد الأكل" },
                    new RxItem { Drug = "Panadol Extra", Dose = L.IsEnglish ? "Tablet" : "قرص",
                        Frequency = L.IsEnglish ? "When needed" : "عند اللزوم" },
                });
            // Age is worked out from a birth date 34 years before today, the same date saved in
            // the patient profile above.
            var rxDoc = PrintService.BuildPrescription(visit, BookingService.RxOf(visit.Id),
                L.IsEnglish ? "Mona Hassan" : "منى حسن",
                BookingService.Age(DateTime.Today.AddYears(-34)), provider);
            // Reads the clinic data back through the services for one log line: today's booking
            // count, bk1's status text and paid amount, the stored prescription lines, the printed
            // document's block count and bk2's queue number.
            File.AppendAllText(log, $"bookings: {BookingService.Day(DateTime.Today).Count} today, bk1 {BookingService.Get(bk1.Id).StatusText} paid {BookingService.Get(bk1.Id).Booking.Paid:0.##}, rx items {BookingService.RxOf(visit.Id).Count}, rx blocks {rxDoc.Blocks.Count}, bk2 queue {bk2.QueueNo}" + Environment.NewLine);

            // Rentals — a monthly apartment under contract, a daily car,
            // a maintenance job with a cost, and the printed contract.
            var apartment = RentalService.SaveUnit(new RentUnit
            {
                Name = L.IsEnglish ? "Flat 3 — 2nd floor" : "شقة 3 — الدور التاني", Code = "A-3",
                Kind = "apartment", Location = L.IsEnglish ? "Al Nour building" : "عمارة النور",
                Rate = 5000m, RatePeriod = "month", Deposit = 10000m
            });
            RentalService.SaveUnit(new RentUnit
            {
                Name = L.IsEnglish ? "Toyota Corolla" : "تويوتا كورولا", Kind = "car",
                Rate = 800m, RatePeriod = "day", Deposit = 3000m
            });
            // The contract runs 12 periods on the unit's monthly rate of 5000. The full 10000
            // deposit and one period's rent of 5000 are paid at signing.
            var rent = RentalService.Create(new RentalService.NewContract
            {
                UnitId = apartment.Id, CustomerName = L.IsEnglish ? "Ahmed Ali" : "أحمد علي",
                CustomerPhone = "01011113333", NationalId = "29001011234567",
                Count = 12, DepositPaid = 10000m, FirstPaid = 5000m,
                CheckinNotes = L.IsEnglish ? "Meter 4520 — 3 keys" : "عداد 4520 — 3 مفاتيح"
            });
            // The maintenance job is saved first so its Id can carry the 600 plumbing cost, paid
            // in cash.
            var maint = RentalService.SaveMaint(new RentMaint
            {
                UnitId = apartment.Id, Title = L.IsEnglish ? "Water leak in the bathroom" : "تسريب مياه في الحمام", Priority = "urgent"
            });
            RentalService.AddCost(apartment.Id, maint.Id, 600m, DateTime.Today,
                L.IsEnglish ? "Plumber" : "سباك", PaymentMethod.Cash);
            var contractDoc = PrintService.BuildRentContract(
                RentalService.ContractRow(rent.Id), apartment, "29001011234567",
                RentalService.Bills(rent.Id));
            // Reads back the unit count, the contract's bills, the deposit held, the unit's
            // status, the open maintenance jobs and the contract document's block count. The unit
            // status is what the rentals screen later filters on as "rented".
            File.AppendAllText(log, $"rentals: units {RentalService.Units().Count}, bills {RentalService.Bills(rent.Id).Count}, held {RentalService.Contract(rent.Id).DepositHeld:0.##}, unit {RentalService.Unit(apartment.Id).Status}, maint {RentalService.MaintList("open").Count}, contract blocks {contractDoc.Blocks.Count}" + Environment.NewLine);

            // One offer and one coupon, so the promotions screen has rows.
            PromoService.SaveOffer(new Offer
            {
                Name = L.IsEnglish ? "Happy hour" : "خصم الساعة", Kind = "percent", Percent = 10m
            });
            PromoService.SaveCoupon(new Coupon { Code = "WELCOME10", Type = 0, Value = 10m });
            // An untracked product made from two stocked ones.
            {
                // A recipe is saved only when there is an untracked active product and at least
                // two tracked ones. It uses 1 of the first tracked product and 0.5 of the second.
                var active = Seldazo.Core.Services.RecipeService.ActiveProducts(false);
                var untracked = active.FirstOrDefault(p => !p.TrackStock);
                if (untracked != null)
                {
                    var tracked = active.Where(p => p.TrackStock).Take(2).ToList();
                    if (tracked.Count == 2)
                        Seldazo.Core.Services.RecipeService.Save(untracked.Id,
                            new[] { (tracked[0].Id, 1m), (tracked[1].Id, 0.5m) });
                }
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "SEED FAIL: " + ex + Environment.NewLine); }
        // Sits outside the seeding try, so the backup is attempted even after a seed failure.
        Seldazo.Core.Services.BackupService.AutoBackup("manual");
        File.AppendAllText(log, $"seeded — {biz} — language {L.Language}" + Environment.NewLine);

        // The printable receipt for a demo sale, at each paper size.
        try
        {
            // Only the 50 newest invoices are searched. First throws when none of them is a sale,
            // which skips every receipt render and is logged as RECEIPT FAIL.
            var saleInvoices = SalesService.GetRecent(50);
            var sale = saleInvoices.First(i => i.Type == InvoiceType.Sale);
            // All three sizes are built from the same sale. 1000 is the page height for the roll
            // receipts and 1123 for A4, which is 297 mm at 96 dpi (297 / 25.4 × 96 ≈ 1122.5).
            RenderInvoice(SalesService.GetInvoice(sale.Id), "80mm", 1000, Path.Combine(outDir, "00r-receipt-80.png"));
            RenderInvoice(SalesService.GetInvoice(sale.Id), "58mm", 1000, Path.Combine(outDir, "00r-receipt-58.png"));
            RenderInvoice(SalesService.GetInvoice(sale.Id), "A4", 1123, Path.Combine(outDir, "00r-a4.png"));
            // One purchase invoice, to render the supplier-side document.
            var purchase = saleInvoices.FirstOrDefault(i => i.Type == InvoiceType.Purchase);
            if (purchase != null) RenderInvoice(Seldazo.Core.Services.SalesService.GetInvoice(purchase.Id), "A4", 1123,
                Path.Combine(outDir, "00r-purchase-a4.png"));

            // The kitchen ticket for an open order.
            var openOrder = Seldazo.Core.Services.OrderService.GetOpen().FirstOrDefault();
            // The kitchen ticket is rendered only when an open order exists, on a page 600 pixels
            // tall.
            if (openOrder != null)
                RenderDoc(PrintService.BuildKitchen(openOrder, Seldazo.Core.Services.OrderService.LinesOf(openOrder), false),
                    600, Path.Combine(outDir, "00r-kitchen.png"));
            File.AppendAllText(log, "receipt ok" + Environment.NewLine);
        }
        catch (Exception ex) { File.AppendAllText(log, "RECEIPT FAIL: " + ex + Environment.NewLine); }

        Licensing.LicenseManager.UseRegistry = false;
        // The value must be WIDTHxHEIGHT, such as "1280x800". The window is placed at the top-left
        // corner in Normal state at that size, so every screenshot has the same dimensions.
        var sizeParts = (Environment.GetEnvironmentVariable("SELDAZO_SMOKE_SIZE") ?? "1440x900").Split('x');
        var win = new MainWindow { WindowState = WindowState.Normal,
            Width = double.Parse(sizeParts[0]), Height = double.Parse(sizeParts[1]), Left = 0, Top = 0 };
        win.Show();
        // All navigation below goes through this view model, read from the window's DataContext.
        var vm = (MainViewModel)win.DataContext;
        Pump();

        // The live-guide path replaces everything below. It exits straight after the guide,
        // whether the guide finished or logged GUIDE FAIL.
        if (Environment.GetEnvironmentVariable("SELDAZO_SMOKE_GUIDE") == "live")
        {
            try { LiveGuide.Run(win, vm, outDir); }
            catch (Exception ex) { File.AppendAllText(log, "GUIDE FAIL: " + ex + Environment.NewLine); }
            File.AppendAllText(log, "done" + Environment.NewLine);
            Environment.Exit(0);
            return;
        }

        // The side bar collapse control, collapsed and reopened.
        try
        {
            // Raising ClickEvent runs the button's click handling without a mouse. The first click
            // should collapse the side bar and the second reopen it, and the log records True or
            // False for each check.
            win.SideToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Pump();
            Save(win, Path.Combine(outDir, "00-side-collapsed.png"));
            File.AppendAllText(log, "side collapsed ok: " + (win.SideBar.Visibility == Visibility.Collapsed) + Environment.NewLine);
            win.SideToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Pump();
            File.AppendAllText(log, "side reopened ok: " + (win.SideBar.Visibility == Visibility.Visible) + Environment.NewLine);
        }
        catch (Exception ex) { File.AppendAllText(log, "SIDE FAIL: " + ex.Message + Environment.NewLine); }

        // idx numbers the screenshots across every later section, as two digits: "{++idx:00}"
        // turns 7 into "07", so files sort in the order they were taken. Tab images reuse their
        // page's number without incrementing.
        int idx = 0;
        // Iterates a copied list, so changes to NavItems while navigating cannot break the loop.
        // Each page has its own try, so a failing page is logged and the next one still runs.
        foreach (var nav in vm.NavItems.ToList())
        {
            try
            {
                vm.SelectedNav = nav;
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-{nav.Key}.png"));
                File.AppendAllText(log, "page ok: " + nav.Key + Environment.NewLine);

                // Every visible tab of a tabbed page too.
                var tabs = FindChild<TabControl>(win);
                if (tabs != null && tabs.Items.Count > 1)
                {
                    for (int i = 1; i < tabs.Items.Count; i++)
                    {
                        // Items that are not UIElements are always captured. TabItems and other
                        // elements are captured only when Visible, so hidden tabs produce no
                        // picture.
                        if (tabs.Items[i] is not UIElement t || t.Visibility == Visibility.Visible)
                        {
                            tabs.SelectedIndex = i;
                            Pump();
                            Save(win, Path.Combine(outDir, $"{idx:00}-{nav.Key}-tab{i}.png"));
                        }
                    }
                }
            }
            catch (Exception ex) { File.AppendAllText(log, $"PAGE FAIL {nav.Key}: {ex}" + Environment.NewLine); }
        }

        // Label layouts — every layout is rendered at the size it will
        // actually be composed at.
        try
        {
            // Uses the first product the search returns. With no products, First throws and every
            // label is skipped as LABEL FAIL.
            var item = InventoryService.Search(new ProductFilter { Take = 1 }).First();
            var labelSizes = new[] { "50x25", "40x20", "38x25", "58x40" };
            foreach (var size in labelSizes)
            {
                // The layout follows AppSettings.LabelSize, so each size is set before Build. The
                // default "50x25" is put back after the loop.
                AppSettings.LabelSize = size;
                var label = LabelPrinter.Build(LabelItem.Of(item));
                // The label is not hosted in a window, so measure, arrange and layout are run by
                // hand at its own Width and Height before rendering.
                label.Measure(new Size(label.Width, label.Height));
                label.Arrange(new Rect(0, 0, label.Width, label.Height));
                label.UpdateLayout();
                // Four times the pixels at 384 dpi (4 × 96) keeps the label's size and sharpens
                // it. A label 200 units wide gives an 800-pixel image.
                var bmp = new RenderTargetBitmap((int)(label.Width * 4), (int)(label.Height * 4), 384, 384, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(label);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(Path.Combine(outDir, "label-" + size + ".png"))) enc.Save(fs);
                // ZPL is built from the same item for each size, and only its length is logged.
                File.AppendAllText(log, $"label {size}: zpl {LabelPrinter.Zpl(LabelItem.Of(item)).Length} chars" + Environment.NewLine);
            }
            AppSettings.LabelSize = "50x25";
        }
        catch (Exception ex) { File.AppendAllText(log, "LABEL FAIL: " + ex + Environment.NewLine); }

        // Now fill the sale and save it, to catch typed-value bindings
        // that would crash on the first keypress.
        try
        {
            // Navigates by key and pumps so CurrentPage holds the till's view model before it is
            // type-checked.
            vm.Navigate("pos");
            Pump();
            if (vm.CurrentPage is PosViewModel pos)
            {
                // A few tiles into the cart, then a customer lookup.
                foreach (var t in pos.Tiles.Take(3))
                    pos.AddTileCommand.Execute(t);
                // Without tiles, fall back to search.
                if (pos.Tiles.Count == 0)
                {
                    // The search text is the first three characters of the first product's name,
                    // which matches at least that product. The first result, if any, is added.
                    pos.Search = InventoryService.Search(new ProductFilter { Take = 1 })[0].Name[..3];
                    Pump();
                    var first = pos.SearchResults.FirstOrDefault();
                    if (first != null) pos.AddResultCommand.Execute(first);
                }
                // PlusCommand is run on the first cart line when the cart is not empty.
                if (pos.Lines.Count > 0) pos.PlusCommand.Execute(pos.Lines[0]);
                // Delivery needs a remembered address — one saved customer with two.
                var addrCust = CustomerService.FindByPhone("01001234567")
                    ?? CustomerService.Save(new Customer { Name = "أحمد محمود", Phone = "01001234567" });
                // The customer is reused when FindByPhone finds the number, and saved otherwise.
                // The two AddAddress calls add one unlabelled address and one with a label.
                CustomerService.AddAddress(addrCust.Id, "مدينة نصر — 12 شارع عباس العقاد");
                CustomerService.AddAddress(addrCust.Id, "التجمع الخامس — فيلا 45", "الشغل");
                // Setting the phone and running the lookup command mirrors typing the number and
                // looking it up. The log shows the name, the address, the count of saved addresses
                // and whether the address field is visible.
                pos.CustomerPhone = "01001234567";
                pos.LookupCustomerCommand.Execute(null);
                File.AppendAllText(log,
                    $"pos customer: {pos.CustomerName} — address «{pos.DeliveryAddress}» — {pos.CustomerAddresses.Count} saved — visible {pos.ShowAddress}" + Environment.NewLine);
                // Rounds the total up to the next 100. A total of 237.50 gives 2.375, Ceiling
                // gives 3, so tendered is 300 and change 62.50; an exact 300 stays 300.
                pos.Tendered = Math.Ceiling(pos.Total / 100) * 100;   // a round note
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-pos-filled.png"));
                File.AppendAllText(log, $"pos filled ok — {pos.Lines.Count} lines — total {pos.Total} — change {pos.Change}" + Environment.NewLine);

                // The appearance skins, live on the open till.
                var posView = FindChild<PosView>(win);
                if (posView != null)
                {
                    // The first skin key is skipped, each remaining skin is captured in turn, and
                    // then "classic" is applied so later shots see the till in that skin.
                    foreach (var s in PosView.SkinKeys.Skip(1))
                    {
                        posView.ApplySkin(s);
                        Pump();
                        Save(win, Path.Combine(outDir, $"{++idx:00}-pos-skin-{s}.png"));
                    }
                    posView.ApplySkin("classic");
                    Pump();
                    File.AppendAllText(log, "pos skins ok" + Environment.NewLine);
                }

                // Turned off before PayCommand so saving does not trigger printing.
                pos.PrintAfterSave = false;     // never actually print from a test run
                pos.PayCommand.Execute(null);
                Pump();
                File.AppendAllText(log, "pos saved: " + pos.StatusMessage + Environment.NewLine);

                // A return against the sale that was just saved.
                var lastSale = SalesService.GetRecent(1, InvoiceType.Sale)[0];
                pos.StartReturn(lastSale.Number);
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-pos-return.png"));
                File.AppendAllText(log, $"return loaded — {pos.Lines.Count} lines — {pos.Total}" + Environment.NewLine);
                // Clears the return, so the till is empty when the next section opens an order in
                // it.
                pos.ClearInvoiceCommand.Execute(null);
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "POS FAIL: " + ex + Environment.NewLine); }

        // Reopen an open order in the POS through the same message the
        // orders page sends.
        try
        {
            var openOrder = OrderService.GetOpen().FirstOrDefault();
            // Sent only when an open order exists and the POS page is among the navigation items.
            if (openOrder != null && vm.NavItems.Any(n => n.Key == "pos"))
            {
                // Receive is called directly with an OpenOrderMessage carrying the order's id,
                // table and order type.
                vm.Receive(new OpenOrderMessage(openOrder.Id, openOrder.TableId, openOrder.OrderType));
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-pos-order.png"));
                File.AppendAllText(log, "order opened in pos" + Environment.NewLine);
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "ORDER FAIL: " + ex + Environment.NewLine); }

        // Product list with one row selected, preferring one with an expiry.
        try
        {
            vm.Navigate("products");
            Pump();
            if (vm.CurrentPage is ProductsViewModel prods && prods.Products.Count > 0)
            {
                // Prefers a product with expiry tracking, so the selected-product panel shows its
                // expiry fields. Otherwise the first row is used.
                prods.Selected = prods.Products.FirstOrDefault(p => p.TrackExpiry) ?? prods.Products[0];
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-products-selected.png"));
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "PRODUCTS FAIL: " + ex + Environment.NewLine); }

        // Supplier card filled.
        try
        {
            vm.Navigate("suppliers");
            Pump();
            if (vm.CurrentPage is SuppliersViewModel sp && sp.Suppliers.Count > 0)
            {
                sp.Selected = sp.Suppliers[0];
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-suppliers-selected.png"));
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "SUPPLIERS FAIL: " + ex + Environment.NewLine); }

        // Repair workshop — a ready order with its parts and timeline.
        try
        {
            vm.Navigate("repairs");
            Pump();
            if (vm.CurrentPage is RepairsViewModel rep)
            {
                // Picks the order set to "ready" during seeding. Without one, no image is taken.
                var pick = rep.Rows.FirstOrDefault(r => r.Order.Status == "ready");
                if (pick != null)
                {
                    rep.Selected = pick;
                    Pump();
                    Save(win, Path.Combine(outDir, $"{++idx:00}-repairs-selected.png"));
                    File.AppendAllText(log, $"repair selected: {pick.Order.Number} parts {rep.Parts.Count} events {rep.Events.Count} total {rep.Total:0.##}" + Environment.NewLine);
                }
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "REPAIRS FAIL: " + ex + Environment.NewLine); }

        // Clinic — the day's queue, then a patient record with its visits.
        try
        {
            vm.Navigate("bookings");
            Pump();
            if (vm.CurrentPage is BookingsViewModel bkVm)
            {
                // Prefers a booking whose status is "in", else the first row. OpenPatientCommand
                // then opens that booking's patient record for the second image.
                bkVm.Selected = bkVm.Rows.FirstOrDefault(r => r.Booking.Status == "in")
                    ?? bkVm.Rows.FirstOrDefault();
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-bookings-day.png"));
                bkVm.OpenPatientCommand.Execute(null);
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-bookings-patient.png"));
                File.AppendAllText(log, $"bookings screen: rows {bkVm.Rows.Count}, patient {bkVm.SelectedPatient?.Customer.Name}, visits {bkVm.Visits.Count}, rx {bkVm.Rx.Count}, info {bkVm.PatientInfo.Replace(Environment.NewLine, " | ").Replace('\n', '|')}" + Environment.NewLine);
                // TabIndex 2 is captured as the providers image.
                bkVm.TabIndex = 2;
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-bookings-providers.png"));
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "BOOKINGS FAIL: " + ex + Environment.NewLine); }

        // Rentals — the dashboard, a unit with its bills, a contract, the
        // new-contract page and the maintenance desk.
        try
        {
            vm.Navigate("rentals");
            Pump();
            if (vm.CurrentPage is RentalsViewModel rv)
            {
                Save(win, Path.Combine(outDir, $"{++idx:00}-rentals-dash.png"));
                // Each tab is chosen through TabIndex before the selection it shows. The unit
                // prefers one whose status is "rented", and a FirstOrDefault that finds nothing
                // leaves the selection null.
                rv.TabIndex = 1;
                rv.SelectedUnit = rv.Units.FirstOrDefault(u => u.Unit.Status == "rented");
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-rentals-units.png"));
                rv.TabIndex = 2;
                rv.SelectedContract = rv.Contracts.FirstOrDefault();
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-rentals-contract.png"));
                rv.TabIndex = 3;
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-rentals-new.png"));
                rv.TabIndex = 4;
                rv.SelectedMaint = rv.Maints.FirstOrDefault();
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-rentals-maint.png"));
                File.AppendAllText(log, $"rentals screen: units {rv.Units.Count}, contracts {rv.Contracts.Count}, bills {rv.Bills.Count}, due {rv.DueRows.Count}, maints {rv.Maints.Count}, profit {rv.Profit.Count}" + Environment.NewLine);
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "RENTALS FAIL: " + ex + Environment.NewLine); }

        // Customer with an address list.
        try
        {
            vm.Navigate("customers");
            Pump();
            if (vm.CurrentPage is CustomersViewModel cv)
            {
                // Looks for the phone number saved in the POS section. If that section failed
                // before saving the customer, no image is taken.
                var cust = cv.Customers.FirstOrDefault(c => c.Customer.Phone == "01001234567");
                if (cust != null)
                {
                    cv.Selected = cust;
                    Pump();
                    Save(win, Path.Combine(outDir, $"{++idx:00}-customers-selected.png"));
                    File.AppendAllText(log, $"customer addresses: {cv.Addresses.Count}" + Environment.NewLine);
                }
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "CUSTOMERS FAIL: " + ex + Environment.NewLine); }

        // Excel import for both person types — run twice, the second time is
        // the "running the same sheet again does not double the balance" test.
        try
        {
            // Runs once for customers and once for suppliers with the same sheet layout: headers
            // in row 1 and two data rows below.
            foreach (var isCustomers in new[] { true, false })
            {
                var sheetPath = Path.Combine(Path.GetTempPath(), "smoke-import-" + (isCustomers ? "c" : "s") + ".xlsx");
                using (var workbook = new XLWorkbook())
                {
                    var sheet = workbook.Worksheets.Add("S");
                    var headers = new[] { "الاسم", "الهاتف", "العنوان", "الرصيد الافتتاحي" };
                    for (int i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
                    sheet.Cell(2, 1).Value = isCustomers ? "عميل مستورد" : "مورد مستورد";
                    // Row 2's phone uses Arabic-Indic digits, while the lookup after the loop uses
                    // ASCII digits. The logged balance therefore shows whether the import found
                    // the customer by that number.
                    sheet.Cell(2, 2).Value = "٠١٥٥٥٥٥٥٥٥٥";
                    sheet.Cell(2, 4).Value = 2500;
                    sheet.Cell(3, 1).Value = isCustomers ? "عميل مستورد 2" : "مورد مستورد 2";
                    // Row 3 has no phone, and its opening balance is the parenthesised text
                    // "(300)". How that is read shows up in the logged opening count.
                    sheet.Cell(3, 4).Value = "(300)";
                    workbook.SaveAs(sheetPath);
                }
                // The same sheet is imported twice. Comparing the two log halves shows whether the
                // second pass adds rows or opening balances again instead of updating.
                var first = PartyExcel.ImportFile(sheetPath, isCustomers);
                var second = PartyExcel.ImportFile(sheetPath, isCustomers);
                File.AppendAllText(log,
                    $"import {(isCustomers ? "customers" : "suppliers")}: added {first.Added} opening {first.Opening} failed {first.Failed} | again: added {second.Added} updated {second.Updated} opening {second.Opening}" + Environment.NewLine);
                // The sheet is deleted after both imports. An exception before this line leaves it
                // in the temp folder.
                File.Delete(sheetPath);
            }
            // Only the customer side is checked by balance, through the ASCII form of the row 2
            // phone.
            var impCust = CustomerService.FindByPhone("01555555555");
            File.AppendAllText(log, "imported customer balance: " +
                (impCust == null ? "missing" : CustomerService.GetBalance(impCust.Id).ToString("0.##")) + Environment.NewLine);
        }
        catch (Exception ex) { File.AppendAllText(log, "IMPORT FAIL: " + ex + Environment.NewLine); }

        // Excel product upsert from a given file, run twice.
        var productsFile = Environment.GetEnvironmentVariable("SELDAZO_SMOKE_PRODUCTS");
        // The if has no braces and governs the whole try/catch that follows. When the variable is
        // unset or empty, nothing in this section runs, not even its failure log.
        if (!string.IsNullOrEmpty(productsFile))
        try
        {
            // The tuple gives added, updated and failed counts plus the text of each row error.
            var (pAdd, pUpd, pFail, pErrors) = ProductExcel.ImportFile(productsFile);
            // Inactive products are included and Take is set to a million, so the snapshot holds
            // the whole catalogue up to that limit. The counts and name lookups below use it.
            var afterImport = InventoryService.Search(new ProductFilter { IncludeInactive = true, Take = 1_000_000 });
            File.AppendAllText(log,
                $"products import: added {pAdd} updated {pUpd} failed {pFail} | total {afterImport.Count} tracked {afterImport.Count(p => p.TrackStock)} untracked {afterImport.Count(p => !p.TrackStock)} categories {InventoryService.GetCategories(false).Count}" + Environment.NewLine);
            foreach (var err in pErrors) File.AppendAllText(log, "  row error: " + err + Environment.NewLine);

            // Running the same sheet again must not create duplicates.
            var (aAdd, aUpd, aFail, _) = ProductExcel.ImportFile(productsFile);
            File.AppendAllText(log,
                $"products import again: added {aAdd} updated {aUpd} failed {aFail}" + Environment.NewLine);

            // Products sold by weight and their portions: each portion is
            // checked for its price, unit and link to the stocked product.
            var meatCheck = new[] { "لحمة مشوية بلدي", "لحمة مشوية بلدي (ربع كيلو)",
                "فراخ فحم", "فراخ فحم (نص)", "وجبة ربع فراخ ورك",
                "سندوتش كفتة (كبير)", "موزة ضاني" };
            foreach (var n in meatCheck)
            {
                // A name not found logs MISSING. When exactly one recipe line links the product,
                // its quantity to three decimals and the component's name are appended.
                var p = afterImport.FirstOrDefault(x => x.Name == n);
                var links = p == null ? new() : Seldazo.Core.Services.RecipeService.Lines(p.Id);
                File.AppendAllText(log, p == null ? $"  {n}: MISSING" + Environment.NewLine
                    : $"  {n}: price {p.SellPrice:0.##} unit {p.Unit} track {p.TrackStock}" +
                      (links.Count == 1 ? $" -> {links[0].Row.Qty:0.###} of {links[0].Component.Name}" : "") + Environment.NewLine);
            }
            var chickenA = afterImport.FirstOrDefault(x => x.Name == "فراخ فحم");
            var meatA = afterImport.FirstOrDefault(x => x.Name == "لحمة مشوية بلدي");
            // Both stocked products must be present; otherwise the stock test is skipped.
            if (chickenA != null && meatA != null)
            {
                // Put stock in, then sell portions and check what is left.
                InventoryService.Adjust(chickenA.Id, 10, MovementReason.Adjustment, "smoke", 100m);
                InventoryService.Adjust(meatA.Id, 5, MovementReason.Adjustment, "smoke", 400m);
                foreach (var (name, portions) in new[] { ("فراخ فحم (نص)", 1m), ("فراخ فحم (ربع)", 2m),
                    ("فراخ فحم", 1m), ("لحمة مشوية بلدي (ربع كيلو)", 1m), ("لحمة مشوية بلدي (تمن كيلو)", 2m) })
                {
                    // First throws when a portion name is missing, which ends the section as
                    // PRODUCTS IMPORT FAIL. Two of these names are not in the check list above.
                    var p = afterImport.First(x => x.Name == name);
                    // Preview prices one line with the product's tax rate and its promotion
                    // context. Its Total becomes PaidCash, so each invoice is paid in full in
                    // cash.
                    var tot = SalesService.Preview(InvoiceType.Sale,
                        new[] { new Seldazo.Core.Pricing.LineInput
                        {
                            Qty = portions, UnitPrice = p.SellPrice,
                            TaxRate = InventoryService.TaxRateOf(p, null), Discountable = true
                        } }, 0m, new[] { new Seldazo.Core.Services.PromoLine(Seldazo.Core.Entities.LineKind.Product, p.Id, p.CategoryId) }).Total;
                    SalesService.CreateInvoice(new InvoiceRequest
                    {
                        Type = InvoiceType.Sale,
                        Lines = { new InvoiceLineRequest { ProductId = p.Id, Qty = portions, UnitPrice = p.SellPrice } },
                        PaidCash = tot
                    });
                }
                // Starting from 10 and 5, the expected 8 and 4.5 mean the five sales together take
                // 2 of chicken and 0.5 of meat through their portion links.
                File.AppendAllText(log,
                    $"  stock after sales: chicken {InventoryService.GetProduct(chickenA.Id).StockQty:0.###} (expect 8) meat {InventoryService.GetProduct(meatA.Id).StockQty:0.###} (expect 4.5)" + Environment.NewLine);
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "PRODUCTS IMPORT FAIL: " + ex + Environment.NewLine); }

        // A purchase invoice with a supplier and a few stocked products.
        try
        {
            vm.Navigate("purchases");
            Pump();
            if (vm.CurrentPage is PurchaseViewModel pur)
            {
                // Takes the first supplier, if any, and adds only stocked products from the first
                // three the search returns.
                pur.Supplier = pur.Suppliers.FirstOrDefault();
                var candidates = InventoryService.Search(new ProductFilter { Take = 3 });
                foreach (var product in candidates.Where(p => p.TrackStock))
                    pur.AddResultCommand.Execute(product);
                Pump();
                Save(win, Path.Combine(outDir, $"{++idx:00}-purchase-filled.png"));
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "PURCHASE FAIL: " + ex + Environment.NewLine); }

        // Every report is selected; a handful are also captured.
        try
        {
            vm.Navigate("reports");
            Pump();
            if (vm.CurrentPage is ReportsViewModel reports)
            {
                // Every report is selected so each one loads. Only the five kinds listed are
                // saved, named by their Kind.
                foreach (var report in reports.Reports)
                {
                    reports.SelectedReport = report;
                    Pump();
                    if (report.Kind is ReportKind.DailySales or ReportKind.ProductProfit
                        or ReportKind.InventoryValuation or ReportKind.CustomerBalances or ReportKind.TaxSummary)
                        Save(win, Path.Combine(outDir, $"{++idx:00}-report-{report.Kind}.png"));
                }
                File.AppendAllText(log, "reports ok" + Environment.NewLine);
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "REPORTS FAIL: " + ex + Environment.NewLine); }

        // The stand-alone windows, each opened, captured and closed.
        var windows = new (string Name, Func<Window> Make)[]
        {
            ("product-new", () => new ProductWindow(null, null)),
            ("product-edit", () => new ProductWindow(InventoryService.Search(new ProductFilter { Take = 1 }).First(), null)),
            ("approval", () => new ApprovalWindow(L.T("خصم 25% — الحد المسموح لك 5%"), _ => true)),
            ("first-run", () => new FirstRunWindow()),
            ("login", () => new LoginWindow()),
            ("update", () => new UpdateWindow(new UpdateInfo
            {
                Version = "1.2.8000",
                Notes = L.T("قراءة الباركود بالكاميرا، وتحويل طلبات المتجر بين الفروع.")
            })),
        };
        // Each window is created by its factory inside the try, so a constructor that throws is
        // logged under that window's name and the loop moves on. Each window is closed after its
        // capture.
        foreach (var (shot, make) in windows)
        {
            try
            {
                var dialog = make();
                dialog.Show();
                Pump();
                Save(dialog, Path.Combine(outDir, $"{++idx:00}-{shot}.png"));
                dialog.Close();
                File.AppendAllText(log, "window ok: " + shot + Environment.NewLine);
            }
            catch (Exception ex) { File.AppendAllText(log, $"WINDOW FAIL {shot}: {ex}" + Environment.NewLine); }
        }

        // A new product set up as a portion of a stocked one.
        try
        {
            var portionWin = new ProductWindow(null, null);
            // The view model is filled before Show, so the window opens with a name, the portion
            // flag, the first stocked product and a half quantity.
            if (portionWin.DataContext is ProductEditViewModel portionVm)
            {
                portionVm.Name = L.T("نص فرخة");
                portionVm.IsPortion = true;
                portionVm.PortionOf = portionVm.StockedProducts.FirstOrDefault();
                portionVm.PortionQty = 0.5m;
            }
            portionWin.Show();
            Pump();
            // Scrolling the first ScrollViewer to its end brings the lower part of the form into
            // the image.
            FindChild<ScrollViewer>(portionWin)?.ScrollToEnd();
            Pump();
            Save(portionWin, Path.Combine(outDir, $"{++idx:00}-product-portion.png"));
            portionWin.Close();
            File.AppendAllText(log, "window ok: product-portion" + Environment.NewLine);
        }
        catch (Exception ex) { File.AppendAllText(log, $"WINDOW FAIL product-portion: {ex}" + Environment.NewLine); }

        // Variants — picked on a new product, generated on a saved one, and
        // the presets window.
        try
        {
            var variantWin = new ProductWindow(null, null);
            if (variantWin.DataContext is ProductEditViewModel variantVm)
            {
                variantVm.Name = L.T("تيشيرت قطن");
                // Options[0] and Options[1] are indexed directly, so the view model must offer at
                // least two variant options. On the first only M, L and XL are switched on, and on
                // the second the first three chips.
                foreach (var chip in variantVm.Variants.Options[0].Chips.Where(c => c.Value is "M" or "L" or "XL"))
                    chip.IsOn = true;
                foreach (var chip in variantVm.Variants.Options[1].Chips.Take(3))
                    chip.IsOn = true;
            }
            variantWin.Show();
            Pump();
            // The first Expander is opened and brought into view before the capture. Without one,
            // the window is saved as it opened.
            var expander = FindChild<Expander>(variantWin);
            if (expander != null)
            {
                expander.IsExpanded = true;
                Pump();
                expander.BringIntoView();
            }
            Pump();
            Save(variantWin, Path.Combine(outDir, $"{++idx:00}-product-variants-new.png"));
            variantWin.Close();

            var shirt = InventoryService.SaveProduct(new Product
            {
                Name = L.T("قميص كتان"), SellPrice = 450m, CostPrice = 220m, Unit = L.T("قطعة")
            }, 0m);
            // Variants are generated on the saved product, and the editor is then opened on a
            // freshly read copy so it shows what was stored.
            VariantService.Generate(shirt.Id, new[]
            {
                new VariantOption(L.T("المقاس"), new List<string> { "M", "L" }),
                new VariantOption(L.T("اللون"), new List<string> { L.T("أبيض"), L.T("كحلي") }),
            });
            var editWin = new ProductWindow(InventoryService.GetProduct(shirt.Id), null);
            editWin.Show();
            Pump();
            FindChild<Expander>(editWin)?.BringIntoView();
            Pump();
            Save(editWin, Path.Combine(outDir, $"{++idx:00}-product-variants-edit.png"));
            editWin.Close();

            var presets = new VariantPresetsWindow();
            presets.Show();
            Pump();
            Save(presets, Path.Combine(outDir, $"{++idx:00}-variant-presets.png"));
            presets.Close();
            File.AppendAllText(log, "window ok: product-variants" + Environment.NewLine);
        }
        catch (Exception ex) { File.AppendAllText(log, $"WINDOW FAIL product-variants: {ex}" + Environment.NewLine); }

        // Barcodes — decoding generated images, the Enter key and a scanner
        // fill in the product window, and the cameras.
        try
        {
            // Each code is drawn with ZXing's pixel writer at 640×260 with a margin of 20, then
            // decoded through CameraScanWindow.Decode. The log says ok only when the decoded text
            // equals the input.
            foreach (var (format, text) in new[]
            {
                (ZXing.BarcodeFormat.EAN_13, "5901234123457"),
                (ZXing.BarcodeFormat.CODE_128, "SHR-2026-77"),
            })
            {
                var writer = new ZXing.BarcodeWriterPixelData
                {
                    Format = format,
                    Options = new ZXing.Common.EncodingOptions { Width = 640, Height = 260, Margin = 20 }
                };
                var pixels = writer.Write(text);
                // The writer's pixels are 32-bit BGRA, hence Bgra32 and a stride of Width × 4
                // bytes. A 640-pixel-wide image has 2560 bytes per row.
                var source = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, pixels.Pixels, pixels.Width * 4);
                var decoded = CameraScanWindow.Decode(source);
                File.AppendAllText(log,
                    $"barcode decode {format}: {(decoded == text ? "ok" : "FAIL " + decoded)}" + Environment.NewLine);
            }

            var barcodeWin = new ProductWindow(null, null) { Left = 0, Top = 0 };
            barcodeWin.Show();
            Pump();
            // The box is looked up by name, and the cast throws if it is missing.
            var barcodeBox = (TextBox)barcodeWin.FindName("BarcodeBox");
            barcodeBox.Focus();
            barcodeBox.Text = "6221034123456";
            // After the text is set directly, a synthetic Enter keydown is routed as
            // PreviewKeyDown from the box's own presentation source, like the Enter a scanner
            // sends at the end of a code.
            var enter = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(barcodeBox), 0, Key.Enter)
            { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            barcodeBox.RaiseEvent(enter);
            Pump();
            // Logs whether Enter was handled, whether the window stayed open, what barcode the
            // view model holds and whether focus left the box.
            File.AppendAllText(log,
                $"barcode enter: handled {enter.Handled} — window open {barcodeWin.IsVisible} — barcode in vm «{barcodeWin.Vm.Barcode}» — focus moved {!barcodeBox.IsKeyboardFocused}" + Environment.NewLine);
            // The same checks are run through BarcodeInput.Fill with a second code.
            BarcodeInput.Fill(barcodeBox, "6221034654321", null);
            Pump();
            File.AppendAllText(log,
                $"barcode fill: vm «{barcodeWin.Vm.Barcode}» — focus moved {!barcodeBox.IsKeyboardFocused}" + Environment.NewLine);
            barcodeWin.Close();

            var cameras = CameraScanWindow.CameraNames();
            File.AppendAllText(log, "cameras: " + (cameras.Count == 0 ? "none" : string.Join(" | ", cameras)) + Environment.NewLine);
            if (Environment.GetEnvironmentVariable("SELDAZO_SMOKE_CAMERA") == "1")
            {
                var cam = new CameraScanWindow { Left = 0, Top = 0 };
                cam.Show();
                // Waits up to about 10 seconds for a first frame, pumping the dispatcher
                // meanwhile. The next 3 seconds give the rate: 45 more frames logs 15 fps.
                for (int i = 0; i < 10 && cam.FramesSeen == 0; i++)
                    Pause(1000);
                var startFrames = cam.FramesSeen;
                Pause(3000);
                File.AppendAllText(log, $"camera fps: {(cam.FramesSeen - startFrames) / 3d:0.#}" + Environment.NewLine);
                File.AppendAllText(log, $"camera frames: {cam.FramesSeen} — mode «{cam.Mode}» — status «{cam.StatusText}»" + Environment.NewLine);
                if (cameras.Count == 0)
                    Save(cam, Path.Combine(outDir, $"{++idx:00}-camera-scan.png"));
                var stop = cam.StopCameraAsync();
                // The stop task is polled up to 50 times at 100 ms, about 5 seconds, with the
                // dispatcher pumped between checks. The log records whether it completed.
                for (int i = 0; i < 50 && !stop.IsCompleted; i++)
                    Pause(100);
                File.AppendAllText(log, $"camera stopped: {stop.IsCompleted}" + Environment.NewLine);
                cam.Close();
                File.AppendAllText(log, "window ok: camera-scan" + Environment.NewLine);
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "BARCODE FAIL: " + ex + Environment.NewLine); }

        // Stock count scanning: a plain barcode, a quantity prefix, an
        // unknown barcode and the product's pack barcode in one session.
        try
        {
            vm.Navigate("products");
            Pump();
            if (vm.CurrentPage is ProductsViewModel prodVm)
            {
                var withBc = InventoryService.Search(new ProductFilter { Take = 50 })
                    .First(p => p.TrackStock && !string.IsNullOrEmpty(p.Barcode) && p.HasPack);
                // Assigns the pack barcode, keeps it in packBc and saves the product, so the scan
                // below can resolve it.
                var packBc = withBc.PackBarcode = "9990001112223";
                InventoryService.SaveProduct(withBc, 0m, withBc.CostPrice);

                // Scans plain, plain, "3*" plus the barcode, an unknown code and the pack code.
                // The expected count is 1 + 1 + 3 = 5 plus PackQty, so a pack of 12 gives 17, and
                // the unknown code is reported through CountScanInfo.
                foreach (var code in new[] { withBc.Barcode, withBc.Barcode, "3*" + withBc.Barcode, "0000000000000", packBc })
                {
                    prodVm.CountScan = code;
                    prodVm.ScanCountCommand.Execute(null);
                }
                var row = prodVm.CountRows.First(r => r.Product.Id == withBc.Id);
                File.AppendAllText(log,
                    $"count scan: {withBc.Name} counted «{row.Counted}» (expected {5 + withBc.PackQty:0.###}) — selected {prodVm.SelectedCountRow?.Product.Id == withBc.Id} — unknown flagged {prodVm.CountScanInfo}" + Environment.NewLine);
                Pump();
                var countTabs = FindChild<TabControl>(win);
                if (countTabs != null)
                {
                    // Tab index 4 of the first TabControl is captured as the count-scan image.
                    countTabs.SelectedIndex = 4;
                    Pump();
                    Save(win, Path.Combine(outDir, $"{++idx:00}-count-scan.png"));
                }
            }
        }
        catch (Exception ex) { File.AppendAllText(log, "COUNT SCAN FAIL: " + ex + Environment.NewLine); }

        // Each sample file name is logged next to what RefFromFileName returns for it, with "-"
        // when that is null.
        File.AppendAllText(log, "ref from file name: " + string.Join(" | ",
            new[] { @"C:\Users\a\Downloads\Seldazo-AB12CD.exe", "Seldazo-ab-12 (1).exe", "Seldazo.exe",
                    "Seldazo (2).exe", "Seldazo-X.exe", "MySeldazo-AB12.exe" }
                .Select(n => Path.GetFileName(n) + "→" + (Licensing.LicenseManager.RefFromFileName(n) ?? "-"))) + Environment.NewLine);

        // Quick search across pages, customers and invoices.
        try
        {
            // Includes the empty query.
            foreach (var q in new[] { "", "لبن", "أحمد", "فواتير" })
            {
                // Search is called directly for each query, including the empty one. The log gives
                // the hit count and the hits per group.
                var hits = QuickSearchWindow.Search(vm, q);
                File.AppendAllText(log, $"quick search «{q}»: {hits.Count} — {string.Join(", ", hits.GroupBy(h => h.Group).Select(g => g.Key + " " + g.Count()))}" + Environment.NewLine);
            }
            // Opens the first hit in the customer group for the query, if any. The log shows which
            // page became current and which customer is selected there.
            QuickSearchWindow.Search(vm, "أحمد").FirstOrDefault(h => h.Group == Seldazo.Core.Localization.L.T("عميل"))?.Open();
            Pump();
            File.AppendAllText(log, "quick search open customer: page " + vm.SelectedNav?.Key + " — selected " +
                (vm.CurrentPage as CustomersViewModel)?.Selected?.Customer.Name + Environment.NewLine);

            // The quick search window itself.
            var quickRun = new QuickSearchWindow.Probe();
            // Probe.Show receives Save as its capture callback, so the quick search window is
            // saved by the same method as the others.
            File.AppendAllText(log, "quick search window: " + quickRun.Show(win, vm,
                Path.Combine(outDir, $"{++idx:00}-quick-search.png"), Save) + Environment.NewLine);
        }
        catch (Exception ex) { File.AppendAllText(log, "QUICK SEARCH FAIL: " + ex + Environment.NewLine); }

        // Update — current version, manifest URL, a verified download, and
        // the write-then-replace path with a stand-in file so the real
        // exe is never touched.
        if (Environment.GetEnvironmentVariable("SELDAZO_SMOKE_UPDATE") == "1") try
        {
            // The if governs the try and its catch, so the whole update section runs only when
            // SELDAZO_SMOKE_UPDATE is "1".
            File.AppendAllText(log, "update: current " + UpdateService.CurrentVersion + " — manifest " + UpdateService.ManifestUrl + Environment.NewLine);
            // Task.Run starts the async call on the thread pool, and GetResult blocks the UI
            // thread until it finishes. Because it starts off the UI thread, its continuations do
            // not wait on the blocked dispatcher.
            var info = System.Threading.Tasks.Task.Run(() => UpdateService.CheckAsync()).GetAwaiter().GetResult();
            File.AppendAllText(log, "update check: " + (info == null ? "none" : info.Version + " " + info.Size + " bytes") + Environment.NewLine);

            if (info != null)
            {
                // last keeps the most recent progress value reported during the download, logged
                // next to the file size.
                double last = 0;
                var saved = System.Threading.Tasks.Task.Run(() =>
                    UpdateService.DownloadAsync(info, new Progress<double>(v => last = v))).GetAwaiter().GetResult();
                File.AppendAllText(log, $"update download: ok {new FileInfo(saved).Length} bytes — progress {last:0.00}" + Environment.NewLine);

                // Tampered copy: the wrong hash must be refused.
                var bad = new UpdateInfo { Version = info.Version, Url = info.Url, Size = info.Size, Sha256 = new string('0', 64) };
                // When DownloadAsync throws InvalidOperationException for the altered copy, the
                // log records "rejected" with its message. If it returns, FAIL is logged; other
                // exceptions fall through to UPDATE FAIL.
                try
                {
                    System.Threading.Tasks.Task.Run(() => UpdateService.DownloadAsync(bad)).GetAwaiter().GetResult();
                    File.AppendAllText(log, "update tamper: FAIL (accepted wrong hash)" + Environment.NewLine);
                }
                catch (InvalidOperationException ex)
                { File.AppendAllText(log, "update tamper: rejected — " + ex.Message + Environment.NewLine); }
                File.Delete(saved);
            }

            // Separate script, separate exe — never the running Seldazo.exe.
            var scratch = Path.Combine(Path.GetTempPath(), "SeldazoUpdateTest", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            var replaceThis = Path.Combine(scratch, "app old.exe");
            var withThis = Path.Combine(scratch, "app new.exe");
            // Two different system executables are copied into the scratch folder, so the
            // replacement can be proven by comparing bytes.
            File.Copy(Path.Combine(Environment.SystemDirectory, "hostname.exe"), replaceThis);
            File.Copy(Path.Combine(Environment.SystemDirectory, "whoami.exe"), withThis);
            // ping -n 4 on the loopback address lasts about three seconds, one second between four
            // echoes. Its process id is handed to WriteApplyScript as the process to wait for.
            var sleeper = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "cmd.exe", "/c ping -n 4 127.0.0.1 >nul") { CreateNoWindow = true, UseShellExecute = false })!;
            var script = UpdateService.WriteApplyScript(sleeper.Id, withThis, replaceThis, scratch);
            var started = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "cmd.exe", "/c \"" + script + "\"") { CreateNoWindow = true, UseShellExecute = false })!;
            // waited is true when the script is still running after 1.5 seconds, meaning it held
            // back while the sleeper was alive. Up to 30 more seconds are then allowed.
            var waited = !started.WaitForExit(1500);
            started.WaitForExit(30_000);
            // replaced is true when the old path now holds exactly the bytes of the file the new
            // copy came from.
            var replaced = System.MemoryExtensions.SequenceEqual(File.ReadAllBytes(replaceThis),
                System.IO.File.ReadAllBytes(Path.Combine(Environment.SystemDirectory, "whoami.exe")));
            File.AppendAllText(log, $"update apply: waited for app {waited} — replaced {replaced} — new file removed {!File.Exists(withThis)} — exit {started.ExitCode}" + Environment.NewLine);
        }
        catch (Exception ex) { File.AppendAllText(log, "UPDATE FAIL: " + ex + Environment.NewLine); }

        // The translation keys L recorded as missing during the run are written sorted, one per
        // line.
        File.WriteAllLines(Path.Combine(outDir, "missing.txt"),
            L.Missing.Order());
        File.AppendAllText(log, "missing translations: " + L.Missing.Count + Environment.NewLine);
        File.AppendAllText(log, "done" + Environment.NewLine);
        Environment.Exit(0);
    }

    /// <summary>
    /// Depth-first: each child is tested, then its own subtree is searched before the next sibling,
    /// so the first match in visual tree order wins. Returns null when none matches, and the root
    /// itself is never tested.
    /// </summary>
    private static T? FindChild<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T t) return t;
            var r = FindChild<T>(child);
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>Gives the demo products pictures, so the products screen and
    /// the POS grid render with artwork instead of the placeholder tile.</summary>
    private static void SeedImages(string outDir)
    {
        // The colours cycle by i % 4, so with four products each gets a different one.
        var colors = new[] { System.Windows.Media.Colors.OrangeRed,
            System.Windows.Media.Colors.SteelBlue, System.Windows.Media.Colors.Goldenrod,
            System.Windows.Media.Colors.SeaGreen };
        // At most four products shown in the POS get a picture.
        var products = InventoryService.Search(new ProductFilter { PosOnly = true, Take = 4 });
        for (int i = 0; i < products.Count; i++)
        {
            var dv = new System.Windows.Media.DrawingVisual();
            // One ellipse centred on the 600×400 canvas with radii 180 and 160, filled and drawn
            // with no pen.
            using (var dc = dv.RenderOpen())
                dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(colors[i % colors.Length]),
                    null, new System.Windows.Point(300, 200), 180, 160);
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                600, 400, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            // Each picture is written to the output folder as img0.png, img1.png and so on, then
            // loaded from that file into the product.
            var path = Path.Combine(outDir, $"img{i}.png");
            using (var fs = File.Create(path)) enc.Save(fs);
            ProductImageService.Set(products[i].Id, ProductImages.FromFile(path));
        }
    }

    private static void Pause(int ms)
    {
        // The deadline is in UTC. Each round pumps the dispatcher and sleeps 30 ms, so Pause(1000)
        // gives about 30 rounds with the UI still processing work.
        var stop = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < stop) { Pump(); Thread.Sleep(30); }
    }

    private static void Pump()
    {
        // Invoke at ApplicationIdle returns only after the dispatcher has worked through queued
        // higher-priority work such as binding, layout and rendering. Four rounds let work queued
        // during one round finish in the next.
        for (int i = 0; i < 4; i++)
            Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static void Save(Window w, string path)
    {
        // Layout is brought up to date first, so ActualWidth and ActualHeight below reflect the
        // current state.
        w.UpdateLayout();
        // The window's Content must be a FrameworkElement, or the cast throws.
        var root = (FrameworkElement)w.Content;
        // Render from the window's AdornerDecorator when there is one, at its
        // actual size, over the window background; right-to-left content is
        // mirrored back.
        FrameworkElement content = root;
        // Walks up the visual parents from the content and stops at the first AdornerDecorator.
        // Without one, the content itself is rendered.
        for (System.Windows.DependencyObject? d = root; d != null;
             d = System.Windows.Media.VisualTreeHelper.GetParent(d))
            if (d is System.Windows.Documents.AdornerDecorator adorner) { content = adorner; break; }

        // Each side is at least 1 pixel, since RenderTargetBitmap needs a positive size.
        int bw = (int)Math.Max(1, content.ActualWidth), bh = (int)Math.Max(1, content.ActualHeight);
        var bmp = new RenderTargetBitmap(bw, bh, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(w.Background ?? System.Windows.Media.Brushes.White, null, new Rect(0, 0, bw, bh));
            // Flips horizontally about the centre: with bw 1440 the centre is 720, so a point at x
            // 100 lands at 1340.
            if (content.FlowDirection == System.Windows.FlowDirection.RightToLeft)
                dc.PushTransform(new System.Windows.Media.ScaleTransform(-1, 1, bw / 2.0, 0));
            // The VisualBrush paints the content's current look into a rectangle of its own actual
            // size, on top of the background drawn first.
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(content), null, new Rect(0, 0, bw, bh));
        }
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>Renders an invoice as the printed page to a PNG.</summary>
    private static void RenderInvoice(Seldazo.Core.Entities.Invoice inv, string paper, double height, string file)
        => RenderDoc(PrintService.BuildInvoice(inv, paper), height, file);

    private static void RenderDoc(System.Windows.Documents.FlowDocument doc, double height, string file)
    {
        // Only the height is set here. The page width comes from the document as built.
        doc.PageHeight = height;
        var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
        // The page comes back at the paginator's PageSize, so match it to
        // the document.
        paginator.PageSize = new System.Windows.Size(doc.PageWidth, doc.PageHeight);
        // Only the first page is rendered, so content longer than the given height is cut off.
        var page = paginator.GetPage(0);
        var bmp = new RenderTargetBitmap((int)doc.PageWidth, (int)doc.PageHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        // White underneath first, so the page is not transparent where it has no ink.
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, doc.PageWidth, doc.PageHeight));
        // Both Render calls draw into the same bitmap: white first, then the page visual over it.
        bmp.Render(dv);
        bmp.Render(page.Visual);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(file); enc.Save(fs);
    }

    /// <summary>Forwards WPF binding trace messages to the smoke log.</summary>
    private sealed class FileTraceListener : System.Diagnostics.TraceListener
    {
        /// <summary>
        /// Callback that writes one line to the log.
        /// </summary>
        private readonly Action<string> _log;

        public FileTraceListener(Action<string> log)
        {
            _log = log;
        }

        /// <summary>
        /// A TraceSource writes its header (source name, event type, id) through Write and the
        /// message through WriteLine. Ignoring Write keeps only the message text in the log.
        /// </summary>
        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message)
        {
            // Null messages are dropped, and every other line is prefixed with BINDING.
            if (message != null)
                _log("BINDING: " + message);
        }
    }
}
