/*
 * Builds either a supplier purchase invoice or a purchase return on one screen, keeps its totals
 * and payment split current, and posts the result. Products enter through Scan, AddResult and
 * NewProduct, which all go through AddProduct. A return starts from StartReturn or the
 * LoadOriginal command, which fills Lines from what is still returnable on an active purchase
 * invoice and keeps that invoice in _original. Any change to Lines, or a line's Changed event,
 * runs Recalculate, and Recalculate ends in UpdateRemaining, so Remaining follows the latest
 * Total. Save checks the form, sends one InvoiceRequest, optionally prints, then resets the form
 * and broadcasts ProductsChangedMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.App.Views;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>
/// فاتورة شراء مورد عادية أو مرتجع شراء — مُدمجان.
/// • فاتورة: كمية وتكلفة، سيريال لو مطلوب، تحديث سعر البيع،
///   وتكلفة إضافية على حساب مستقل.
/// • مرتجع: StartReturn(number) — الأصلية مقفولة والمتبقي يؤثر، أو بدون (حر).
/// </summary>
public partial class PurchaseViewModel : ObservableObject
{
    /// <summary>
    /// Tax is shown for returns even when tax is off, because return lines carry the original
    /// line's tax rate.
    /// </summary>
    public bool ShowTax => AppSettings.TaxEnabled || IsReturn;
    public string Title => IsReturn ? L.T("مرتجع مشتريات") : L.T("فاتورة شراء");

    public string TaxNote => PricesIncludeTax
        ? L.T("أسعار الشراء شاملة الضريبة")
        : L.T("أسعار الشراء قبل الضريبة (الضريبة بتتضاف)");

    /// <summary>
    /// These initializers run once per instance, so later setting changes show only in a new view
    /// model; only Suppliers is reloaded, by AddSupplier.
    /// </summary>
    public string Currency { get; } = AppSettings.Currency;
    public bool ShowExpiry { get; } = Features.Expiry;
    public bool ShowSerial { get; } = SerialService.AnyTracked();
    public bool PricesIncludeTax { get; } = AppSettings.PurchasePricesIncludeTax;
    public List<Supplier> Suppliers { get; private set; } = SupplierService.GetActive();
    public ObservableCollection<PurchaseLine> Lines { get; } = [];
    public ObservableCollection<Product> Results { get; } = [];
    public List<Account> Accounts { get; } = AccountService.GetActive();

    [ObservableProperty] private bool _isReturn;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private string _supplierBalance = "";
    [ObservableProperty] private string _supplierRef = "";
    [ObservableProperty] private string _refInvoice = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private PurchaseLine? _selectedLine;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private decimal _invoiceDiscount;
    [ObservableProperty] private decimal _subTotal, _taxTotal, _total;
    [ObservableProperty] private decimal _paidCash, _paidCard, _paidTransfer, _remaining;
    [ObservableProperty] private Account? _accountCash;
    [ObservableProperty] private bool _print;
    [ObservableProperty] private decimal _landedCost;
    [ObservableProperty] private Account? _landedAccount;
    [ObservableProperty] private bool _printLabels = AppSettings.GetBool("PurchasePrintLabels", false);
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private List<Invoice> _recent = [];
    /// <summary>
    /// The purchase invoice being returned against. While set, AddProduct accepts only products
    /// already on a line, and Save sends its Id as RefInvoiceId; a mode switch, Clear and a
    /// successful Save set it back to null.
    /// </summary>
    private Invoice? _original;

    public PurchaseViewModel()
    {
        // The default cash account is used only if it is among the active accounts; otherwise no
        // account is preselected. The landed-cost account starts as the same account.
        AccountCash = AccountService.Default(PaymentMethod.Cash) is int id
            ? Accounts.FirstOrDefault(a => a.Id == id)
            : null;
        LandedAccount = AccountCash;
        // This handler covers adding and removing lines; edits inside a line reach Recalculate
        // through each line's Changed event.
        Lines.CollectionChanged += (_, _) => Recalculate();
        LoadRecent();
    }

    /// <summary>
    /// Keeps purchases and purchase returns from the last 30 days, at most 100, in the order
    /// GetInvoices returns them.
    /// </summary>
    private void LoadRecent() => Recent = SalesService.GetInvoices(DateTime.Today.AddDays(-30), DateTime.Today)
        .Where(i => i.Type is InvoiceType.Purchase or InvoiceType.PurchaseReturn).Take(100).ToList();

    [RelayCommand]
    private void Scan()
    {
        var code = Search.Trim();
        if (code == "")
            return;

        var hit = InventoryService.Scan(code);
        // When the scan finds nothing, the first search result is used, so entering part of a name
        // picks the top match.
        var product = hit?.Product ?? Results.FirstOrDefault();
        if (product == null)
        {
            if (!Session.Can(Perm.ProductsManage)) { Dialogs.Error(L.F("مفيش صنف «{0}»", code)); return; }
            if (!Dialogs.Confirm(L.F("مفيش صنف «{0}» — تضيفه صنف جديد؟", code)))
                return;
            // The code is passed on as the new product's code only when every character is a
            // digit.
            product = ProductWindow.Edit(null, code.All(char.IsDigit) ? code : null);
            if (product == null)
                return;
        }
        // The pack flag comes from the scan hit and is false when a search result was used.
        AddProduct(product, hit?.IsPack ?? false);
        Search = "";
    }

    [RelayCommand]
    private void AddResult(Product? p)
    {
        if (p == null)
            return;
        AddProduct(p);
        Search = "";
    }

    [RelayCommand]
    private void NewProduct()
    {
        var p = ProductWindow.Edit();
        if (p != null)
            AddProduct(p);
    }

    private void AddProduct(Product p, bool pack = false)
    {
        // Reloads the product so the current cost and prices are used, and keeps the passed object
        // if the reload finds nothing.
        p = InventoryService.GetProduct(p.Id) ?? p;
        // In a return against an invoice, a product whose line was removed cannot be added back,
        // because only products still on a line pass.
        if (IsReturn && _original != null && Lines.All(l => l.Product.Id != p.Id))
        {
            Dialogs.Error(L.T("الصنف ده مش في الفاتورة الأصلية"));
            return;
        }
        var existing = Lines.FirstOrDefault(l => l.Product.Id == p.Id && l.IsPack == pack);
        // Repeats of the same product and pack flag add 1 to Qty. Expiry- or serial-tracked
        // products always get a new line, so each batch or serial set stays separate.
        if (existing != null && !p.TrackExpiry && !p.TrackSerial)
        {
            existing.Qty += 1;
            SelectedLine = existing;
            return;
        }
        PurchaseLine? line = new() { Product = p, NewSellPrice = p.SellPrice };
        line.UnitCost = p.CostPrice;
        // Unlike LoadOriginal, the pack flag is set after the cost, which here is the product's
        // single-unit cost price.
        line.IsPack = pack && p.HasPack;
        // The product's supplier is filled in only when no supplier is chosen yet.
        if (p.SupplierId is int sid)
            Supplier ??= Suppliers.FirstOrDefault(s => s.Id == sid);
        line.Changed += Recalculate;
        Lines.Add(line);
        SelectedLine = line;
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLine? line)
    {
        line ??= SelectedLine;
        if (line != null)
            Lines.Remove(line);
    }

    /// <summary>من زر المرتجع على فاتورة الشراء الأصلية.</summary>
    public void StartReturn(string number)
    {
        // IsReturn must be set before loading, because OnIsReturnChanged clears Lines and
        // _original and would wipe the loaded lines.
        IsReturn = true;
        RefInvoice = number;
        LoadOriginal();
    }

    [RelayCommand]
    private void LoadOriginal()
    {
        var inv = SalesService.FindByNumber(RefInvoice);
        // All checks run before Lines.Clear, so a wrong number or a cancelled invoice leaves the
        // current lines untouched.
        if (inv == null || inv.Type != InvoiceType.Purchase)
        {
            Dialogs.Error(L.T("مفيش فاتورة شراء بالرقم ده"));
            return;
        }
        if (inv.Status != InvoiceStatus.Active)
        {
            Dialogs.Error(L.T("الفاتورة ملغاة"));
            return;
        }
        Lines.Clear();
        _original = inv;
        // Supplier becomes null if the invoice's supplier is not in the active list.
        Supplier = Suppliers.FirstOrDefault(x => x.Id == inv.SupplierId);
        foreach (var r in SalesService.Returnable(inv.Id).Where(r => r.Remaining > 0))
        {
            // Lines whose product can no longer be found are skipped.
            if (InventoryService.GetProduct(r.Line.ProductId!.Value) is not { } prod)
                continue;
            // سعر الوحدة الأصلي من الفاتورة بعد الخصومات (مش salePrice الصنف الحالي)
            PurchaseLine? line = new()
            {
                Product = prod,
                MaxQty = r.Remaining,
                TaxRate = r.Line.TaxRate.ToString("0.##"),
            };
            // The line keeps the original line's unit, since Remaining and the cost below are in
            // it. It is set before the cost so the pack toggle does not rescale that cost.
            line.IsPack = r.Line.UnitFactor > 1 && prod.HasPack;
            // Example: Gross 100, Discount 10, InvoiceDiscount 5 and Qty 4 give 85 / 4 = 21.25 per
            // unit, rounded by Money. A line with Qty 0 falls back to its UnitPrice.
            line.UnitCost = r.Line.Qty > 0
                ? PricingEngine.Money((r.Line.Gross - r.Line.Discount - r.Line.InvoiceDiscount) / r.Line.Qty)
                : r.Line.UnitPrice;
            // Qty starts at the full remaining amount, and MaxQty lets Save reject a larger
            // quantity.
            line.Qty = r.Remaining;
            line.Changed += Recalculate;
            Lines.Add(line);
        }
    }

    private void Recalculate()
    {
        try
        {
            // Preview gets the inputs in Lines order, so its line totals are copied back by index.
            var inputs = Lines.Select(l => l.Input()).ToList();
            var totals = SalesService.Preview(
                IsReturn ? InvoiceType.PurchaseReturn : InvoiceType.Purchase,
                inputs, InvoiceDiscount).Totals;
            for (var i = 0; i < Lines.Count; i++)
                Lines[i].Total = totals.Lines[i].Total;
            // SubTotal is shown after discounts. Example: 200 gross with 20 discount shows 180.
            SubTotal = totals.SubTotal - totals.DiscountTotal;
            TaxTotal = totals.Tax;
            Total = totals.Total;
            UpdateRemaining();
            Status = "";
        }
        catch (ArgumentException ex)
        {
            // When Preview throws ArgumentException, the message goes to Status and every total
            // keeps its previous value.
            Status = ex.Message;
        }
    }

    partial void OnIsReturnChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTax));
        OnPropertyChanged(nameof(Title));
        // Lines from the other mode do not fit, since return lines carry MaxQty caps and costs
        // taken from the original invoice.
        Lines.Clear();
        _original = null;
    }

    /// <summary>
    /// Save also calls this with an unchanged supplier, to refresh the balance after the invoice is
    /// posted.
    /// </summary>
    partial void OnSupplierChanged(Supplier? value) =>
        SupplierBalance = value == null ? "" : SupplierService.BalanceText(SupplierService.Balance(value.Id));

    partial void OnSearchChanged(string value)
    {
        Results.Clear();
        // Fewer than two non-space characters leave Results empty; otherwise up to 30 matches are
        // listed, inactive products included.
        if (value.Trim().Length < 2)
            return;
        foreach (var p in InventoryService.Search(new ProductFilter { Search = value, Take = 30, IncludeInactive = true }))
            Results.Add(p);
    }

    partial void OnInvoiceDiscountChanged(decimal value) => Recalculate();
    partial void OnPaidCashChanged(decimal value) => UpdateRemaining();
    partial void OnPaidCardChanged(decimal value) => UpdateRemaining();
    partial void OnPaidTransferChanged(decimal value) => UpdateRemaining();

    partial void OnPrintLabelsChanged(bool value) => AppSettings.Set("PurchasePrintLabels", value.ToString());

    /// <summary>
    /// Example: Total 500, cash 300 and card 100 leave 100. Overpaying makes it negative.
    /// </summary>
    private void UpdateRemaining() => Remaining = Total - PaidCash - PaidCard - PaidTransfer;

    [RelayCommand]
    private void PayAll()
    {
        // Puts the whole total in cash and zeroes the other two methods.
        PaidCash = Total;
        PaidCard = 0;
        PaidTransfer = 0;
    }

    [RelayCommand]
    private void Save()
    {
        // Checks run in order, and only the first failure is shown.
        if (Lines.Count == 0)                       { Dialogs.Error(L.T("الفاتورة فارغة")); return; }
        if (Lines.Any(l => l.MaxQty is { } m && l.Qty > m))
                                                    { Dialogs.Error(L.T("كمية المرتجع أكبر من الموجود في الفاتورة الأصلية")); return; }
        // Expiry dates are required only on purchases, not on returns.
        if (!IsReturn && Lines.Any(l => l.NeedsExpiry && l.Expiry is null))
                                                    { Dialogs.Error(L.T("فيه أصناف ليها صلاحية — اكتب تاريخ الانتهاء لكل بند")); return; }
        // An unpaid balance is booked to the supplier's account, so a supplier is required.
        if (Remaining > 0 && Supplier == null)      { Dialogs.Error(L.T("فيه مبلغ متبقي — اختار المورد عشان يتسجل على حسابه")); return; }
        // Each piece needs one serial: a pack line counts Qty × PackQty, rounded. Example: 2 packs
        // of 12 need 24 serials.
        if (!IsReturn && Lines.FirstOrDefault(l => l.NeedsSerial && l.SerialList.Count != (int)Math.Round(l.Qty * (l.IsPack && l.HasPack ? l.Product.PackQty : 1))) is { } bad)
                                                    { Dialogs.Error(L.F("«{0}»: اكتب سيريال لكل قطعة ({1})", bad.Name, Units.Qty(bad.Qty * (bad.IsPack && bad.HasPack ? bad.Product.PackQty : 1)))); return; }

        // Landed cost is forced to 0 on returns. A blank tax rate is sent as null. NewSellPrice is
        // sent only on purchases, only when it is positive and differs from the current price for
        // that unit (the pack price for pack lines).
        var request = new InvoiceRequest
        {
            Type = IsReturn ? InvoiceType.PurchaseReturn : InvoiceType.Purchase,
            SupplierId = Supplier?.Id,
            SupplierRef = SupplierRef,
            RefInvoiceId = _original?.Id,
            InvoiceDiscount = InvoiceDiscount,
            Notes = Notes,
            PaidCash = PaidCash,
            PaidCard = PaidCard,
            PaidTransfer = PaidTransfer,
            AccountCash = AccountCash?.Id,
            LandedCost = IsReturn ? 0 : LandedCost,
            LandedAccountId = LandedAccount?.Id,
            Lines = Lines.Select(l => new InvoiceLineRequest
            {
                ProductId = l.Product.Id,
                IsPack = l.IsPack,
                Qty = l.Qty,
                UnitPrice = l.UnitCost,
                Discount = l.Discount,
                TaxRate = string.IsNullOrWhiteSpace(l.TaxRate) ? null : l.Rate,
                BatchNo = l.BatchNo,
                ExpiryDate = l.Expiry,
                Serials = l.SerialList,
                NewSellPrice = IsReturn || l.NewSellPrice <= 0 || l.NewSellPrice == (l.IsPack && l.HasPack ? l.Product.EffectivePackPrice : l.Product.SellPrice) ? null : l.NewSellPrice,
            }).ToList(),
        };

        Invoice? inv = null;
        // If creation fails, the method stops before any reset, so the form stays as entered.
        if (!Guard.Run(() => inv = SalesService.CreateInvoice(request)) || inv == null)
            return;
        // Printing comes after the invoice is saved, so a print failure does not undo it. The
        // invoice is reloaded by Id for printing.
        if (Print)
            Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(inv.Id)));
        // Labels are printed only for purchases.
        if (PrintLabels && !IsReturn)
            Guard.Run(() => PrintInvoiceLabels(inv.Id));
        Status = L.F("✔ تم حفظ {0} {1} — {2:N2} {3}", inv.TypeName, inv.Number, inv.NetTotal, Currency);
        Lines.Clear();
        _original = null;
        // Supplier and IsReturn are kept for the next invoice.
        SupplierRef = Notes = RefInvoice = "";
        InvoiceDiscount = LandedCost = PaidCash = PaidCard = PaidTransfer = 0;
        OnSupplierChanged(Supplier);
        LoadRecent();
        // Other views are told that product data such as stock and cost may have changed.
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
    }

    [RelayCommand]
    private void Clear()
    {
        // Confirmation is asked only when there are lines to lose.
        if (Lines.Count > 0 && !Dialogs.Confirm(L.T("مسح الفاتورة الحالية؟")))
            return;
        Lines.Clear();
        _original = null;
    }

    [RelayCommand]
    private void AddSupplier()
    {
        var name = Dialogs.Prompt(L.T("مورد جديد"), L.T("اسم المورد"));
        if (string.IsNullOrWhiteSpace(name))
            return;
        Supplier? s = null;
        if (!Guard.Run(() => s = SupplierService.Save(new Supplier { Name = name, IsActive = true })))
            return;
        Suppliers = SupplierService.GetActive();
        OnPropertyChanged(nameof(Suppliers));
        // The list is reloaded, then the new supplier is picked from it by Id, so the selection is
        // an item of the new list.
        Supplier = Suppliers.FirstOrDefault(x => x.Id == s.Id);
    }

    [RelayCommand]
    private void Reprint(Invoice? inv)
    {
        if (inv != null)
            Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(inv.Id)));
    }

    [RelayCommand]
    private void PrintLabelsFor(Invoice? inv)
    {
        if (inv != null)
            Guard.Run(() => PrintInvoiceLabels(inv.Id));
    }

    /// <summary>
    /// تيكيتات أصناف فاتورة الشراء: الكمية × وحدات البند، لغاية
    /// 500 تيكيت لكل صنف في الفاتورة الواحدة.
    /// </summary>
    public static int PrintInvoiceLabels(int invoiceId)
    {
        var inv = SalesService.GetInvoice(invoiceId);
        var labels = new List<LabelItem>();
        // Lines without a product, and products that can no longer be found, are skipped.
        foreach (var g in inv.Lines.Where(l => l.ProductId != null).GroupBy(l => l.ProductId!.Value))
        {
            if (InventoryService.GetProduct(g.Key) is not { } p)
                continue;
            // Pieces are Qty × UnitFactor (a factor of 0 or less counts as 1), rounded up, with at
            // most 500 labels per product. Example: 2.5 × 12 gives 30, and 0.3 gives 1.
            var count = (int)Math.Ceiling(g.Sum(l => l.Qty * (l.UnitFactor > 0 ? l.UnitFactor : 1)));
            if (count > 0)
                labels.AddRange(Enumerable.Repeat(LabelItem.Of(p), Math.Min(count, 500)));
        }
        // Throws when the invoice yields no labels; otherwise returns how many labels were sent to
        // the printer.
        if (labels.Count == 0)
            throw new InvalidOperationException(L.T("مفيش أصناف في الفاتورة دي تتطبع لها تيكيتات"));
        PrintService.PrintLabels(labels);
        return labels.Count;
    }
}
