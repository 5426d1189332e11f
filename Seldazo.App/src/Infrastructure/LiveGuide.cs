/*
 * Drives a timed walkthrough of the running WPF app for a screen recording, so that each part of
 * the tour lines up with a narration track. Run places the main window, seeds demo data through
 * Prepare, can start a FrameRecorder, and then runs Script. Script is a long sequence of Step
 * calls, and each Step holds its body to a per-step length read from a JSON timing file, falling
 * back to 4 seconds, and logs Unix-millisecond markers to steps.log. Step bodies find controls in
 * the visual tree by their binding paths, ease a drawn pointer onto them, and type text at a set
 * pace. They then set view-model properties or execute commands directly. Every wait goes through
 * Pause, which keeps the dispatcher pumping on the same thread, and all helpers share the static
 * fields that Run sets first.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Seldazo.App.Views;
using Seldazo.App.ViewModels;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Services;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace Seldazo.App.Infrastructure;

/// <summary>Screen-recorded tour: drives the UI, types slowly, and holds each step for the length
/// read from the timing file, so the recording lines up with a narration track.</summary>
internal static class LiveGuide
{
    /// <summary>
    /// Null until Run creates it. Step dereferences it with !, so no step may run before Run.
    /// AutoFlush makes each marker reach disk straight away, even if the tour later fails.
    /// </summary>
    private static StreamWriter? _log;
    /// <summary>
    /// Maps a step id to its target length in seconds. Step and StepLeft fall back to 4 seconds for
    /// any id that is missing, and that includes every id when no timing file was loaded.
    /// </summary>
    private static Dictionary<string, double> _timing = new();
    /// <summary>
    /// Stays null when no recording path is set. MoveCursor then updates only _cursor, and the tour
    /// runs the same way without capturing frames.
    /// </summary>
    private static FrameRecorder? _rec;
    /// <summary>
    /// Screen coordinates of the drawn pointer. MoveCursor starts each move from here, so every
    /// move continues from where the last one ended.
    /// </summary>
    private static Point _cursor;
    /// <summary>
    /// Unix milliseconds at which the current step began. StepLeft measures elapsed time from this
    /// value, so Step must set it before the body runs.
    /// </summary>
    private static long _stepStart;
    /// <summary>
    /// Assigned first thing in Run. MoveRel, Heading, the lookup helpers and Step's closing sweep
    /// all read it, the sweep to tell the main window apart from the others.
    /// </summary>
    private static Window _main = null!;

    /// <summary>Records while the tour drives the UI, starting as the app becomes ready, so the
    /// narration lines up with what the camera shows.</summary>
#pragma warning disable CA1859
    public static void Run(Window main, MainViewModel vm, string outDir)
    {
        // Set before anything else, because the helpers used below and in every step resolve
        // controls and coordinates against this window.
        _main = main;

        // Optional. When the variable is unset, the file is missing, or the JSON deserializes to
        // null, _timing stays empty and every step uses the 4-second default.
        var timingPath = Environment.GetEnvironmentVariable("SELDAZO_GUIDE_TIMING");
        if (!string.IsNullOrEmpty(timingPath) && File.Exists(timingPath))
            _timing = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(
                           File.ReadAllText(timingPath)) ?? new();

        // Each line holds a step id or a marker followed by a Unix-millisecond timestamp from Now,
        // which is what lets the narration be aligned against the recording afterwards.
        _log = new StreamWriter(Path.Combine(outDir, "steps.log")) { AutoFlush = true };

        // Failing should not leave the app out of frame in front of the narration.
        try { Prepare(); } catch (Exception e) { _log.WriteLine("ERR prepare " + e.GetType().Name + ": " + e.Message); }

        // Left edge of the window in screen coordinates. It falls back to 1920 when the variable
        // is missing or does not parse as a number.
        var left = double.TryParse(Environment.GetEnvironmentVariable("SELDAZO_GUIDE_LEFT"),
                                   out var l) ? l : 1920d;
        // The window is restored to Normal before it is made borderless and fixed at 1920 by 1080
        // at the top of the screen. That way the captured area is exactly the app content, and
        // Topmost keeps other windows from covering it.
        main.WindowState = WindowState.Normal;
        main.WindowStyle = WindowStyle.None;
        main.ResizeMode = ResizeMode.NoResize;
        main.Left = left;
        main.Top = 0;
        main.Width = 1920;
        main.Height = 1080;
        main.Topmost = true;
        // The tour opens on the dashboard so that the first step's nav item and page are already
        // in place.
        vm.Navigate("dashboard");
        Pause(1.5);

        // Parked at the centre of the window, where the first sweep starts from.
        _cursor = ((FrameworkElement)main.Content).PointToScreen(new Point(960, 540));

        // Recording starts as the app becomes ready, so the commentary lines up with what the
        // camera shows instead of opening with the app still loading.
        var recPath = Environment.GetEnvironmentVariable("SELDAZO_GUIDE_RECORD");
        // Recording is optional. Without SELDAZO_GUIDE_RECORD the same script runs, and only
        // steps.log records the timing.
        if (!string.IsNullOrEmpty(recPath))
        {
            // The recorder is handed the parked pointer position, so its first frames draw the
            // pointer at the centre before any move.
            _rec = new FrameRecorder(main, recPath, 15) { Cursor = _cursor };
            _rec.Start();
            // rec0 gives the recorder's own start time and ready gives the tour's, so together
            // they give the offset between the video's first frame and the step markers.
            _log.WriteLine($"rec0 {_rec.StartedAt}");
        }
        // Every later marker in the log is measured against this timestamp and rec0.
        _log.WriteLine($"ready {Now()}");
        Pause(2.0);

        // Step already catches exceptions thrown inside each body. The finally below makes sure
        // the recorder is stopped even if something outside a body throws.
        try
        {
            Script(vm);
            _log.WriteLine($"end {Now()}");
            // A short tail after the end marker, so the last frame is not cut off at the final
            // step.
            Pause(1.5);
        }
        finally
        {
            _rec?.Stop();
        }
    }

    /// <summary>Seeds the demo database through the same services the program itself uses: an
    /// opening count for every product, customers, and a variety of sales spread over the last
    /// two weeks so the reports and the chart have something to say.</summary>
    private static void Prepare()
    {
        // No printing while seeding, and credit sales allowed for the seeded credit invoice.
        AppSettings.PrintAfterSave = false;
        // The seeded credit invoice further down pays nothing up front, so credit sales have to be
        // allowed before it is created.
        AppSettings.AllowCreditSales = true;

        // Only the first 100 products the search returns are considered. Any products beyond that
        // get no opening balance and are never sold in the seed.
        var products = InventoryService.Search(new ProductFilter { Take = 100 });
        var stock = products.Where(p => p.TrackStock).ToList();
        // The product with this barcode gets no opening balance here and is also left out of
        // saleableStock; the purchase step later scans the same barcode. Weighed products get 60
        // and others get 150.
        foreach (var p in stock.Where(p => p.Barcode != "6221034000069"))
            InventoryService.Adjust(p.Id, p.IsWeighed ? 60 : 150, MovementReason.OpeningBalance,
                                    L.T("رصيد افتتاحي"), p.CostPrice);

        // Weighed products are excluded because the seeded sale lines use whole quantities of 1 to
        // 3.
        var saleableStock = stock.Where(p => !p.IsWeighed && p.Barcode != "6221034000069").ToList();
        // Customers at indices 0 and 1 are used again below, for the part-paid invoice and the
        // credit invoice.
        var customers = new[]
        {
            CustomerService.Save(new Customer { Name = L.T("منى السيد"), Phone = "01223334445" }),
            CustomerService.Save(new Customer { Name = L.T("كريم عادل"), Phone = "01556667778" }),
            CustomerService.Save(new Customer { Name = L.T("سارة حسن"), Phone = "01098887776" }),
        };
        // This adds an address to a customer found by phone rather than to one of the three saved
        // above; the POS customer step later looks up the same number. The ! means a missing
        // customer throws, which Run's catch logs, and the rest of the seeding is then skipped.
        CustomerService.AddAddress(CustomerService.FindByPhone("01001234567")!.Id,
                                   L.T("مدينة نصر — 12 شارع عباس العقاد"));

        // A fixed seed gives the same sequence of sales on every run, as long as the product list
        // and its order stay the same.
        var rnd = new Random(11);
        // Pairs each created invoice id with the backdated time it is given after the loop.
        var sold = new List<(int id, DateTime when)>();
        // Runs from 13 days back to 1 day back, so today gets no random sales. Next(4, 9) yields 4
        // to 8 sales a day, which makes 52 to 104 invoices in all.
        for (var daysBack = 13; daysBack >= 1; daysBack--)
        {
            // Upper bound exclusive: each day gets between 4 and 8 invoices.
            var perDay = rnd.Next(4, 9);
            for (var n = 0; n < perDay; n++)
            {
                // Ordering by a random key shuffles the products, and then 1 to 4 of them are
                // taken, each with a quantity of 1 to 3. Next's upper bounds are exclusive.
                var lines = saleableStock.OrderBy(_ => rnd.Next()).Take(rnd.Next(1, 5))
                    .Select(p => new InvoiceLineRequest { ProductId = p.Id, Qty = rnd.Next(1, 4), UnitPrice = p.SellPrice })
                    .ToList();
                // The total is computed through the same Preview path as a sale, including each
                // product's tax rate. Paying exactly this amount leaves each seeded invoice fully
                // paid.
                var total = SalesService.Preview(InvoiceType.Sale, lines.Select(x => new LineInput
                {
                    Qty = x.Qty, UnitPrice = x.UnitPrice,
                    TaxRate = InventoryService.TaxRateOf(saleableStock.First(p => p.Id == x.ProductId), null),
                }).ToList()).Total;

                // Mix payment methods so the accounts and end-of-day report have something in them.
                var card = n % 3 == 1;
                // Card when n % 3 == 1, so invoices 1, 4 and 7 of a day; no customer when n % 4 ==
                // 0, so 0, 4 and 8. For example, invoice 4 is a card sale with no customer, and
                // invoice 2 is cash for a random customer.
                var request = new InvoiceRequest
                {
                    Type = InvoiceType.Sale, Lines = lines,
                    PaidCash = card ? 0 : total, PaidCard = card ? total : 0,
                    CustomerId = n % 4 == 0 ? null : customers[rnd.Next(customers.Length)].Id,
                };
                // The invoice is created with the current time, and the matching backdated time is
                // only recorded here. The database is updated in one pass after the loop.
                var created = SalesService.CreateInvoice(request);
                // The time of day falls between 10:00 and 20:59, because Next(0, 11) adds 0 to 10
                // hours and Next(0, 60) adds 0 to 59 minutes.
                sold.Add((created.Id, DateTime.Today.AddDays(-daysBack).AddHours(10 + rnd.Next(0, 11))
                              .AddMinutes(rnd.Next(0, 60))));
            }
        }

        // A partly paid sale today for the first customer.
        var first = saleableStock.Take(2)
            .Select(p => new InvoiceLineRequest { ProductId = p.Id, Qty = 3, UnitPrice = p.SellPrice }).ToList();
        // Three each of the first two saleable products, with only 50 paid in cash. The invoice is
        // not added to sold, so it keeps today's date.
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, Lines = first, PaidCash = 50, CustomerId = customers[0].Id
        });

        // Backdate every sold invoice so the dashboard chart and the monthly report show the
        // whole range instead of a single bar for today.
        using (var db = Db.Create())
        {
            // Id to backdated time. Ids are unique because each comes from a separate
            // CreateInvoice call, so ToDictionary does not hit duplicates.
            var ids = sold.ToDictionary(x => x.id, x => x.when);
            // The invoices are loaded and changed in one context, so the single SaveChanges below
            // writes every new CreatedAt together.
            foreach (var invoice in db.Invoices.Where(i => ids.Keys.Contains(i.Id)).ToList())
                invoice.CreatedAt = ids[invoice.Id];
            db.SaveChanges();
        }

        // A credit invoice for the second customer, so the customers screen has a due balance.
        try
        {
            // The fourth saleable product, ten units, with nothing paid. This try and the next one
            // each log their own failure, so one failing does not stop the other.
            var credit = saleableStock.Skip(3).Take(1)
                .Select(p => new InvoiceLineRequest { ProductId = p.Id, Qty = 10, UnitPrice = p.SellPrice }).ToList();
            SalesService.CreateInvoice(new InvoiceRequest
            {
                Type = InvoiceType.Sale, Lines = credit, PaidCash = 0, CustomerId = customers[1].Id
            });
        }
        catch (Exception e) { _log?.WriteLine("ERR prepare-credit " + e.Message); }

        // A percentage offer on the dairy category.
        try
        {
            // The category is matched by its localized name. If none matches, CategoryId is saved
            // as null.
            var dairy = InventoryService.GetCategories(true).FirstOrDefault(c => c.Name == L.T("ألبان وأجبان"));
            // A 10 percent offer of kind "percent". It is saved even when the dairy category was
            // not found.
            PromoService.SaveOffer(new Offer
            {
                Name = L.T("خصم الألبان 10%"),
                Kind = "percent",
                Percent = 10,
                CategoryId = dairy?.Id,
            });
        }
        catch (Exception e) { _log?.WriteLine("ERR prepare-offer " + e.Message); }
    }

    /// <summary>Forms and lists, in the same order as the on-screen tour. Each one waits for the
    /// step's fixed duration before moving on, so the recording keeps to the commentary.</summary>
    private static void Script(MainViewModel vm)
    {
        // Step 0: the pointer rests on the dashboard entry, then moves into the page.
        Step("d_intro", () =>
        {
            // FindNav scrolls the nav list so the entry is realized. MoveTo does nothing if no
            // container comes back.
            var nav = FindNav(vm, "dashboard");
            MoveTo(nav);
            Pause(1.2);
            // Fractions of the content area: 55 percent across and 35 percent down.
            MoveRel(0.55, 0.35);
        });
        Step("d_firstrun", () =>
        {
            // Popup shows the window without blocking, so the script can keep driving it. FindName
            // resolves x:Name entries in the window's name scope, and the as casts yield null for
            // anything missing, which Type then ignores.
            var w = Popup(new FirstRunWindow());
            Type(w.FindName("ShopName") as TextBox, L.T("ماركت البركة"));
            // Choosing this reveals the section that the other options do not apply to; the pause
            // after is to let that part of the form come into view before the next field.
            if (w.FindName("BizSuper") is RadioButton super)
            {
                MoveTo(super);
                Pause(0.3);
                // The radio button is checked directly after the pointer reaches it, rather than
                // clicked.
                super.IsChecked = true;
            }
            Pause(0.8);
            Show(w.FindName("MarketBox") as FrameworkElement);
            Pause(0.8);
            Type(w.FindName("FullName") as TextBox, L.T("مدير المحل"));
            Type(w.FindName("Username") as TextBox, "admin"); // last, before its hold and close

            // What fills the step's remainder beyond its spoken text.
            Pause(StepLeft("d_firstrun") - 0.5);
            // keepRemainder is false because the pause above has already used the step's
            // remainder. Step's own hold would have added another half second or more.
            w.Close();
        }, keepRemainder: false);

        Step("d_login", () =>
        {
            // Follows the same pattern as the first-run window: fill the form, rest on the default
            // button, then close before the step ends.
            var w = Popup(new LoginWindow());
            Type(w.FindName("Username") as TextBox, "admin");
            // The password box has no bindable text, so it is filled through TypePassword.
            if (w.FindName("Password") is PasswordBox pw) TypePassword(pw, "1234");
            Pause(0.6);
            // Rests on the window's default button, which is never pressed.
            MoveTo(FindAll<Button>(w).FirstOrDefault(b => b.IsDefault));
            // Rest of the step's own time on the login window before it closes.
            Pause(StepLeft("d_login") - 0.5);
            w.Close();
        }, keepRemainder: false);

        Step("d_dash", () =>
        {
            // ClickNav points at the nav entry and then navigates through the view model, so the
            // page switch does not depend on a real click.
            ClickNav(vm, "dashboard");
            // TextByPath matches TextBlocks bound to these paths exactly as written in the
            // binding, and falls back to a TextBox bound to the same path.
            foreach (var path in new[] { "Data.TodaySales", "Data.TodayCount",
                                         "Data.TodayProfit", "Data.TodayCash" })
            {
                Show(TextByPath(_main, path));
                Pause(0.7);
            }
        });

        Step("d_dash_chart", () =>
        {
            // Heading finds a visible TextBlock whose text equals the localized heading.
            Heading("المبيعات — آخر 14 يوم");
            Pause(1.4);
            Show(TextByPath(_main, "Data.MonthSales"));
            Pause(0.6);
            Show(TextByPath(_main, "Data.MonthProfit"));
        });

        Step("d_dash_alerts", () =>
        {
            foreach (var path in new[] { "Data.LowStockCount", "Data.ExpiringCount",
                                         "Data.CustomersDue", "Data.SuppliersDue" })
            {
                Show(TextByPath(_main, path));
                Pause(0.7);
            }
            // Only hovered over; the send-summary command is not executed.
            MoveTo(ButtonByCommand(_main, "SendSummaryCommand"));
        });

        Step("set_shop", () =>
        {
            ClickNav(vm, "settings");
            // Show only points at a field, while Type replaces its text. So shop name, WhatsApp
            // and tax number keep their current values, and phone and address are overwritten.
            Show(TextByBinding(_main, "ShopName"));
            Type(TextByBinding(_main, "ShopPhone"), "0223456789");
            Show(TextByBinding(_main, "OwnerWhatsApp"));
            Pause(0.4);
            Type(TextByBinding(_main, "ShopAddress"), L.T("شارع الثورة — مصر الجديدة"));
            Show(TextByBinding(_main, "TaxNumber"));
            Pause(0.4);
            Show(TextByBinding(_main, "ReceiptFooter"));
        });

        Step("set_biz", () =>
        {
            // Found through the combo's SelectedItem binding path. Nothing is selected here.
            Show(ComboBySelected(_main, "Business"));
            Pause(1.0);
            // Each flag is found by its IsChecked binding path and shown in turn. None of them is
            // toggled.
            foreach (var flag in new[] { "FGrid", "FPacks", "FWeighed", "FExpiry" })
            {
                Show(CheckByBinding(_main, flag));
                Pause(0.5);
            }
        });

        Step("set_modules", () =>
        {
            foreach (var flag in new[] { "ShiftCloseEnabled", "AccountingEnabled", "ModLoyalty",
                                         "ModInstallments", "ModProcurement", "ModBi" })
            {
                Show(CheckByBinding(_main, flag));
                Pause(0.45);
            }
        });

        Step("set_tax", () =>
        {
            Show(TextByBinding(_main, "TaxRate"));
            Pause(0.6);
            Show(CheckByBinding(_main, "PricesIncludeTax"));
            Pause(0.6);
            Show(CheckByBinding(_main, "AllowCreditSales"));
            Pause(0.6);
            Show(CheckByBinding(_main, "BlockNegativeStock"));
            Pause(0.6);
            Show(CheckByBinding(_main, "BlockBelowCost"));
            Pause(0.6);
        });

        Step("set_print", () =>
        {
            Show(ComboBySelected(_main, "ReceiptPaper"));
            Pause(0.6);
            Show(CheckByBinding(_main, "PrintAfterSave"));
            Pause(0.5);
            Show(ComboBySelected(_main, "LabelSize"));
            Pause(0.6);
            Show(CheckByBinding(_main, "LabelShowPrice"));
        });

        Step("set_scale", () =>
        {
            Heading("باركود الميزان (الأصناف بالوزن)");
            Pause(0.6);
            Show(TextByBinding(_main, "ScalePrefixes"));
            Pause(0.6);
            Show(CheckByBinding(_main, "ScaleEnabled"));
            Pause(0.5);
            // Finds the save button by its localized caption and falls back to its command binding
            // if no button has that text.
            Show(ButtonByText(_main, "حفظ الإعدادات") ?? ButtonByCommand(_main, "SaveCommand"));
        });

        // These locals are captured by the lambdas that follow and filled in by earlier steps. If
        // an earlier step failed, the ! uses in later steps throw, and Step logs that as an error
        // for the later step.
        ProductsViewModel? products = null;
        ProductWindow? win = null;
        ProductEditViewModel? editVm = null;
        Step("p_list", () => { ClickNav(vm, "products"); products = vm.CurrentPage as ProductsViewModel;
            Show(GridBySelected(_main, "Selected")); Pause(0.8);
            // The finalize action sets the view-model property directly, so the search applies
            // whether or not the text box binding has pushed the typed text yet.
            Type(TextByBinding(_main, "Search")!, L.T("بيبسي"), () => { products!.Search = L.T("بيبسي"); });
            Pause(1.4);
            // With an empty string Type clears the box, and its typing loop does not run because
            // the lengths already match. Only the finalize that resets the search follows.
            Type(TextByBinding(_main, "Search")!, "", () => { products!.Search = ""; });
        });

        Step("p_filter", () =>
        {
            // SelectCombo points at the combo and then assigns the filter on the view model. If no
            // category has that name, the filter becomes null.
            SelectCombo(ComboBySelected(_main, "FilterCategory"),
                 () => { products!.FilterCategory = products.Categories.FirstOrDefault(c => c.Name == L.T("مشروبات")); });
            Pause(1.2);
            // Restored, and shown over the full list again before moving on.
            SelectCombo(ComboBySelected(_main, "FilterCategory"), () => { products!.FilterCategory = null; });
            Show(CheckByBinding(_main, "LowOnly"));
            Pause(0.3);
            // The low-stock filter is switched on and off directly through the view model. The
            // check box itself is only pointed at.
            products!.LowOnly = true;
            Pause(1.4);
            products!.LowOnly = false;
            Show(TextByBinding(_main, "Summary"));
        });

        Step("p_new", () =>
        {
            MoveTo(ButtonByCommand(_main, "AddCommand"));
            Pause(0.4);
            // The edit view model is kept in editVm, so the following steps can set values on it
            // while the same window stays open.
            win = (ProductWindow)Popup(new ProductWindow(null, null));
            editVm = win.Vm;
            Type(TextByBinding(win, "Name")!, L.T("عسل نحل 500 جم"));
            SelectCombo(ComboBySelected(win, "Category"),
                 () => { editVm!.Category = editVm.Categories.FirstOrDefault(c => c.Name == L.T("بقالة جافة")) ?? editVm.Categories.FirstOrDefault(); });
            MoveTo(ButtonByCommand(win, "GenerateBarcodeCommand"));
            Pause(0.3);
            // Executes the command the hovered button is bound to, instead of clicking the button.
            editVm.GenerateBarcodeCommand.Execute(null);
            Pause(0.5);
            Type(TextByBinding(win, "Unit")!, L.T("برطمان"), () => { editVm!.Unit = L.T("برطمان"); });
        });

        Step("p_prices", () =>
        {
            // Each price is typed as text and then set as a number on the view model, so the value
            // does not depend on how the binding parses the text.
            Type(TextByBinding(win!, "SellPrice")!, "120", () => editVm!.SellPrice = 120);
            Type(TextByBinding(win!, "CostPrice")!, "92", () => editVm!.CostPrice = 92);
            // Shown after both prices are in, so the margin reflects a sell price of 120 against a
            // cost of 92.
            Show(TextByBinding(win!, "MarginText"));
            Pause(0.6);
            Type(TextByBinding(win!, "WholesalePrice")!, "110", () => editVm!.WholesalePrice = 110);
        });

        Step("p_pack", () =>
        {
            Type(TextByBinding(win!, "PackUnit")!, L.T("كرتونة"), () => editVm!.PackUnit = L.T("كرتونة"));
            Type(TextByBinding(win!, "PackQty")!, "12", () => editVm!.PackQty = 12);
            Type(TextByBinding(win!, "PackPrice")!, "1380", () => editVm!.PackPrice = 1380);
            Type(TextByBinding(win!, "MinQty")!, "6", () => editVm!.MinQty = 6);
        });

        Step("p_save", () =>
        {
            // The opening quantity is the last value set before saving.
            Type(TextByBinding(win!, "OpeningQty")!, "24", () => editVm!.OpeningQty = 24);
            Show(CheckByBinding(win!, "ShowInPos"));
            Pause(0.6);
            MoveTo(ButtonByCommand(win!, "SaveCommand"));
            Pause(0.5);
            try { editVm!.SaveCommand.Execute(null); } catch (System.InvalidOperationException) { }
            // The window is closed whether or not the save went through.
            win!.Close();
            Pause(0.5);
            // The list should show the new item without a manual refresh.
            if (vm.CurrentPage is ProductsViewModel pv)
            {
                // Saved is null when nothing was stored, and then the list is left as it is.
                var saved = editVm?.Saved;
                if (saved is not null)
                {
                    // The list is reloaded and then matched by Id, because the reloaded rows are
                    // new objects and a match by reference would not find the saved product.
                    pv.LoadCommand.Execute(null);
                    pv.Selected = pv.Products.FirstOrDefault(x => x.Id == saved.Id);
                    Show(RowOf(GridBySelected(_main, "Selected"), pv.Selected));
                }
            }
        });

        // Pairs of a command path and a CommandParameter. A null parameter matches any button with
        // that path.
        Step("p_actions", () =>
        {
            // The product's own actions, one at a time so each is what the camera is on.
            foreach (var (cmd, param) in new[]
            {
                ("EditCommand", (string?)null),
                ("QuickPriceCommand", null),
                ("AdjustCommand", "opening"),
                ("AdjustCommand", "damage"),
                ("PrintLabelCommand", null),
            })
            {
                // The parameter tells apart the two buttons that share AdjustCommand. It is
                // compared with Equals, so strings match by value.
                MoveTo(ButtonByCommand(_main, cmd, param));
                Pause(0.6);
            }
            MoveTo(ButtonByCommand(_main, "ExportExcelCommand"));
            Pause(0.6);
            MoveTo(ButtonByCommand(_main, "ImportExcelCommand"));
        });

        // SelectTab uses the first visible TabControl it finds, and ignores any index past its
        // item count.
        Step("p_tabs", () => { SelectTab(1); Pause(1.2); SelectTab(2); // الحركة
            // The movements tab needs its data loaded explicitly after the tab is switched.
            if (vm.CurrentPage is ProductsViewModel pv2) pv2.LoadMovementsCommand.Execute(null); Pause(1.2);
            SelectTab(3); Pause(1.2); SelectTab(4);
            if (vm.CurrentPage is ProductsViewModel pv3)
            {
                MoveTo(ButtonByCommand(_main, "LoadCountCommand"));
                Pause(0.3);
                pv3.LoadCountCommand.Execute(null);
            }
        });

        PurchaseViewModel? pu = null;
        // The first supplier in the list is chosen, and its balance field is shown before the
        // reference is typed.
        Step("pu_new", () => { ClickNav(vm, "purchases"); pu = vm.CurrentPage as PurchaseViewModel;
            SelectCombo(ComboBySelected(_main, "Supplier"),
                 () => { pu!.Supplier = pu!.Suppliers.FirstOrDefault(); });
            Show(TextByBinding(_main, "SupplierBalance"));
            Pause(0.4);
            Type(TextByBinding(_main, "SupplierRef")!, "INV-8842", () => pu!.SupplierRef = "INV-8842");
        });

        Step("pu_lines", () =>
        {
            // Each barcode is typed into the search box and then scanned through the view model's
            // command, adding one purchase line per code.
            foreach (var code in new[] { "6221034000069", "6221034000076" })
            {
                Type(TextByBinding(_main, "Search")!, code, () => pu!.Search = code);
                Pause(0.3);
                pu!.ScanCommand.Execute(null);
                Pause(0.8);
            }

            // Raise the first line's quantity so the payment boxes have a real total behind them.
            var first = pu!.Lines.FirstOrDefault();
            // The quantity is set on the line object itself. There is no text box involved here.
            if (first is not null) { first.Qty = 40; Pause(0.4); }
            Show(GridBySelected(_main, "SelectedLine"));
        });

        Step("pu_pay", () =>
        {
            Show(TextByBinding(_main, "Total"));
            Pause(0.6);
            // Math.Round on a decimal rounds a midpoint to the even neighbour. For example, a
            // total of 1,235 gives 617.5, which rounds to 618, and Remaining then shows 617.
            var half = Math.Round(pu!.Total / 2, 0);
            Type(TextByBinding(_main, "PaidCash")!, half.ToString("0"), () => pu!.PaidCash = half);
            Show(TextByBinding(_main, "Remaining"));
            Pause(0.6);
            MoveTo(ButtonByCommand(_main, "SaveCommand"));
            Pause(0.4);
            // Saved through the command after the pointer has rested on its button.
            pu!.SaveCommand.Execute(null);
            Pause(0.6);
            Show(TextByBinding(_main, "Status"));
        });

        SuppliersViewModel? sv = null;
        Step("su_list", () =>
        {
            ClickNav(vm, "suppliers"); sv = vm.CurrentPage as SuppliersViewModel;
            // The first supplier's row is pointed at first and selected afterwards, so the camera
            // arrives before the details change.
            var first = sv!.Suppliers.FirstOrDefault();
            if (first is not null) { Show(RowOf(GridBySelected(_main, "Selected"), first)); Pause(0.3); sv.Selected = first; }
            Pause(0.6);
            Show(TextByBinding(_main, "Phone"));
            Pause(0.6);
            SelectTab(0);
            // The statement is loaded through its command, after tab 0 has been selected.
            sv!.LoadStatementCommand.Execute(null);
        });

        Step("su_pay", () =>
        {
            // The payment amount and notes are set on the view model before the pay command runs,
            // and the refreshed statement text is shown after it.
            Type(TextByBinding(_main, "PayAmount")!, "1000", () => sv!.PayAmount = 1000);
            Type(TextByBinding(_main, "PayNotes")!, L.T("دفعة من الحساب"), () => sv!.PayNotes = L.T("دفعة من الحساب"));
            MoveTo(ButtonByCommand(_main, "PayToCommand"));
            Pause(0.4);
            sv!.PayToCommand.Execute(null);
            Pause(0.6);
            Show(TextByBinding(_main, "StatementInfo"));
        });

        PosViewModel? pos = null;
        int? firstSale = null;
        Step("s_open", () => { ClickNav(vm, "pos"); pos = vm.CurrentPage as PosViewModel;
            Show(TextByBinding(_main, "Search")); Pause(0.6);
            // The category list is found by its SelectedItem binding path, the same test the
            // s_tiles step uses.
            Show(FindAll<ListBox>(_main).FirstOrDefault(lb => BindPath(lb, Selector.SelectedItemProperty) == "SelectedCategory"));
            Pause(0.6);
            // The item a cashier is about to adjust, so the edit between here and the payment is
            // about that item.
            Show(TileButton(pos!, L.T("أرز الضحى 1 كجم")));
        });

        Step("s_scan", () =>
        {
            // Each scan types a code into the search box, sets Search on the view model, and then
            // runs ScanCommand.
            Type(TextByBinding(_main, "Search")!, "6221034000038", () => pos!.Search = "6221034000038");
            Pause(0.3);
            pos!.ScanCommand.Execute(null);
            Pause(1.0);
            // This text carries a prefix before the barcode and is passed to ScanCommand
            // unchanged.
            Type(TextByBinding(_main, "Search")!, "3*6221034000052", () => pos!.Search = "3*6221034000052");
            Pause(0.3);
            pos!.ScanCommand.Execute(null);
        });

        Step("s_search", () =>
        {
            Type(TextByBinding(_main, "Search")!, L.T("تونة"), () => pos!.Search = L.T("تونة"));
            Pause(0.9);
            // The results grid is recognised by ItemsSource being the same collection object as
            // SearchResults.
            var g = FindAll<DataGrid>(_main).FirstOrDefault(x => x.ItemsSource == pos!.SearchResults);
            var first = pos!.SearchResults.FirstOrDefault();
            // The first result is pointed at and then added through AddResultCommand with that
            // item.
            if (first is not null) { Show(RowOf(g, first)); Pause(0.4); pos.AddResultCommand.Execute(first); }
        });

        Step("s_tiles", () =>
        {
            // The container can be null if the list has not realized the item; Show ignores a
            // null.
            var cats = FindAll<ListBox>(_main).FirstOrDefault(lb => BindPath(lb, Selector.SelectedItemProperty) == "SelectedCategory");
            var cat = pos!.Categories.FirstOrDefault(c => c.Name == L.T("ألبان وأجبان"));
            if (cats is not null && cat is not null)
            {
                Show(cats.ItemContainerGenerator.ContainerFromItem(cat) as FrameworkElement);
                Pause(0.3);
                // Changing the category is what fills Tiles with that category's products. The
                // lookup by name below depends on this.
                pos.SelectedCategory = cat;
            }
            Pause(0.8);
            foreach (var name in new[] { L.T("لبن جهينة 1 لتر"), L.T("جبنة دومتي 500 جم") })
            {
                Show(TileButton(pos, name));
                Pause(0.3);
                // The tile's button is used only for pointing. The item is added through the
                // command with the tile object.
                var tile = pos.Tiles.FirstOrDefault(t => t.Name == name);
                if (tile is not null) pos.AddTileCommand.Execute(tile);
                Pause(0.5);
            }
            // Sets the category back to the first one, so later steps see the default tile set.
            pos.SelectedCategory = pos.Categories.FirstOrDefault();
        });

        Step("s_qty", () =>
        {
            // A customer adds more by touching the line again, and turns a pack into single bottles.
            var milk = pos!.Lines.FirstOrDefault(x => x.Description == L.T("لبن جهينة 1 لتر"));
            if (milk is not null)
            {
                pos.SelectedLine = milk;
                // Row buttons bind to a command on the page's DataContext, so the button for this
                // line is the one whose CommandParameter is this very line object.
                MoveTo(FindAll<Button>(_main).FirstOrDefault(b => BindPath(b, ButtonBase.CommandProperty) == "DataContext.PlusCommand" && b.CommandParameter == milk));
                Pause(0.3);
                // The command is executed twice, which raises the quantity by two presses.
                pos.PlusCommand.Execute(milk); Pause(0.5);
                pos.PlusCommand.Execute(milk);
            }
            Pause(0.8);
            // The first line that has a pack, whichever product it is.
            var packLine = pos.Lines.FirstOrDefault(x => x.HasPack);
            if (packLine is not null)
            {
                MoveTo(FindAll<Button>(_main).FirstOrDefault(b => BindPath(b, ButtonBase.CommandProperty) == "DataContext.TogglePackCommand" && b.CommandParameter == packLine));
                Pause(0.4);
                pos.TogglePackCommand.Execute(packLine);
            }
        });

        Step("s_discount", () =>
        {
            // The discount dialog holds for the step's time less two seconds.
            MoveTo(ButtonByCommand(_main, "SetInvoiceDiscountCommand"));
            Pause(0.4);
            // The dialog holds for the step's remaining time minus two seconds, and PromptShow
            // keeps at least 0.6 seconds.
            PromptShow(L.T("خصم على الفاتورة"), L.T("المبلغ — أو نسبة زي 10%"), "5%",
                       StepLeft("s_discount") - 2);
            // The dialog only displays the typed text; the discount is worked out here and
            // assigned. Each line is qty times price rounded to 2 places, minus its discount, and
            // then 5 percent of the sum is taken. For example, lines of 37.50 and 40.00 with a
            // 2.00 discount give 75.50, whose 5 percent is 3.775, and that rounds to even as 3.78.
            var subtotal = pos!.Lines.Sum(x => Math.Round(x.Qty * x.UnitPrice, 2) - x.Discount);
            pos.InvoiceDiscount = Math.Round(subtotal * 5m / 100m, 2);
            Pause(0.6);
            Show(TextByBinding(_main, "DiscountTotal"));
        });

        Step("s_customer", () =>
        {
            // The same number Prepare gave an address to, so the lookup brings up customer details
            // and a delivery address.
            Type(TextByBinding(_main, "CustomerPhone")!, "01001234567", () => pos!.CustomerPhone = "01001234567");
            Pause(0.3);
            pos!.LookupCustomerCommand.Execute(null);
            Pause(0.8);
            Show(TextByBinding(_main, "CustomerInfo"));
            Pause(0.5);
            Show(TextByBinding(_main, "DeliveryAddress"));
        });

        Step("s_pay", () =>
        {
            Show(TextByBinding(_main, "Total"));
            Pause(0.6);
            // A round note above the total, so there is change to give back.
            var tendered = Math.Ceiling(pos!.Total / 100m) * 100m + 100;
            Type(TextByBinding(_main, "Tendered")!, tendered.ToString("0"),
                 () => pos!.Tendered = tendered);
            Show(TextByBinding(_main, "Change"));
            Pause(0.8);
            // The correction the cashier can make with one press instead of typing a number.
            foreach (var cmd in new[] { "PayAllCardCommand", "PayAllTransferCommand", "PayLaterCommand", "PayAllCashCommand" })
            {
                // Each payment shortcut is only hovered over. None of them is executed.
                MoveTo(ButtonByCommand(_main, cmd));
                Pause(0.45);
            }
        });

        Step("s_save", () =>
        {
            MoveTo(ButtonByCommand(_main, "PayCommand"));
            Pause(0.5);
            // The sale's id is read back from the database right after paying. If none of the
            // three most recent invoices is a sale, LastSale throws, firstSale stays null, and the
            // receipt and return steps fall back.
            pos!.PayCommand.Execute(null);
            firstSale = LastSale();
            Pause(0.6);
            Show(TextByBinding(_main, "StatusMessage"));
        });

        Step("s_receipt", () =>
        {
            // keepRemainder is false because Receipt holds the window until 0.4 seconds before the
            // step's time is up and closes it itself.
            if (firstSale is not null) Receipt(firstSale.Value);
            // The receipt window is closed by Receipt(); the rest of the step is its hold.
        }, keepRemainder: false);

        Step("s_split", () =>
        {
            // A new invoice, paid in two methods at once.
            Type(TextByBinding(_main, "Search")!, "6221034000113", () => pos!.Search = "6221034000113");
            pos!.ScanCommand.Execute(null);
            Pause(0.5);
            Type(TextByBinding(_main, "Search")!, "6221034000076", () => pos!.Search = "6221034000076");
            pos.ScanCommand.Execute(null);
            Pause(0.5);

            // 40 percent of the total rounded to a whole number goes to cash, and the rest to
            // card. For example, 255.70 gives 102.28, which rounds to 102, leaving 153.70, which
            // is typed as "153.7".
            var cashPart = Math.Round(pos.Total * 0.4m, 0);
            Type(TextByBinding(_main, "PaidCash")!, cashPart.ToString("0"), () => pos.PaidCash = cashPart);
            var rest = pos.Total - cashPart;
            Type(TextByBinding(_main, "PaidCard")!, rest.ToString("0.##"), () => pos.PaidCard = rest);
            Show(TextByBinding(_main, "Remaining"));
            Pause(0.6);
            MoveTo(ButtonByCommand(_main, "PayCommand"));
            Pause(0.4);
            pos.PayCommand.Execute(null);
        });

        Step("s_credit", () =>
        {
            Type(TextByBinding(_main, "Search")!, "6221034000021", () => pos!.Search = "6221034000021");
            pos!.ScanCommand.Execute(null);
            // One more unit on the first line. FirstOrDefault passes null if the scan added
            // nothing.
            pos.PlusCommand.Execute(pos.Lines.FirstOrDefault());
            Pause(0.4);
            // A number not among the seeded customers, so a name is typed after the lookup. Paying
            // 50 leaves a remainder, which is shown.
            Type(TextByBinding(_main, "CustomerPhone")!, "01112223334", () => pos.CustomerPhone = "01112223334");
            pos.LookupCustomerCommand.Execute(null);
            Type(TextByBinding(_main, "CustomerName")!, L.T("محمد علي"), () => pos.CustomerName = L.T("محمد علي"));
            Type(TextByBinding(_main, "PaidCash")!, "50", () => pos.PaidCash = 50);
            Show(TextByBinding(_main, "Remaining"));
            Pause(0.6);
            MoveTo(ButtonByCommand(_main, "PayCommand"));
            Pause(0.4);
            pos.PayCommand.Execute(null);
        });

        Step("s_hold", () =>
        {
            Type(TextByBinding(_main, "Search")!, "6221034000045", () => pos!.Search = "6221034000045");
            pos!.ScanCommand.Execute(null);
            Pause(0.5);
            MoveTo(ButtonByCommand(_main, "HoldCommand"));
            Pause(0.4);
            pos.HoldCommand.Execute(null);
            Pause(1.2);
            // Reopen it, which is what a held order is for.
            var held = pos!.HeldOrders.FirstOrDefault();
            if (held is not null)
            {
                var openHeld = FindAll<Button>(_main).FirstOrDefault(b => BindPath(b, ButtonBase.CommandProperty) == "DataContext.OpenHeldCommand");
                MoveTo(openHeld);
                Pause(0.4);
                pos.OpenHeldCommand.Execute(held);
            }
        });

        Step("s_return", () =>
        {
            // A return against the first sale of the tour.
            pos!.ClearInvoiceCommand.Execute(null);
            Pause(0.3);
            // Found by the IsChecked binding path. The mode is then set both through the command
            // and directly.
            MoveTo(FindAll<RadioButton>(_main).FirstOrDefault(r => BindPath(r, ToggleButton.IsCheckedProperty) == "IsReturn"));
            Pause(0.4);
            pos.SetReturnCommand.Execute(null);
            pos.IsReturn = true;
            Pause(0.6);
            // An empty number is typed when the first sale's id was not captured. The ! assumes
            // the invoice can be read back.
            var number = firstSale is null ? "" : SalesService.GetInvoice(firstSale.Value)!.Number;
            Type(TextByBinding(_main, "ReturnInvoice")!, number, () => pos.ReturnInvoice = number);
            MoveTo(ButtonByCommand(_main, "LoadReturnInvoiceCommand"));
            Pause(0.3);
            pos.LoadReturnInvoiceCommand.Execute(null);
            Pause(0.6);
            Show(TextByBinding(_main, "ReturnInfo"));
        });

        Step("s_return_save", () =>
        {
            // Only the first line is returned; the others are removed.
            foreach (var line in pos!.Lines.Skip(1).ToList())
            {
                // Each line's remove button is found by its command path and by having that line
                // object as its parameter.
                MoveTo(FindAll<Button>(_main).FirstOrDefault(b =>
                    BindPath(b, ButtonBase.CommandProperty) == "DataContext.RemoveLineCommand" && b.CommandParameter == line));
                Pause(0.25);
                pos.RemoveLineCommand.Execute(line);
            }
            Pause(0.4);
            Type(TextByBinding(_main, "Notes")!, L.T("العبوة مفتوحة"), () => pos.Notes = L.T("العبوة مفتوحة"));

            MoveTo(ButtonByCommand(_main, "PayCommand"));
            Pause(0.4);
            pos.PayCommand.Execute(null);
            Pause(0.6);
            Show(TextByBinding(_main, "StatusMessage"));
        });

        Step("i_list", () => { ClickNav(vm, "invoices");
            if (vm.CurrentPage is InvoicesViewModel iv)
            {
                // The third invoice in the list, if there is one, is selected before its action
                // buttons are pointed at.
                var first = iv.Invoices.Skip(2).FirstOrDefault();
                if (first is not null) { Show(RowOf(GridBySelected(_main, "Selected"), first)); Pause(0.3); iv.Selected = first; }
            }
            Pause(0.8);
            // The invoice actions are only hovered over, one after another. None of them is
            // executed.
            foreach (var cmd in new[] { "ReprintCommand", "ReturnCommand", "VoidCommand", "IssueTaxCommand" })
            {
                MoveTo(ButtonByCommand(_main, cmd));
                Pause(0.6);
            }
        });

        CustomersViewModel? cv = null;
        Step("c_list", () => { ClickNav(vm, "customers"); cv = vm.CurrentPage as CustomersViewModel;
            // The customer with the highest balance, which after seeding is one holding an unpaid
            // amount.
            var first = cv!.Customers.OrderByDescending(c => c.Balance).FirstOrDefault();
            if (first is not null) { Show(RowOf(GridBySelected(_main, "Selected"), first)); Pause(0.3); cv.Selected = first; }
            Pause(0.8);
            Show(TextByBinding(_main, "EditPhone"));
            Pause(0.5);
            Show(TextByBinding(_main, "EditAddress"));
            Pause(0.5);
            Show(TextByBinding(_main, "NewAddress"));
        });

        Step("c_collect", () =>
        {
            Show(TextByBinding(_main, "Selected.Balance"));
            Pause(0.5);
            // The smaller of 100 and the balance rounded down, with 100 used when nothing is
            // selected. For example, 57.80 gives 57 and 340 gives 100, while a zero balance gives
            // 0.
            var amount = Math.Min(100m, Math.Floor(cv!.Selected?.Balance ?? 100));
            Type(TextByBinding(_main, "PaymentAmount")!, amount.ToString("0"), () => cv.PaymentAmount = amount);
            MoveTo(ButtonByCommand(_main, "CollectCommand"));
            Pause(0.4);
            cv.CollectCommand.Execute(null);
            Pause(0.6);
            MoveTo(ButtonByCommand(_main, "ImportExcelCommand"));
        });

        Step("l_view", () =>
        {
            ClickNav(vm, "loyalty");
            Pause(0.8);
            SelectTab(1);
            Pause(1.2);
            SelectTab(2);
            Pause(1.0);
            // Shown after the third tab is selected, where the EarnPer field is expected to be
            // visible.
            Show(TextByBinding(_main, "EarnPer"));
        });

        Step("in_view", () =>
        {
            ClickNav(vm, "installments");
            Pause(0.6);
            // Each field is found by its Text binding path and only pointed at.
            foreach (var f in new[] { "Down", "Count", "Interest" })
            {
                Show(TextByBinding(_main, f));
                Pause(0.6);
            }
            // Only hovered over; nothing is created.
            MoveTo(ButtonByCommand(_main, "CreateCommand"));
        });

        Step("e_add", () =>
        {
            ClickNav(vm, "expenses");
            var expenses = vm.CurrentPage as ExpensesViewModel;
            // The second active category, or the first one when there is only one.
            SelectCombo(ComboBySelected(_main, "NewCategory"),
                        () => expenses!.NewCategory = expenses.ActiveCategories.Skip(1).FirstOrDefault() ?? expenses.ActiveCategories.FirstOrDefault());
            Type(TextByBinding(_main, "NewAmount")!, "650", () => expenses!.NewAmount = 650);
            Type(TextByBinding(_main, "NewDescription")!, L.T("فاتورة الكهرباء"), () => expenses!.NewDescription = L.T("فاتورة الكهرباء"));
            MoveTo(ButtonByCommand(_main, "AddExpenseCommand"));
            Pause(0.4);
            expenses!.AddExpenseCommand.Execute(null);
            Pause(0.8);
            Show(TextByBinding(_main, "Total"));
        });

        Step("a_view", () => { ClickNav(vm, "accounts");
            foreach (var f in new[] { "TotalBalance", "CashBalance", "BankBalance", "WalletBalance" })
            {
                Show(TextByBinding(_main, f)); Pause(0.5);
            }
        });

        Step("a_transfer", () =>
        {
            var accounts = vm.CurrentPage as AccountsViewModel;
            SelectCombo(ComboBySelected(_main, "TransferFrom"),
                        () => { accounts!.TransferFrom = accounts.Active.FirstOrDefault(x => x.Type == AccountType.Cash); });
            SelectCombo(ComboBySelected(_main, "TransferTo"),
                        () => { accounts!.TransferTo = accounts.Active.FirstOrDefault(x => x.Type == AccountType.Bank); });
            Type(TextByBinding(_main, "TransferAmount")!, "3000", () => accounts!.TransferAmount = 3000);
            MoveTo(ButtonByCommand(_main, "TransferCommand"));
            Pause(0.4);
            accounts!.TransferCommand.Execute(null);
            Pause(0.6);
            SelectTab(1); Pause(1.0); SelectTab(2);
        });

        Step("sh_close", () => { ClickNav(vm, "shift");
            var shift = vm.CurrentPage as ShiftViewModel;
            Pause(0.6);
            // A shift is opened with a float of 500 only when the current user has none, so that
            // closing it below always has a shift to close.
            if (!shift!.HasMine)
            {
                Type(TextByBinding(_main, "OpenFloat")!, "500", () => shift.OpenFloat = "500");
                MoveTo(ButtonByCommand(_main, "OpenCommand"));
                Pause(0.4);
                shift.OpenCommand.Execute(null);
                Pause(0.8);
            }
            // The counted amount is set to the expected amount, formatted with the invariant
            // culture, so the decimal point is always "." whatever the UI culture. For example,
            // 1250.5 gives "1250.5".
            var counted = shift.Expected.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            Type(TextByBinding(_main, "Counted")!, counted, () => shift.Counted = counted);
            Pause(0.6);
            MoveTo(ButtonByCommand(_main, "CloseCommand"));
            Pause(0.4);
            shift.CloseCommand.Execute(null);
        });

        Step("ac_view", () => { ClickNav(vm, "accounting");
            Pause(0.8);
            // Steps through tabs 1 to 3 of the first visible tab control. An index past the last
            // tab is ignored.
            foreach (var i in new[] { 1, 2, 3 })
            {
                SelectTab(i);
                Pause(1.0);
            }
        });

        ReportsViewModel? rv = null;
        Step("r_list", () => {
            ClickNav(vm, "reports");
            rv = vm.CurrentPage as ReportsViewModel;
            // rv is kept for r_more, which runs two more reports on the same page.
            Report(rv!, ReportKind.ProfitAndLoss);
            Pause(1.0);
            Report(rv!, ReportKind.SalesByProduct);
        });

        Step("r_more", () =>
        {
            Report(rv!, ReportKind.SlowMoving);
            Pause(1.2);
            Report(rv!, ReportKind.CashClosing);
            Pause(0.6);
            // Export and print are only hovered over; neither command runs.
            MoveTo(ButtonByCommand(_main, "ExportCommand"));
            Pause(0.5);
            MoveTo(ButtonByCommand(_main, "PrintCommand"));
        });

        Step("ins_view", () => { ClickNav(vm, "insights");
            Pause(1.0);
            SelectTab(1); Pause(1.2); SelectTab(2);
        });

        Step("u_view", () => { ClickNav(vm, "users");
            var uv = vm.CurrentPage as UsersViewModel;
            // The second role in the list, if there is one.
            var cashier = uv?.Roles.Skip(1).FirstOrDefault();
            if (cashier is not null)
            {
                Show(FindAll<Selector>(_main).FirstOrDefault(s => BindPath(s, Selector.SelectedItemProperty) == "SelectedRole"));
                Pause(0.3);
                uv!.SelectedRole = cashier;
            }
            Pause(0.8);
            Show(TextByBinding(_main, "MaxDiscount"));
            Pause(0.8);
            Show(TextByBinding(_main, "Username"));
        });

        Step("ei_view", () => { ClickNav(vm, "einvoice");
            Pause(1.2);
            // No controls are driven on this page. The pointer just moves into it.
            MoveRel(0.5, 0.4);
        });

        Step("b_view", () => { ClickNav(vm, "backup");
            foreach (var f in new[] { "AutoDaily", "AutoOnExit" })
            {
                Show(CheckByBinding(_main, f));
                Pause(0.5);
            }
            MoveTo(ButtonByCommand(_main, "CreateQuickCommand"));
            Pause(0.6);
            Show(CheckByBinding(_main, "CloudEnabled"));
            Pause(0.6);
            MoveTo(ButtonByCommand(_main, "RestoreFromFileCommand"));
        });

        Step("au_view", () => { ClickNav(vm, "audit");
            Pause(1.0);
            MoveRel(0.5, 0.45);
        });

        // Returns to the dashboard and parks the pointer at the centre, so the recording ends
        // where it started.
        Step("outro", () => { ClickNav(vm, "dashboard"); Pause(0.8); MoveRel(0.5, 0.5); });
    }

    /// <summary>Runs a report as if its screen were open and it had been picked.</summary>
    private static void Report(ReportsViewModel rv, ReportKind kind)
    {
        // Returns quietly when the page offers no report of this kind.
        var def = rv.Reports.FirstOrDefault(r => r.Kind == kind);
        if (def is null) return;
        // The report picker is found by its SelectedReport binding, so it may be a list box or
        // another kind of selector.
        var list = FindAll<Selector>(_main).FirstOrDefault(s => BindPath(s, Selector.SelectedItemProperty) == "SelectedReport");

        // A list box is scrolled to the report and its entry shown; any other picker is shown whole.
        if (list is ListBox lb)
        {
            // Scrolling first lets the list realize the entry's container. The short pause gives
            // the generator time to create it before it is looked up.
            lb.ScrollIntoView(def);
            Pause(0.05);
            var container = lb.ItemContainerGenerator.ContainerFromItem(def) as FrameworkElement;
            Show(container);
        }
        else Show(list);
        Pause(0.3);
        // The report is selected through the view model, not through the control.
        rv.SelectedReport = def;
        Pause(0.4);
        // RunCommand runs only when selecting the report left Result null, so a report that
        // already has a result is not run a second time.
        if (rv.Result is null)
        {
            MoveTo(ButtonByCommand(_main, "RunCommand"));
            rv.RunCommand.Execute(null);
        }
    }

    /// <summary>
    /// Takes the first invoice of type Sale among the three that GetRecent returns. First throws
    /// InvalidOperationException when none of them is a sale.
    /// </summary>
    private static int LastSale() =>
        SalesService.GetRecent(3).First(i => i.Type == InvoiceType.Sale).Id;

    /// <summary>Shows the printed receipt in a window for the rest of the step, then closes it.</summary>
    private static void Receipt(int invoiceId, string id = "s_receipt")
    {
        // The receipt is built as a flow document for "80mm" paper from the stored invoice, and
        // the ! assumes the invoice exists.
        var doc = PrintService.BuildInvoice(SalesService.GetInvoice(invoiceId)!, "80mm");
        var win = new Window { Title = L.T("الإيصال المطبوع"), Width = 520, Height = 960,
                               ResizeMode = ResizeMode.NoResize, Background = Brushes.White };
        win.Content = new FlowDocumentScrollViewer
        {
            Document = doc,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Background = Brushes.White,
        };
        // Popup makes the window owned by the main window and topmost, and it pauses 0.7 seconds
        // before the hold starts.
        Popup(win);
        // Held until the step's time is almost up.
        Pause(StepLeft(id) - 0.4);
        // The window is closed here, so Step's closing sweep finds nothing left for this step.
        win.Close();
    }

    /// <summary>An input dialog that shows what is being typed for a moment and then closes.</summary>
    private static void PromptShow(string title, string label, string text, double hold)
    {
        // The window opens with empty text, and Type fills the box named Input character by
        // character.
        var win = Popup(new InputWindow(title, label, ""));
        Type(win.FindName("Input") as TextBox, text);
        // The dialog's own OK button, so the step's highlight is on the action it performs.
        MoveTo(FindAll<Button>(win).FirstOrDefault(b => b.IsDefault));
        // A hold that is too short or negative still leaves the dialog up for 0.6 seconds.
        Pause(Math.Max(0.6, hold));
        win.Close();
    }

    /// <summary>Seconds left of the step's timed length, never less than half a second.</summary>
    private static double StepLeft(string id) =>
        Math.Max(0.5, _timing.GetValueOrDefault(id, 4) - (Now() - _stepStart) / 1000.0);

    /// <summary>
    /// Unix milliseconds in UTC, the same clock used for every log marker and for StepLeft's
    /// elapsed time.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Runs one step: its body, then, with <paramref name="keepRemainder"/>, a hold until
    /// the step's timed length is reached; windows other than the main one are closed afterwards.</summary>
    private static void Step(string id, Action body, bool keepRemainder = true)
    {
        // Set before the marker is logged, so the log and StepLeft measure from the same instant.
        _stepStart = Now();
        _log!.WriteLine($"{id} {_stepStart}");
        try
        {
            // Every body starts after half a second, which StepLeft counts as part of the step, so
            // the total length still matches the timing file.
            Pause(0.5);
            // Any exception from the body is logged with the step id and then swallowed, so one
            // failing step does not end the tour.
            body();
        }
        catch (Exception e) { _log.WriteLine($"ERR {id} {e.GetType().Name}: {e.Message}"); }
        // Logs LONG when a step overruns its target by more than 0.6 seconds. For example, a
        // 4-second target with 4.7 seconds elapsed is logged, while 4.5 seconds is not.
        var elapsed = (Now() - _stepStart) / 1000.0;
        if (elapsed > _timing.GetValueOrDefault(id, 4) + 0.6)
            _log.WriteLine($"LONG {id} {elapsed:0.0}s > {_timing.GetValueOrDefault(id, 4):0.0}s");

        // StepLeft never returns less than 0.5, so even a step that overran holds half a second
        // more. With keepRemainder false there is no hold at all.
        if (keepRemainder)
        {
            Pause(StepLeft(id));
        }

        // Then close anything else still open, because what follows is its own sentence.
        foreach (var open in Application.Current.Windows.OfType<Window>()
                                                        .Where(w => w != _main && w.IsVisible).ToList())
        {
            // The list was copied with ToList first, because closing a window changes
            // Application.Current.Windows while the loop runs.
            open.Close();
        }
    }

    /// <summary>Waits while keeping the dispatcher pumping, so the UI stays live during a hold.</summary>
    private static void Pause(double seconds)
    {
        // Negative lengths are treated as zero. The do-while still pumps one frame, so even
        // Pause(0) lets pending UI work run.
        var until = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds));
        do
        {
            // The frame ends when the Background-priority callback runs. Work queued at higher
            // priority, such as layout, rendering and data binding, runs before it, so PushFrame
            // returns only after that work is done.
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                                                     new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            // This sleep sets the grain of every hold. A pause lasts at least until its deadline,
            // plus up to one 15 ms sleep and one frame's work.
            Thread.Sleep(15);
        } while (DateTime.UtcNow < until);
    }

    /// <summary>Eases the drawn pointer from where it is to the target.</summary>
    private static void MoveCursor(Point target, double seconds = 0.55)
    {
        // Ease-in-out over the move. u runs linearly from 0 to 1, and e is 2u² for the first half
        // and 1 − (2 − 2u)²/2 after it. So u = 0.25 gives 0.125, u = 0.5 gives 0.5, and u = 0.75
        // gives 0.875.
        var from = _cursor;
        var t0 = DateTime.UtcNow;
        while (true)
        {
            // The floor of 0.01 seconds avoids dividing by zero when a move is asked to take no
            // time.
            var u = Math.Min(1, (DateTime.UtcNow - t0).TotalSeconds / Math.Max(0.01, seconds));
            var e = u < 0.5 ? 2 * u * u : 1 - Math.Pow(-2 * u + 2, 2) / 2;
            _cursor = new Point(from.X + (target.X - from.X) * e, from.Y + (target.Y - from.Y) * e);
            // The recorder is given each intermediate position, so the drawn pointer moves
            // smoothly in the video.
            if (_rec is not null) _rec.Cursor = _cursor;
            // u reaches exactly 1 only when time has run out, and then _cursor is set to the
            // target itself before the loop exits.
            if (u >= 1) break;
            // Aims at about 60 updates a second, although Pause's 15 ms sleep and frame pumping
            // make each tick somewhat longer.
            Pause(1.0 / 60.0);
        }
    }

    private static void MoveTo(FrameworkElement? el)
    {
        // Null or hidden elements leave the pointer where it is. That is what lets steps pass
        // lookups that found nothing.
        if (el is null || !el.IsVisible) return;
        el.BringIntoView();
        Pause(0.05);
        // The element's centre is converted to screen coordinates after it has been scrolled into
        // view and given a moment to settle.
        MoveCursor(el.PointToScreen(new Point(el.ActualWidth / 2, el.ActualHeight / 2)));
    }

    private static void MoveRel(double x, double y)
    {
        // In a right-to-left layout, local x = 0 maps to the right edge on screen, so the smaller
        // of the two screen x values is taken as the left edge. For example, x = 0.55 on a
        // 1920-wide content lands 1056 pixels in from that edge.
        var c = (FrameworkElement)_main.Content!;
        var o = c.PointToScreen(new Point(0, 0));
        var tr = c.PointToScreen(new Point(c.ActualWidth, 0));
        MoveCursor(new Point(Math.Min(o.X, tr.X) + x * c.ActualWidth,
                             o.Y + y * c.ActualHeight));
    }

    private static void Show(FrameworkElement? el)
    {
        if (el is null || !el.IsVisible) return;
        // The area brought into view reaches 120 units above and below the element, so the
        // surrounding labels scroll in with it. The size floor of 10 keeps the rectangle non-empty
        // for an element not yet measured.
        el.BringIntoView(new Rect(0, -120, Math.Max(10, el.ActualWidth),
                                  Math.Max(el.ActualHeight, 10) + 240));
        // Gives the scroll time to finish before MoveTo measures where the element now is.
        Pause(0.35);
        MoveTo(el);
    }

    /// <summary>
    /// The heading is matched by its localized text, and only a visible TextBlock counts.
    /// </summary>
    private static void Heading(string arabic) =>
        Show(FindAll<TextBlock>(_main).FirstOrDefault(t => t.Text == L.T(arabic) && t.IsVisible));

    /// <summary>Moves to the box and focuses it, then types one character every 60 ms: a slow
    /// cashier, and long enough for the viewer to read what goes where.
    /// <paramref name="finalize"/> runs after the last one.</summary>
    private static void Type(TextBox? tb, string text, Action? finalize = null)
    {
        // A missing or hidden box skips the typing, but finalize still runs, so the view-model
        // value is set either way.
        if (tb is null || !tb.IsVisible) { finalize?.Invoke(); return; }

        MoveTo(tb);
        Pause(0.2);
        tb.Focus();
        // The box is cleared first, so the typed text replaces whatever was in it.
        tb.Text = "";
        var t0 = DateTime.UtcNow;
        while (tb.Text.Length < text.Length)
        {
            // The character count follows elapsed time, not loop turns: n = 1 + elapsed / 0.06
            // seconds. After 0.25 seconds that gives 1 + 4 = 5 characters, and if the UI stalls,
            // several characters appear at once instead of the typing falling behind.
            var n = Math.Min(text.Length, 1 + (int)((DateTime.UtcNow - t0).TotalSeconds / 0.06));
            // The caret is moved to the end after each update, because setting Text does not move
            // it there.
            if (n > tb.Text.Length) { tb.Text = text[..n]; tb.CaretIndex = tb.Text.Length; }
            Pause(0.02);
        }
        // finalize runs after the whole text is in the box and before the short trailing pause.
        finalize?.Invoke();
        Pause(0.3);
    }

    /// <summary>Same pacing for a password box, which the shared <see cref="Type"/> cannot use.</summary>
    private static void TypePassword(PasswordBox pb, string text)
    {
        MoveTo(pb);
        Pause(0.2);
        pb.Focus();
        pb.Password = "";
        foreach (var ch in text)
        {
            // A fixed 80 ms between characters, unlike Type's clock-based count. The password is
            // rebuilt one character at a time through the Password property.
            pb.Password += ch;
            Pause(0.08);
        }
        Pause(0.3);
    }

    /// <summary>Points at the combo box, then runs <paramref name="select"/> to set its value.</summary>
    private static void SelectCombo(ComboBox? cb, Action select)
    {
        // Pointing at the combo is skipped when it is missing or hidden, but select still runs, so
        // the value is set either way.
        if (cb is not null && cb.IsVisible)
        {
            MoveTo(cb);
            Pause(0.5);
        }
        select();
        Pause(0.4);
    }

    private static void ClickNav(MainViewModel vm, string key)
    {
        var item = FindNav(vm, key);
        MoveTo(item);
        Pause(0.3);
        // Navigate is what changes the page. The pointer movement before it is only visual.
        vm.Navigate(key);
        Pause(0.7);
    }

    private static void SelectTab(int index)
    {
        // FindAll walks the tree depth-first, so when tab controls are nested, the outer visible
        // one is found first.
        var tabs = FindAll<TabControl>(_main).FirstOrDefault(t => t.IsVisible);
        // An index past the last tab is ignored without selecting anything.
        if (tabs is null || index >= tabs.Items.Count) return;
        MoveTo(tabs.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement);
        Pause(0.3);
        tabs.SelectedIndex = index;
        Pause(0.6);
    }

    // ---------------------------------------------------------------- popups and lookup

    private static Window Popup(Window w)
    {
        // The popup is owned by the main window and centred on it. It is made Topmost because the
        // main window is Topmost too, and it stays out of the taskbar. Show returns at once, so
        // the script keeps control.
        w.Owner = _main;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.Topmost = true;
        w.ShowInTaskbar = false;
        w.Show();
        // Lets the new window finish layout before FindName or FindAll look for its controls.
        Pause(0.7);
        return w;
    }

    private static FrameworkElement? FindNav(MainViewModel vm, string key)
    {
        // The nav list is recognised by its ItemsSource being the same collection object as
        // NavItems.
        var lb = FindAll<ListBox>(_main).FirstOrDefault(l => l.ItemsSource == vm.NavItems);
        var item = vm.NavItems.FirstOrDefault(n => n.Key == key);
        if (lb is null || item is null) return null;
        // Scrolling brings the item into the list first, so that a virtualized list creates its
        // container before ContainerFromItem is called.
        lb.ScrollIntoView(item);
        Pause(0.05);
        return lb.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
    }

    private static string? BindPath(DependencyObject d, DependencyProperty p)
    {
        // GetBinding returns null for an unbound property and also for one set by a MultiBinding.
        // The path is compared exactly as written, so "Data.TodaySales" has to match the binding's
        // text exactly.
        var expr = BindingOperations.GetBinding(d, p);
        return expr?.Path?.Path;
    }

    /// <summary>
    /// The first visible TextBox, in depth-first order, whose Text binding path matches.
    /// </summary>
    private static TextBox? TextByBinding(DependencyObject root, string path) =>
        FindAll<TextBox>(root).FirstOrDefault(t => BindPath(t, TextBox.TextProperty) == path && t.IsVisible);

    private static FrameworkElement? TextByPath(DependencyObject root, string path)
    {
        // A bound TextBlock is preferred, and a bound TextBox is the fallback.
        return FindAll<TextBlock>(root).FirstOrDefault(t => BindPath(t, TextBlock.TextProperty) == path && t.IsVisible)
               ?? (FrameworkElement?)TextByBinding(root, path);
    }

    private static ComboBox? ComboBySelected(DependencyObject root, string path) =>
        FindAll<ComboBox>(root).FirstOrDefault(c => BindPath(c, Selector.SelectedItemProperty) == path && c.IsVisible);

    private static CheckBox? CheckByBinding(DependencyObject root, string path) =>
        FindAll<CheckBox>(root).FirstOrDefault(c => BindPath(c, ToggleButton.IsCheckedProperty) == path && c.IsVisible);

    private static DataGrid? GridBySelected(DependencyObject root, string path) =>
        FindAll<DataGrid>(root).FirstOrDefault(g => BindPath(g, Selector.SelectedItemProperty) == path && g.IsVisible);

    private static FrameworkElement? RowOf(ItemsControl? list, object? item)
    {
        if (list is null || item is null) return null;
        // Scrolling first lets a virtualized list create the row's container. It stays null if the
        // item is not in the list.
        if (list is DataGrid g) g.ScrollIntoView(item);
        else if (list is ListBox lb) lb.ScrollIntoView(item);
        Pause(0.05);
        return list.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
    }

    /// <summary>
    /// A null parameter matches any button with that path. Otherwise Equals compares by value, so a
    /// string parameter matches an equal string.
    /// </summary>
    private static Button? ButtonByCommand(DependencyObject root, string path, string? parameter = null) =>
        FindAll<Button>(root).FirstOrDefault(b =>
            BindPath(b, ButtonBase.CommandProperty) == path && b.IsVisible
            && (parameter is null || Equals(b.CommandParameter, parameter)));

    private static Button? ButtonByText(DependencyObject root, string arabic)
    {
        var text = L.T(arabic);
        // Matches a button whose Content is exactly the localized text, or one that holds a
        // TextBlock with that text somewhere inside it.
        return FindAll<Button>(root).FirstOrDefault(b => b.IsVisible
            && ((b.Content as string == text) || FindAll<TextBlock>(b).Any(t => t.Text == text)));
    }

    /// <summary>
    /// A tile's button is recognised by its AddTileCommand binding and a ProductTile parameter with
    /// that name. The pos argument is not used in the test.
    /// </summary>
    private static Button? TileButton(PosViewModel pos, string name) =>
        FindAll<Button>(_main).FirstOrDefault(b =>
            BindPath(b, ButtonBase.CommandProperty) == "DataContext.AddTileCommand"
            && b.CommandParameter is ProductTile t && t.Name == name && b.IsVisible);

    // Depth-first walk of the visual tree below root.
    private static IEnumerable<T> FindAll<T>(DependencyObject root) where T : DependencyObject
    {
        // A lazy, recursive walk of the visual tree. Another window has its own tree, so it has to
        // be passed as the root, and controls that are not yet in the tree are not found. The
        // child count is read again on every turn of the loop.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            // A match is yielded and its own children are searched as well, so a control nested
            // inside another match is also returned.
            if (child is T hit) yield return hit;
            foreach (var deeper in FindAll<T>(child)) yield return deeper;
        }
    }
#pragma warning restore CA1859
}
