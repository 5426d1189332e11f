/*
 * Runs a point-of-sale cart. Lines come in from barcode scans, live search results or catalog
 * tiles, and any change to a line, coupon, discount, order type or mode sends the cart and
 * computed service and delivery lines through SalesService.Preview, then writes the totals back.
 * Sale and return modes share one cart. A return loaded from an original invoice fixes prices at
 * what was paid and caps quantities at what is still returnable. Open orders can be held, sent to
 * the kitchen and reloaded, with the quantity already sent kept on each line. Pay turns the state
 * into an InvoiceRequest, prints, and ResetAll clears it. _suspend, _approvals, _order and
 * _returnOriginal tie these paths together.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.App.Views;
using Seldazo.Core.EInvoice;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>شاشة نقطة البيع: بيع ومرتجع، كاشير ومطعم وتوصيل، كتالوج أو شبكة صور، مطبخ، تعليق واسترجاع، تقسيم الدفع وحسابات النقدية والشبكة.</summary>
public partial class PosViewModel : ObservableObject
{
    /// <summary>
    /// Filled once in the constructor. The first chip has a null Id and means every category; after
    /// it come only the categories flagged ShowInPos.
    /// </summary>
    public List<CategoryChip> Categories { get; }
    [ObservableProperty] private CategoryChip? _selectedCategory;

    /// <summary>
    /// Order matters here. _categoryColors is filled before LoadTiles because Tile reads it.
    /// _selectedCategory is set through its field so the generated change hook does not load the
    /// tiles a second time. Setters such as IsReturn, OrderType and DeliveryFee each run a change
    /// hook that recalculates while the cart is still empty.
    /// </summary>
    public PosViewModel()
    {
        var cats = InventoryService.GetCategories(true).Where(c => c.ShowInPos).ToList();
        Categories = new List<CategoryChip> { new CategoryChip(null, L.T("الكل"), Brush("#13202B")) };
        Categories.AddRange(cats.Select(c => new CategoryChip(c.Id, c.Name, Brush(c.Color))));
        _categoryColors = cats.ToDictionary(c => c.Id, c => Brush(c.Color));
        // Starts in return mode only for a user who may return but not sell. In every other case
        // the screen opens as a sale.
        IsReturn = !CanSell && CanReturn;
        // With tables enabled the default order type is dine-in, otherwise takeaway. When order
        // types are hidden OrderType stays null, so IsDineIn and IsDelivery are both false.
        OrderType = ShowOrderTypes
            ? OrderTypes.FirstOrDefault(o => o.Value == (ShowTables ? Seldazo.Core.Entities.OrderType.DineIn : Seldazo.Core.Entities.OrderType.Takeaway))
            : null;
        // Each payment method starts on its configured default account. The account is null when
        // the default id is not among the active accounts.
        AccountCash = DefaultAccount(PaymentMethod.Cash);
        AccountCard = DefaultAccount(PaymentMethod.Card);
        AccountTransfer = DefaultAccount(PaymentMethod.Transfer);
        DeliveryFee = AppSettings.DeliveryFee;
        _selectedCategory = Categories[0];
        LoadTiles();
        RefreshHeld();
        // Adding, removing or clearing lines recalculates here. Edits inside a line are caught
        // separately through the Changed hook that Attach adds.
        Lines.CollectionChanged += (_, _) => Recalculate();
        ScaleConnected = ScaleService.Instance.IsConnected;
        // The scale service is a shared instance, so this subscription keeps the view model
        // reachable until Detach removes it.
        ScaleService.Instance.WeightReceived += OnScaleWeight;
        UpdateTitle();
    }

    /// <summary>
    /// Parses a hex colour string into a frozen brush. Frozen brushes cannot be changed and can be
    /// shared across threads. Any conversion failure falls back to SlateGray, so a bad category
    /// colour never stops the screen from loading.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string hex)
    {
        try
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        catch
        {
            return System.Windows.Media.Brushes.SlateGray;
        }
    }

    /// <summary>فك الاشتراك في قراءات الميزان لما الشاشة تتقفل.</summary>
    public void Detach() => ScaleService.Instance.WeightReceived -= OnScaleWeight;

    /// <summary>
    /// Any reading marks the scale as connected. The weight and its stability are kept for
    /// AddProduct and TakeScaleWeight, which read them later.
    /// </summary>
    private void OnScaleWeight(decimal weight, bool stable)
    {
        ScaleConnected = true;
        ScaleWeight = weight;
        ScaleStable = stable;
    }

    // ---------------------------------------------------------------------------
    // فيزيبليتي ديناميكي (وضع / عميل / وضع الطلب) — بدون حقل أو ترتيب لكل عرض
    // ---------------------------------------------------------------------------

    public string ModeTitle => IsReturn ? L.T("مرتجع مبيعات") : L.T("فاتورة بيع");
    public string SaveText => IsReturn ? L.T("حفظ المرتجع (F12)") : L.T("دفع وحفظ (F12)");
    public bool IsSale => !IsReturn;
    /// <summary>
    /// Both flags are false when OrderType is null, which is the case whenever order types are
    /// hidden.
    /// </summary>
    public bool IsDelivery => OrderType?.Value == Seldazo.Core.Entities.OrderType.Delivery;
    public bool IsDineIn => OrderType?.Value == Seldazo.Core.Entities.OrderType.DineIn;
    public bool HasOrder => _order is not null;

    /// <summary>الحقل يظهر مع العميل المسجل أو وضع التوصيل — مش في المرتجع.</summary>
    public bool ShowAddress => !IsReturn && (IsDelivery || _customerId.HasValue);

    /// <summary>اختيارياً: عندك عناوين محفوظة للعميل، اعرضهم كأزرار بدل الكتابة.</summary>
    public bool HasAddresses => CustomerAddresses.Count > 0;

    /// <summary>
    /// Filled only by LoadAddresses. Empty when no customer is identified.
    /// </summary>
    public ObservableCollection<AddressItem> CustomerAddresses { get; } = new();

    /// <summary>
    /// A null id only clears the list. HasAddresses and ShowAddress are computed without
    /// notifications of their own, so they are raised here by hand.
    /// </summary>
    private void LoadAddresses(int? customerId)
    {
        CustomerAddresses.Clear();
        if (customerId is int cid)
            foreach (var a in CustomerService.Addresses(cid))
                CustomerAddresses.Add(a);
        OnPropertyChanged(nameof(HasAddresses));
        OnPropertyChanged(nameof(ShowAddress));
    }

    /// <summary>
    /// Picking a saved address copies its text into the editable field; the field can still be
    /// edited afterwards.
    /// </summary>
    [RelayCommand]
    private void PickAddress(AddressItem? a)
    {
        if (a is not null) DeliveryAddress = a.Address;
    }

    /// <summary>نقاط الولاء شغالة للمكان ده.</summary>
    public bool ShowLoyalty => Modules.Loyalty;

    /// <summary>
    /// _pricer is the customer price list applied to the sale lines. While _suspend is true, line
    /// Changed events do not recalculate. ApplyPricer and Recalculate set it around bulk line
    /// writes so that one recalculation follows instead of one per line.
    /// </summary>
    private CustomerPricer? _pricer;
    private bool _suspend;

    /// <summary>شغّل قائمة أسعار العميل على البنود كلها.</summary>
    private void ApplyPricer(CustomerPricer? pricer)
    {
        // Ignored in return mode, where prices come from the original invoice, and when the same
        // price list instance is already applied.
        if (IsReturn || ReferenceEquals(_pricer, pricer) || _pricer is null && pricer is null) return;
        _pricer = pricer;
        _suspend = true;
        foreach (var l in Lines.Where(l => l.Product is not null))
        {
            // Only lines still sitting at list price follow the new list. Example: a line at list
            // 10 with unit price 10 becomes 9 under a list priced at 9. A line hand-priced at 8
            // stays at 8.
            var wasList = l.UnitPrice == l.ListPrice;
            l.Pricer = pricer;                              // ListPrice يتحسب من قائمة العميل
            if (wasList) l.UnitPrice = l.ListPrice;         // اللي كان بسعر القائمة يفضل عليها
        }
        _suspend = false;
        // One recalculation covers every line changed above, because _suspend muted their
        // individual events.
        Recalculate();
        if (pricer is not null) StatusMessage = L.F("أسعار «{0}» للعميل ده", pricer.Name);
    }

    /// <summary>
    /// Read once when the screen is built. Accounts added later do not appear until a new instance
    /// is created.
    /// </summary>
    public List<Account> Accounts { get; } = AccountService.GetActive();
    /// <summary>دفع الكاشير بأكثر من حساب (كاش + شبكة مثلاً) — نخفي اختيار الحساب لو عندك حسابين أو أقل.</summary>
    public bool ShowAccounts => Accounts.Count > 2;
    [ObservableProperty] private Account? _accountCash;
    [ObservableProperty] private Account? _accountCard;
    [ObservableProperty] private Account? _accountTransfer;

    /// <summary>
    /// Returns the Accounts entry whose Id matches the configured default, or null when no default
    /// is set or the account is inactive.
    /// </summary>
    private Account? DefaultAccount(PaymentMethod method) =>
        AccountService.Default(method) is int id ? Accounts.FirstOrDefault(a => a.Id == id) : null;

    /// <summary>
    /// Permissions and settings in this group are captured at construction and are not re-read
    /// while the screen is open.
    /// </summary>
    public bool CanSell { get; } = Session.Can(Perm.PosSell);
    public bool CanReturn { get; } = Session.Can(Perm.PosReturn);
    public string Currency { get; } = AppSettings.Currency;
    public bool PricesIncludeTax { get; } = AppSettings.PricesIncludeTax;
    public bool TaxEnabled { get; } = AppSettings.TaxEnabled;
    /// <summary>
    /// Built once from the tax settings and only changes the wording: prices either already include
    /// the rate or have it added on top.
    /// </summary>
    public string TaxInfo { get; } = AppSettings.PricesIncludeTax
        ? L.F("الأسعار شاملة الضريبة {0:0.##}%", AppSettings.TaxRate)
        : L.F("الضريبة {0:0.##}% بتتضاف على السعر", AppSettings.TaxRate);

    // ---------------------------------------------------------------------------
    // جلسة البيع
    // ---------------------------------------------------------------------------

    public ObservableCollection<CartLine> Lines { get; } = new();
    /// <summary>
    /// Catalog tiles for the grid. They are refilled by LoadTiles for the category and by
    /// OnSearchChanged for live search results.
    /// </summary>
    public ObservableCollection<ProductTile> Tiles { get; } = new();
    /// <summary>
    /// Holds live search hits or product alternatives. Scan takes its first entry before it runs a
    /// fresh search.
    /// </summary>
    public ObservableCollection<Product> SearchResults { get; } = new();
    /// <summary>
    /// Reloaded by RefreshHeld after every reset and every kitchen send, so the list tracks the
    /// open orders.
    /// </summary>
    public ObservableCollection<OpenOrder> HeldOrders { get; } = new();

    /// <summary>
    /// Every edit runs OnSearchChanged, which performs the live search. Enter goes through Scan
    /// instead.
    /// </summary>
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private CartLine? _selectedLine;
    [ObservableProperty] private Product? _selectedResult;
    [ObservableProperty] private bool _isReturn;
    /// <summary>
    /// The number typed for a return lookup. LoadReturnInvoice trims it and ignores an empty value.
    /// </summary>
    [ObservableProperty] private string _returnInvoice = "";
    [ObservableProperty] private string _returnInfo = "";
    /// <summary>فاتورة المرتجع لو متحددة — وقتها أسعار البنود بتتقفل على الفاتورة الأصلية.</summary>
    private Invoice? _returnOriginal;

    /// <summary>
    /// Set by FillTiles: 156 when at least one product in the current tile set has an image,
    /// otherwise 102.
    /// </summary>
    [ObservableProperty] private double _tileHeight = 102;
    [ObservableProperty] private bool _compactCart;

    public List<Option<OrderType>> OrderTypes { get; } = Options.OrderTypes;
    /// <summary>
    /// Empty when the tables feature is off, so every table lookup by id resolves to null.
    /// </summary>
    public List<DiningTable> TablesList { get; } = Features.Tables ? OrderService.GetTables(true) : new();
    /// <summary>أزرار خيارات التوصيل بس — فاضية لو مفيش خيارات متسجلة (الحقل هيختفي في الواجهة).</summary>
    public bool HasDeliveryOptions => DeliveryOptions.Count > 0;
    public List<decimal> DeliveryOptions { get; } = AppSettings.DeliveryFeeOptions;
    [RelayCommand]
    private void SetDeliveryFee(decimal fee) => DeliveryFee = fee;
    /// <summary>
    /// Changing it clears the table outside dine-in and recalculates, because the service charge
    /// and the delivery fee depend on it.
    /// </summary>
    [ObservableProperty] private Option<OrderType>? _orderType;
    [ObservableProperty] private DiningTable? _table;
    [ObservableProperty] private int _guests;
    [ObservableProperty] private string _orderTitle = "";
    /// <summary>
    /// The open order being edited, set by LoadOrder or SendToKitchen. Its Id goes to
    /// OrderService.Save through OrderInput and becomes OpenOrderId on the invoice.
    /// </summary>
    private OpenOrder? _order;

    /// <summary>
    /// With no order the title is just the table name, or empty. With order 12 on a table it is the
    /// formatted order number, a dash, then the table name.
    /// </summary>
    private void UpdateTitle() =>
        OrderTitle = _order is null
            ? Table?.Name ?? ""
            : L.F("طلب #{0}", _order.Number) + (Table is not null ? " — " + Table.Name : "");

    // ---------------------------------------------------------------------------
    // الكتالوج والبحث
    // ---------------------------------------------------------------------------

    private ProductTile Tile(Product p, IReadOnlyDictionary<int, byte[]> images) =>
        new(p,
            p.CategoryId is int cid && _categoryColors.TryGetValue(cid, out var color) ? color : Brush("#0F8A7E"),
            images.TryGetValue(p.Id, out var image) ? ProductImages.ToImage(image) : null);

    /// <summary>
    /// Images for the whole list are fetched in one call before the tiles are rebuilt. A product
    /// whose category is not among the POS categories gets the fixed default tile brush.
    /// </summary>
    private void FillTiles(List<Product> list)
    {
        var images = ProductImageService.GetMany(list.Select(p => p.Id));
        Tiles.Clear();
        foreach (var p in list) Tiles.Add(Tile(p, images));
        TileHeight = images.Count > 0 ? 156 : 102;
    }

    /// <summary>
    /// Does nothing when the grid is hidden. Otherwise it loads up to 300 POS products in the
    /// selected category; a null category Id loads all of them.
    /// </summary>
    private void LoadTiles()
    {
        if (!ShowGrid) return;
        FillTiles(InventoryService.Search(new ProductFilter { CategoryId = SelectedCategory?.Id, PosOnly = true, Take = 300 }));
    }

    /// <summary>
    /// Runs on Enter in the search box. A barcode match is tried first, then a text match, and
    /// finally an offer to create the product.
    /// </summary>
    [RelayCommand]
    private void Scan()
    {
        var text = Search.Trim();
        if (text == "")
        {
            // Enter on an empty box with items in the cart starts payment; with an empty cart it
            // does nothing.
            if (Lines.Count > 0) Pay();                     // إنتر على خانة فاضية = دفع
            return;
        }
        decimal qty = 1;
        // A quantity prefix such as "3*123456" sets the quantity to 3 and the code to "123456". A
        // star in first position, a prefix that does not parse, or a quantity of zero or less
        // leaves the text whole and the quantity at 1.
        var star = text.IndexOf('*');                        // 3*باركود = كمية 3
        if (star > 0 && Num.TryParse(text[..star], out var q) && q > 0)
        {
            qty = q;
            text = text[(star + 1)..].Trim();
        }
        // A quantity carried by the scan result wins over the typed prefix. fromScan is passed as
        // true so weighed products are not prompted again.
        var scan = InventoryService.Scan(text);
        if (scan is not null)
        {
            AddProduct(scan.Product, scan.IsPack, scan.Qty ?? qty, true);
            Search = "";
            return;
        }
        // Without a code match, the first live search hit is used, then a fresh two-result search
        // on the text.
        var product = SearchResults.FirstOrDefault()
                      ?? InventoryService.Search(new ProductFilter { Search = text, Take = 2 }).FirstOrDefault();
        // Only an all-digit code of six or more characters is offered for creation, and only to
        // users who manage products. A saved product is broadcast and the tiles reload so it shows
        // at once.
        if (product is null && text.Length >= 6 && text.All(char.IsDigit) && Session.Can(Perm.ProductsManage)
            && Dialogs.Confirm(L.F("مفيش صنف بالباركود «{0}» — تضيفه صنف جديد؟", text)))
        {
            product = ProductWindow.Edit(null, text);
            if (product is null) return;
            WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
            LoadTiles();
        }
        if (product is null)
        {
            Dialogs.Error(L.F("مفيش صنف بالكود أو الاسم «{0}»", text));
            return;
        }
        AddProduct(product, false, qty);
        Search = "";
    }

    [RelayCommand]
    private void AddTile(ProductTile? tile)
    {
        if (tile is not null) AddProduct(tile.Product, false, 1);
    }

    [RelayCommand]
    private void AddResult(Product? p)
    {
        if (p is null) return;
        AddProduct(p, false, 1);
        Search = "";
    }

    /// <summary>
    /// The single entry point for adding goods, used by Scan, tiles and search results. It either
    /// merges into an existing line or creates and attaches a new one, and it may prompt for weight
    /// or a serial on the way.
    /// </summary>
    private void AddProduct(Product p, bool pack, decimal qty, bool fromScan = false)
    {
        // In sale mode a user without sell permission cannot add lines; in return mode adding is
        // always allowed.
        if (!IsReturn && !CanSell) return;
        // Reloaded so stock, price and flags are current. It falls back to the passed instance
        // when the lookup returns null.
        p = InventoryService.GetProduct(p.Id) ?? p;
        // A return against an invoice can only raise existing lines up to their MaxQty. Example:
        // MaxQty 3 and Qty 2 plus one scan gives 3; another scan leaves 3. With no MaxQty the
        // minimum keeps the current quantity.
        if (IsReturn && _returnOriginal is not null)
        {
            var existing = Lines.FirstOrDefault(l => l.Product?.Id == p.Id);
            if (existing is null)
            {
                Dialogs.Error(L.T("الصنف ده مش في الفاتورة الأصلية"));
                return;
            }
            existing.Qty = Math.Min(existing.MaxQty ?? existing.Qty, existing.Qty + qty);
            SelectedLine = existing;
            return;
        }
        // Applies only to a weighed product added by hand with the default quantity. A positive
        // scale reading becomes the quantity; otherwise a prompt asks for it, and a cancelled or
        // non-positive entry adds nothing.
        if (p.IsWeighed && !fromScan && qty == 1)
        {
            if (ScaleConnected && ScaleWeight > 0)
                qty = ScaleWeight;
            else
            {
                if (Dialogs.PromptNumber(p.Name, L.F("الوزن / الكمية ({0})", p.Unit), 1m) is not decimal weight || weight <= 0) return;
                qty = weight;
            }
        }
        // Compares base units, since a pack counts as PackQty units. Example: stock 10, cart 8,
        // adding a pack of 6 gives 14, which triggers the warning. Once the cart already exceeds
        // stock, no new warning appears. This only warns and does not block.
        if (!IsReturn && p.TrackStock && !AppSettings.BlockNegativeStock)
        {
            var inCart = Lines.Where(l => l.Product?.Id == p.Id).Sum(l => l.BaseQty);
            if (inCart + qty * (pack && p.HasPack ? p.PackQty : 1) > p.StockQty && inCart <= p.StockQty)
                StatusMessage = L.F("⚠ رصيد «{0}» {1} بس", p.Name, p.StockText);
        }
        // Each serial-tracked piece becomes its own line with quantity 1 and never a pack. The
        // serial must be in stock and must not be in the cart already.
        string? serial = null;
        if (p.TrackSerial && !IsReturn)
        {
            var inStock = SerialService.InStock(p.Id);
            if (inStock.Count == 0)
            {
                Dialogs.Error(L.F("«{0}»: مفيش سيريالات في المخزن — اكتبها في فاتورة الشراء", p.Name));
                return;
            }
            serial = Dialogs.Prompt(p.Name, L.F("السيريال / IMEI (في المخزن: {0})", inStock.Count), "")?.Trim();
            if (string.IsNullOrEmpty(serial)) return;
            if (!inStock.Contains(serial))
            {
                Dialogs.Error(L.F("السيريال {0} مش موجود في المخزن", serial));
                return;
            }
            if (Lines.Any(l => l.Serial == serial))
            {
                Dialogs.Error(L.F("السيريال {0} في الفاتورة بالفعل", serial));
                return;
            }
            pack = false;
            qty = 1;
        }
        // Lines merge only for the same product and unit, no notes, no line discount and a product
        // that is not weighed. Serial lines never merge.
        var same = serial is not null
            ? null
            : Lines.FirstOrDefault(l => l.Product?.Id == p.Id && l.IsPack == (pack && p.HasPack)
                                        && string.IsNullOrEmpty(l.Notes) && !p.IsWeighed && l.Discount == 0);
        if (same is not null)
        {
            same.Qty += qty;
            SelectedLine = same;
            PosBeep.Play();
            return;
        }
        // Return lines get no price list, so they keep standard list prices.
        var line = new CartLine
        {
            Product = p,
            Description = serial is not null ? L.F("{0} — SN {1}", p.Name, serial) : p.Name,
            Serial = serial,
            Pricer = IsReturn ? null : _pricer,
        };
        // UnitPrice is read from ListPrice only after Pricer and IsPack are both set on the line.
        line.IsPack = pack && p.HasPack;
        line.UnitPrice = line.ListPrice;
        // The quantity goes through PricingEngine.Qty, the same normalisation EditQty uses.
        line.Qty = PricingEngine.Qty(qty);
        // The line is attached before it is added, so its own edits recalculate from the start.
        Attach(line);
        Lines.Add(line);
        SelectedLine = line;
        PosBeep.Play();
    }

    /// <summary>
    /// Connects a cart line to recalculation. The service and delivery lines from ExtraLines are
    /// never attached; they are rebuilt on every recalculation.
    /// </summary>
    private void Attach(CartLine line) => line.Changed += () =>
    {
        if (!_suspend) Recalculate();
    };

    // ---------------------------------------------------------------------------
    // تعديل البنود
    // ---------------------------------------------------------------------------

    [RelayCommand]
    private void Plus(CartLine? line)
    {
        // Each line command falls back to the selected line when called without an argument.
        // Serial lines stay at quantity 1, and return lines cannot go past MaxQty.
        line ??= SelectedLine;
        if (line is null || line.Serial is not null) return;
        if (line.MaxQty is decimal max && line.Qty + 1 > max) return;
        line.Qty += 1;
    }

    [RelayCommand]
    private void Minus(CartLine? line)
    {
        line ??= SelectedLine;
        if (line is null) return;
        // Any quantity of 1 or less is removed rather than decremented. A weighed line of 0.5
        // disappears on one press.
        if (line.Qty > 1)
        {
            line.Qty -= 1;
            return;
        }
        RemoveLine(line);
    }

    [RelayCommand]
    private void RemoveLine(CartLine? line)
    {
        line ??= SelectedLine;
        if (line is null) return;
        // A line already sent to the kitchen needs the tables permission or an approver. The
        // approver's name is kept in _approvals and ends up in ApprovedBy when the invoice is
        // saved.
        if (line.SentQty > 0 && !Session.Can(Perm.TablesManage))
        {
            var approver = Dialogs.RequestApproval(L.F("حذف «{0}» بعد ما اتبعت للمطبخ", line.Description), r => r.Has(Perm.TablesManage));
            if (approver is null) return;
            _approvals.Add(approver);
        }
        Lines.Remove(line);
    }

    [RelayCommand]
    private void EditQty(CartLine? line)
    {
        line ??= SelectedLine;
        if (line is null) return;
        // Serial lines are fixed at one piece, so their quantity cannot be edited.
        if (line.Serial is not null)
        {
            Dialogs.Error(L.T("البند ده بسيريال — كل قطعة بند لوحدها"));
            return;
        }
        // Cancelling or entering zero or less leaves the quantity unchanged.
        if (Dialogs.PromptNumber(line.Description, L.F("الكمية ({0})", line.Unit), line.Qty) is not decimal qty || qty <= 0) return;
        // MaxQty exists only on return lines and is the quantity still returnable from the
        // original invoice.
        if (line.MaxQty is decimal max && qty > max)
        {
            Dialogs.Error(L.F("الممكن إرجاعه {0} بس", Units.Qty(max)));
            return;
        }
        line.Qty = PricingEngine.Qty(qty);
    }

    [RelayCommand]
    private void EditPrice(CartLine? line)
    {
        line ??= SelectedLine;
        // Return prices are locked to what the original invoice charged.
        if (line is null || IsReturn) return;
        if (Dialogs.PromptNumber(line.Description, L.T("سعر الوحدة"), line.UnitPrice) is not decimal price || price < 0) return;
        if (line.Product is Product p)
        {
            // Minimum price and average cost are per base unit, so a pack price is compared
            // against PackQty times them. Example: minimum 2 with a pack of 12 means a pack price
            // under 24 needs approval.
            var factor = line.IsPack && p.HasPack ? p.PackQty : 1;
            string? reason = null;
            // Without the override permission every price change needs approval. With it, approval
            // is needed only below the minimum price.
            if (!Session.Can(Perm.PosPriceOverride))
                reason = L.F("تغيير سعر «{0}» من {1:N2} إلى {2:N2}", p.Name, line.ListPrice, price);
            else if (p.MinSellPrice > 0 && price < p.MinSellPrice * factor)
                reason = L.F("سعر «{0}» أقل من الحد الأدنى {1:N2}", p.Name, p.MinSellPrice * factor);
            // The below-cost check runs only when no other reason applies, the setting is on and
            // the user is not an admin.
            if (reason is null && AppSettings.BlockBelowCost && price < p.AverageCost * factor && !Session.IsAdmin)
                reason = L.F("سعر «{0}» أقل من التكلفة", p.Name);
            if (reason is not null)
            {
                // The approver must be a system role or hold the override permission; a cancelled
                // approval leaves the price unchanged.
                var approver = Dialogs.RequestApproval(reason, r => r.IsSystem || r.Has(Perm.PosPriceOverride));
                if (approver is null) return;
                _approvals.Add(approver);
            }
        }
        // Custom lines have no product, so they skip every check above and take the entered price
        // directly.
        line.UnitPrice = PricingEngine.Money(price);
    }

    [RelayCommand]
    private void EditDiscount(CartLine? line)
    {
        line ??= SelectedLine;
        if (line is null || IsReturn) return;
        // The discount is measured against the rounded line gross. Example: 2 × 15 gives 30, so
        // "10%" becomes 3.
        var gross = PricingEngine.Money(line.Qty * line.UnitPrice);
        var input = Dialogs.Prompt(line.Description, L.T("خصم على البند (مبلغ) — أو اكتب نسبة زي 10%"),
            line.Discount > 0 ? line.Discount.ToString("0.##") : "");
        if (input is null) return;
        input = input.Trim();
        decimal discount;
        // Empty input clears the discount. A percentage is turned into an amount before approval,
        // so the user's limit is checked in money terms.
        if (input == "")
            discount = 0;
        else if (input.EndsWith('%') && Num.TryParse(input.TrimEnd('%'), out var pct))
            discount = PricingEngine.Money(gross * pct / 100);
        else if (!Num.TryParse(input, out discount))
        {
            Dialogs.Error(L.T("اكتب رقماً صحيحاً"));
            return;
        }
        // A negative amount is ignored. The stored discount is capped at the gross, so a line
        // total never goes below zero.
        if (discount < 0) return;
        if (!ApproveDiscount(discount, gross)) return;
        line.Discount = Math.Min(PricingEngine.Money(discount), gross);
    }

    [RelayCommand]
    private void EditNotes(CartLine? line)
    {
        line ??= SelectedLine;
        if (line is null) return;
        var notes = Dialogs.Prompt(line.Description, L.T("ملاحظات البند (بدون بصل، سكر زيادة، ...)"), line.Notes ?? "");
        if (notes is null) return;
        // Blank notes are stored as null. A line with no notes can merge again with later
        // additions of the same product.
        line.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    [RelayCommand]
    private void TogglePack(CartLine? line)
    {
        line ??= SelectedLine;
        // Only products with a pack unit can switch. Return lines, which carry MaxQty, cannot,
        // because their unit follows the original invoice.
        if (line?.Product?.HasPack != true || line.MaxQty.HasValue) return;
        line.IsPack = !line.IsPack;
    }

    // ---------------------------------------------------------------------------
    // الميزان (لو متوصل)
    // ---------------------------------------------------------------------------

    [ObservableProperty] private bool _scaleConnected;
    [ObservableProperty] private decimal _scaleWeight;
    [ObservableProperty] private bool _scaleStable;
    [RelayCommand]
    private void TakeScaleWeight()
    {
        // Checks the live connection instead of the ScaleConnected flag, so the error message can
        // show the service's last error.
        if (!ScaleService.Instance.IsConnected)
        {
            Dialogs.Error(ScaleService.Instance.LastError ?? L.T("الميزان غير متصل — فعّله من الإعدادات")); return;
        }
        if (SelectedLine is null) return;
        // An unstable reading is used only after the cashier confirms it.
        if (!ScaleStable && !Dialogs.Confirm(L.T("قراءة الميزان غير ثابتة بعد. استخدامها؟"))) return;
        SelectedLine.Qty = ScaleWeight;
    }

    [RelayCommand]
    private void ShowAlternatives()
    {
        // Uses the selected line's product, or the selected search result when no line is
        // selected.
        var p = SelectedLine?.Product ?? SelectedResult;
        if (p is null)
        {
            Dialogs.Error(L.T("اختار صنف الأول"));
            return;
        }
        var alternatives = InventoryService.Alternatives(p.Id);
        if (alternatives.Count == 0)
        {
            Dialogs.Info(L.F("مفيش بدائل مسجلة لـ «{0}» — اكتب الاسم العلمي في بيانات الصنف", p.Name));
            return;
        }
        // Alternatives replace the search results, so the cashier picks from the same list used
        // for search.
        SearchResults.Clear();
        foreach (var a in alternatives) SearchResults.Add(a);
        StatusMessage = L.F("بدائل «{0}» ({1}): اختار من القائمة", p.Name, p.ScientificName ?? "");
    }

    [RelayCommand]
    private void AddCustomItem()
    {
        // A custom line has no product and no price list. It is never merged, and it needs a
        // description and a price above zero.
        var description = Dialogs.Prompt(L.T("بند حر"), L.T("الوصف"), "");
        if (string.IsNullOrWhiteSpace(description)) return;
        if (Dialogs.PromptNumber(description, L.T("السعر"), null) is not decimal price || price <= 0) return;
        var line = new CartLine { Kind = LineKind.Custom, Description = description.Trim(), UnitPrice = price };
        Attach(line);
        Lines.Add(line);
    }

    // ---------------------------------------------------------------------------
    // العميل والدفع (قسمة بين النقدية والشبكة والحوالة والتقسيط)
    // ---------------------------------------------------------------------------

    private int? _customerId;
    /// <summary>
    /// Editing the phone drops the identified customer, addresses and price list through
    /// OnCustomerPhoneChanged. LookupCustomer must run again to restore them.
    /// </summary>
    [ObservableProperty] private string _customerPhone = "";
    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _deliveryAddress = "";
    [ObservableProperty] private string _customerInfo = "";
    [ObservableProperty] private string _coupon = "";
    /// <summary>
    /// Kept as text and parsed with Num.Parse on every recalculation and when the invoice is saved.
    /// </summary>
    [ObservableProperty] private string _redeemPoints = "";
    [ObservableProperty] private string _promoText = "";
    [ObservableProperty] private string _notes = "";

    // ---------------------------------------------------------------------------
    // الفاتورة الإلكترونية
    // ---------------------------------------------------------------------------

    /// <summary>البائع متسجّل في الفاتورة الإلكترونية — بيظهر الاختيار والرقم الضريبي.</summary>
    public bool EInvOn => EInvoiceService.On;
    /// <summary>وضع الاختيار: الكاشير يحدد لكل فاتورة تتبعت ولا لأ.</summary>
    public bool EInvSelected => EInvoiceService.Mode == "selected";
    [ObservableProperty] private string _customerTaxId = "";
    /// <summary>
    /// Starts at the service default and is reset to it by ResetAll after each invoice.
    /// </summary>
    [ObservableProperty] private bool _sendTax = EInvoiceService.DefaultChecked;

    public bool ShowTamara { get; } = AppSettings.TamaraEnabled;
    public bool ShowTabby { get; } = AppSettings.TabbyEnabled;
    /// <summary>
    /// The installment buttons show when at least one of the two providers is enabled in settings.
    /// </summary>
    public bool ShowInstallments => ShowTamara || ShowTabby;

    /// <summary>
    /// The totals in this group are written only by Recalculate, from the latest preview.
    /// </summary>
    [ObservableProperty] private decimal _subTotal;
    [ObservableProperty] private decimal _discountTotal;
    /// <summary>
    /// Set by SetInvoiceDiscount. Each change recalculates, and returns always send zero in its
    /// place.
    /// </summary>
    [ObservableProperty] private decimal _invoiceDiscount;
    [ObservableProperty] private decimal _invoiceDiscountPercent;
    [ObservableProperty] private decimal _serviceCharge;
    [ObservableProperty] private decimal _deliveryFee;
    [ObservableProperty] private decimal _taxTotal;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private decimal _itemsCount;
    public string ItemsLabel => L.F("الإجمالي ({0} صنف)", Units.Qty(ItemsCount));
    /// <summary>
    /// The split payment fields. Each change recomputes Remaining and Change, but every
    /// recalculation puts the whole total back on cash.
    /// </summary>
    [ObservableProperty] private decimal _paidCash;
    [ObservableProperty] private decimal _paidCard;
    [ObservableProperty] private decimal _paidTransfer;
    [ObservableProperty] private decimal _paidTamara;
    [ObservableProperty] private decimal _paidTabby;
    /// <summary>
    /// Cash handed over by the customer. It only affects Change.
    /// </summary>
    [ObservableProperty] private decimal _tendered;
    [ObservableProperty] private decimal _change;
    [ObservableProperty] private decimal _remaining;

    /// <summary>رسوم الخدمة بتتحسب على الصالة (أو على كل الطلبات لو متفعلة) ومش على المرتجع.</summary>
    private decimal ServicePercent =>
        IsReturn || AppSettings.ServicePercent <= 0 || !IsDineIn && (!AppSettings.ServiceOnAll || !ShowOrderTypes)
            ? 0
            : AppSettings.ServicePercent;

    /// <summary>بنود الخدمة والتوصيل المحسوبة من الفاتورة.</summary>
    private List<CartLine> ExtraLines()
    {
        // Service is computed on product and custom lines after the invoice discount. Example:
        // items totalling 200 at 10% give a service line of 20. Both extra lines carry no tax, and
        // delivery is added only for delivery orders with a positive fee outside returns.
        var extras = new List<CartLine>();
        var items = Lines.Where(l => l.Kind is LineKind.Product or LineKind.Custom).ToList();
        if (ServicePercent > 0 && items.Count > 0)
        {
            var service = PricingEngine.Money(
                PricingEngine.Calculate(items.Select(l => l.Input()).ToList(), InvoiceDiscount, PricesIncludeTax).Total * ServicePercent / 100);
            if (service > 0)
                extras.Add(new CartLine { Kind = LineKind.Service, Description = L.F("خدمة {0:0.##}%", ServicePercent), UnitPrice = service, TaxRate = 0 });
        }
        if (IsDelivery && DeliveryFee > 0 && !IsReturn)
            extras.Add(new CartLine { Kind = LineKind.Delivery, Description = L.T("رسوم التوصيل"), UnitPrice = DeliveryFee, TaxRate = 0 });
        return extras;
    }

    /// <summary>
    /// Preview lines are the cart lines followed by the extras. Index i below Lines.Count matches
    /// Lines[i], and the extras come after them; both the write-back loop and ServiceCharge depend
    /// on this order.
    /// </summary>
    private void Recalculate()
    {
        try
        {
            var all = Lines.Concat(ExtraLines()).ToList();
            var type = IsReturn ? InvoiceType.SaleReturn : InvoiceType.Sale;
            var promoLines = all.Select(l => new PromoLine(l.Kind, l.Product?.Id, l.Product?.CategoryId, l.IsPack && l.HasPack)).ToList();
            // Returns send no invoice discount and no promotion request, so coupons and points
            // never touch a return.
            var preview = SalesService.Preview(type, all.Select(l => l.Input()).ToList(), IsReturn ? 0 : InvoiceDiscount, promoLines,
                IsReturn ? null : new PromoRequest(Coupon, Num.Parse(RedeemPoints), _customerId,
                    string.IsNullOrWhiteSpace(CustomerPhone) ? null : CustomerPhone.Trim()));
            var t = preview.Totals;
            // Joins the promotion summary and the points balance, dropping whichever of the two is
            // empty.
            PromoText = preview.Promo is null
                ? ""
                : string.Join(Environment.NewLine, new[]
                {
                    preview.Promo.Summary,
                    preview.Promo.Balance is decimal balance ? L.F("رصيد نقاط العميل: {0}", balance.ToString("0.##")) : "",
                }.Where(x => x != ""));
            _totals = t;
            // The write-back is muted, so that if these line writes raise Changed they do not
            // start a nested recalculation.
            _suspend = true;
            for (var i = 0; i < Lines.Count; i++)
            {
                Lines[i].Total = t.Lines[i].Total;
                Lines[i].Tax = t.Lines[i].Tax;
            }
            _suspend = false;
            SubTotal = t.SubTotal;
            DiscountTotal = t.DiscountTotal;
            TaxTotal = t.Tax;
            // The index counts only service lines. Service is always the first extra, so
            // Lines.Count plus that index points at it.
            ServiceCharge = all.Where(l => l.Kind == LineKind.Service).Select((l, i) => t.Lines[Lines.Count + i].Total).Sum();
            Total = t.Total;
            // Counts product quantities only; custom, service and delivery lines are excluded.
            ItemsCount = Lines.Where(l => l.Kind == LineKind.Product).Sum(l => l.Qty);
            // Example: subtotal 250 with an invoice discount of 25 shows 10.0.
            InvoiceDiscountPercent = SubTotal > 0 ? Math.Round(t.InvoiceDiscount / SubTotal * 100, 1) : 0;
            // Any cart change discards a split payment and puts the whole total on cash.
            PaidCard = PaidTransfer = PaidTamara = PaidTabby = 0;
            PaidCash = Total;
            UpdateRemaining();
        }
        catch (ArgumentException ex)
        {
            _suspend = false;
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Change is owed only against the cash portion. Example: total 87 all cash with 100 tendered
    /// gives 13; a card-only payment gives 0.
    /// </summary>
    private void UpdateRemaining()
    {
        Remaining = Total - PaidCash - PaidCard - PaidTransfer - PaidTamara - PaidTabby;
        Change = Tendered > PaidCash && PaidCash > 0 ? Tendered - PaidCash : 0;
    }

    /// <summary>خصم أكبر من حد المستخدم محتاج موافقة مدير.</summary>
    private bool ApproveDiscount(decimal discount, decimal gross)
    {
        // A discount within the user's own limit passes. Otherwise the approver must be a system
        // role or have a limit at least as high as the requested percentage.
        var pct = PricingEngine.DiscountPercent(discount, gross);
        if (discount <= 0 || pct <= Session.MaxDiscountPercent) return true;
        var approver = Dialogs.RequestApproval(
            L.F("خصم {0:0.##}% ({1:N2}) — الحد المسموح لك {2:0.##}%", pct, discount, Session.MaxDiscountPercent),
            r => r.IsSystem || r.MaxDiscountPercent >= pct);
        if (approver is null) return false;
        _approvals.Add(approver);
        return true;
    }

    [RelayCommand]
    private void SetInvoiceDiscount()
    {
        // No invoice discount on returns or on an empty cart.
        if (IsReturn || Lines.Count == 0) return;
        var input = Dialogs.Prompt(L.T("خصم على الفاتورة"), L.T("المبلغ — أو نسبة زي 10%"),
            InvoiceDiscount > 0 ? InvoiceDiscount.ToString("0.##") : "");
        if (input is null) return;
        input = input.Trim();
        // The base is product and custom lines after line discounts. Example: net 180 with "5%"
        // gives 9.
        var net = Lines.Where(l => l.Kind is LineKind.Product or LineKind.Custom)
                       .Sum(l => PricingEngine.Money(l.Qty * l.UnitPrice) - l.Discount);
        decimal discount;
        if (input.EndsWith('%') && Num.TryParse(input.TrimEnd('%'), out var pct))
            discount = PricingEngine.Money(net * pct / 100);
        else if (!Num.TryParse(input, out discount))
        {
            // Empty input sets the discount to zero and clears it; any other text that does not
            // parse is rejected.
            if (input != "")
            {
                Dialogs.Error(L.T("اكتب رقماً صحيحاً"));
                return;
            }
            discount = 0;
        }
        if (discount < 0) return;
        var lineDiscounts = Lines.Sum(l => l.Discount);
        // Approval looks at all discounts together against the gross. Example: gross 200 with a
        // line discount of 20 and an invoice discount of 9 is 29 of 200, or 14.5%.
        if (!ApproveDiscount(discount + lineDiscounts, net + lineDiscounts)) return;
        // Capped at the net, so the invoice cannot go below zero.
        InvoiceDiscount = Math.Min(discount, net);
    }

    /// <summary>دفع الإجمالي كله بطريقة واحدة.</summary>
    [RelayCommand] private void PayAllCash() { PaidCash = Total; PaidCard = PaidTransfer = PaidTamara = PaidTabby = 0; }
    /// <summary>
    /// Each single-method button puts the whole total on one method and zeroes the others.
    /// </summary>
    [RelayCommand] private void PayAllCard() { PaidCard = Total; PaidCash = PaidTransfer = PaidTamara = PaidTabby = 0; }
    [RelayCommand] private void PayAllTransfer() { PaidTransfer = Total; PaidCash = PaidCard = PaidTamara = PaidTabby = 0; }
    /// <summary>
    /// Not available on returns. Exactly "tabby" goes to PaidTabby; any other value, including
    /// null, goes to PaidTamara.
    /// </summary>
    [RelayCommand] private void PayAllInstallment(string? provider)
    {
        if (IsReturn) return;
        PaidCash = PaidCard = PaidTransfer = PaidTamara = PaidTabby = 0;
        if (provider == "tabby") PaidTabby = Total; else PaidTamara = Total;
    }
    /// <summary>
    /// Zeroes every payment, so Remaining equals Total. Pay then treats the whole amount as credit
    /// on a sale, or as a balance on a return.
    /// </summary>
    [RelayCommand] private void PayLater() { PaidCash = PaidCard = PaidTransfer = PaidTamara = PaidTabby = 0; }

    [RelayCommand]
    private void LookupCustomer()
    {
        // With no match the customer id is cleared, and a non-empty phone is announced as a new
        // customer to be created with the invoice.
        var customer = CustomerService.FindByPhone(CustomerPhone);
        if (customer is null)
        {
            _customerId = null;
            LoadAddresses(null);
            CustomerInfo = string.IsNullOrWhiteSpace(CustomerPhone) ? "" : L.T("عميل جديد — سيتم تسجيله مع الفاتورة");
            return;
        }
        _customerId = customer.Id;
        CustomerName = customer.Name;
        // A stored tax id replaces the typed one, but an empty stored value leaves what the
        // cashier typed.
        if (!string.IsNullOrWhiteSpace(customer.TaxId)) CustomerTaxId = customer.TaxId;
        LoadAddresses(customer.Id);
        // The first saved address fills the field only when it is still empty.
        if (string.IsNullOrWhiteSpace(DeliveryAddress) && CustomerAddresses.Count > 0) DeliveryAddress = CustomerAddresses[0].Address;
        var balance = CustomerService.GetBalance(customer.Id);
        CustomerInfo = balance > 0 ? L.F("عميل مسجل — عليه آجل {0:N2}", balance) : L.T("عميل مسجل");
        // Switches lines still at list price onto the customer's price list, if the customer has
        // one.
        ApplyPricer(PriceListService.ForCustomer(customer.Id));
        if (ShowLoyalty) Recalculate();   // الرصيد بيتعرض في مراجعة النقاط
    }

    /// <summary>
    /// The checkbox starts from settings and is written back only after a successful save.
    /// </summary>
    [ObservableProperty] private bool _printAfterSave = AppSettings.PrintAfterSave;
    [ObservableProperty] private string _statusMessage = "";
    /// <summary>
    /// Names of the approvers collected by overrides during this invoice. They are joined without
    /// duplicates into ApprovedBy and cleared by ResetAll.
    /// </summary>
    private readonly List<string> _approvals = new();

    /// <summary>آخر إجماليات محسوبة للفاتورة.</summary>
    private InvoiceTotals? _totals;

    /// <summary>ألوان الأقسام للـ tiles (مجمعة مرة واحدة في البناء).</summary>
    private readonly Dictionary<int, System.Windows.Media.Brush> _categoryColors;

    /// <summary>
    /// Feature switches read once at construction.
    /// </summary>
    public bool ShowGrid { get; } = Features.ProductGrid;
    public bool ShowOrderTypes { get; } = Features.OrderTypes;
    public bool ShowTables { get; } = Features.Tables;
    public bool ShowKitchen { get; } = Features.Kitchen;
    public bool ShowScientific { get; } = Features.ScientificName;
    public bool ShowPacks { get; } = Features.PackUnits;

    // ---------------------------------------------------------------------------
    // بيع / مرتجع
    // ---------------------------------------------------------------------------

    [RelayCommand]
    private void SetSale()
    {
        // Users who cannot sell stay in return mode.
        if (!CanSell) return;
        // Declining keeps the return, and IsSale is raised so the mode toggle goes back to its
        // state.
        if (IsReturn && Lines.Count > 0 && !Dialogs.Confirm(L.T("مسح المرتجع الحالي؟")))
        {
            OnPropertyChanged(nameof(IsSale));   // يرجّع زرار الوضع لحالته
            return;
        }
        // Clears the return first, so its locked prices and MaxQty caps never carry into a sale.
        if (IsReturn) ResetAll();
        IsReturn = false;
    }

    [RelayCommand]
    private void SetReturn()
    {
        // Raising IsReturn without changing it sends the toggle back to its real value.
        if (!CanReturn)
        {
            Dialogs.Error(L.T("ليس لديك صلاحية المرتجع"));
            OnPropertyChanged(nameof(IsReturn));
            return;
        }
        // Switching with sale lines in the cart discards them only after the cashier confirms.
        if (!IsReturn && Lines.Count > 0)
        {
            if (!Dialogs.Confirm(L.T("فيه فاتورة شغالة — مسحها وبدء مرتجع؟")))
            {
                OnPropertyChanged(nameof(IsReturn));
                return;
            }
            ResetAll();
        }
        IsReturn = true;
    }

    /// <summary>
    /// Opens the return for a given invoice number in one step. It sets the mode directly, without
    /// the confirmation SetReturn asks for, then loads the invoice.
    /// </summary>
    public void StartReturn(string number)
    {
        if (!CanReturn)
        {
            Dialogs.Error(L.T("ليس لديك صلاحية المرتجع"));
            return;
        }
        IsReturn = true;
        ReturnInvoice = number;
        LoadReturnInvoice();
    }

    /// <summary>
    /// Checks run in order: the invoice exists, it is a sale, it is active, and something is still
    /// returnable. Each failure shows an error and leaves the cart as it was.
    /// </summary>
    [RelayCommand]
    private void LoadReturnInvoice()
    {
        var number = ReturnInvoice.Trim();
        if (number == "") return;
        var invoice = SalesService.FindByNumber(number);
        if (invoice is null)
        {
            Dialogs.Error(L.F("مفيش فاتورة بالرقم {0}", number));
            return;
        }
        if (invoice.Type != InvoiceType.Sale)
        {
            Dialogs.Error(L.T("دي مش فاتورة بيع"));
            return;
        }
        if (invoice.Status != InvoiceStatus.Active)
        {
            Dialogs.Error(L.T("الفاتورة ملغاة"));
            return;
        }
        var returnable = SalesService.Returnable(invoice.Id).Where(x => x.Remaining > 0).ToList();
        if (returnable.Count == 0)
        {
            Dialogs.Error(L.T("الفاتورة دي اترجعت بالكامل"));
            return;
        }
        Lines.Clear();
        _returnOriginal = invoice;
        foreach (var r in returnable)
        {
            var product = r.Line.ProductId is int pid ? InventoryService.GetProduct(pid) : null;
            if (product is null) continue;
            // The unit price is the net paid per unit. Example: gross 100, line discount 10,
            // invoice discount 5 and quantity 5 give 17. With quantity zero the stored unit price
            // is used.
            var unitPrice = r.Line.Qty > 0
                ? PricingEngine.Money((r.Line.Gross - r.Line.Discount - r.Line.InvoiceDiscount) / r.Line.Qty)
                : r.Line.UnitPrice;
            // Lines whose product no longer exists are skipped. Each line starts at the full
            // remaining quantity, which is also its MaxQty, and serial products get back the
            // serial sold on that invoice.
            var line = new CartLine { Product = product, Description = r.Line.Description, MaxQty = r.Remaining, TaxRate = r.Line.TaxRate,
                Serial = product.TrackSerial ? SerialService.SoldOn(invoice.Id, product.Id, r.Line.Description) : null };
            line.IsPack = r.Line.UnitFactor > 1 && product.HasPack;
            line.UnitPrice = unitPrice;
            line.Qty = r.Remaining;
            Attach(line);
            Lines.Add(line);
        }
        // The customer is restored so that Pay can leave part of the refund unpaid for a
        // registered customer.
        if (invoice.CustomerId is int cid)
        {
            _customerId = cid;
            CustomerName = invoice.CustomerName ?? "";
            CustomerPhone = invoice.CustomerPhone ?? "";
            _customerId = cid;   // تغيير الهاتف بيمسح العميل
        }
        ReturnInfo = L.F("الفاتورة {0} بتاريخ {1:yyyy/MM/dd} — {2:N2} — عدّل الكميات اللي هترجع أو امسح البنود اللي مش راجعة",
            invoice.Number, invoice.CreatedAt, invoice.NetTotal);
        // The totals are computed from the newly loaded return lines.
        Recalculate();
    }

    // ---------------------------------------------------------------------------
    // الطلبات المفتوحة
    // ---------------------------------------------------------------------------

    private void RefreshHeld()
    {
        HeldOrders.Clear();
        foreach (var o in OrderService.GetOpen()) HeldOrders.Add(o);
    }

    // فتح طلب مفتوح أو بدء طلب جديد على ترابيزة
    public void LoadOrder(int? orderId, int? tableId, OrderType type)
    {
        ResetAll();
        if (orderId is int id)
        {
            // A missing order throws; OpenHeld runs this inside Guard.Run.
            var o = OrderService.Get(id) ?? throw new InvalidOperationException(L.T("الطلب مش موجود"));
            _order = o;
            // An unknown order type keeps the current selection.
            if (ShowOrderTypes) OrderType = OrderTypes.FirstOrDefault(x => x.Value == o.OrderType) ?? OrderType;
            Table = o.TableId is int t ? TablesList.FirstOrDefault(x => x.Id == t) : null;
            Guests = o.Guests;
            CustomerName = o.CustomerName ?? "";
            CustomerPhone = o.CustomerPhone ?? "";
            DeliveryAddress = o.DeliveryAddress ?? "";
            Notes = o.Notes ?? "";
            // Quantities already sent, keyed by line Key, become SentQty. They decide what is
            // still fresh for the kitchen and when deleting a line needs approval.
            var sent = OrderService.KitchenOf(o);
            foreach (var l in OrderService.LinesOf(o))
            {
                var product = l.ProductId is int pid ? InventoryService.GetProduct(pid) : null;
                // Product lines whose product was deleted are skipped; custom, service and
                // delivery lines are kept without a product.
                if (l.Kind != LineKind.Product || product is not null)
                {
                    var line = new CartLine
                    {
                        Kind = l.Kind, Product = product, Key = l.Key, Description = l.Description,
                        TaxRate = l.TaxRate, Notes = l.Notes,
                        SentQty = sent.TryGetValue(l.Key, out var s) ? s : 0m,   // اللي اتبعت للمطبخ قبل كده مش بيتبعت تاني
                    };
                    line.IsPack = l.IsPack;
                    // The stored price is set explicitly, so it wins over the current list price.
                    line.UnitPrice = l.UnitPrice;
                    line.Qty = l.Qty;
                    line.Discount = l.Discount;
                    Attach(line);
                    Lines.Add(line);
                }
            }
            // Looking the phone up again restores the customer id, addresses and price list. Lines
            // whose stored price equals list price then follow the customer's list.
            if (!string.IsNullOrWhiteSpace(CustomerPhone)) LookupCustomer();
        }
        else
        {
            if (ShowOrderTypes) OrderType = OrderTypes.FirstOrDefault(c => c.Value == type) ?? OrderType;
            Table = tableId is int t ? TablesList.FirstOrDefault(x => x.Id == t) : null;
        }
        UpdateTitle();
        OnPropertyChanged(nameof(HasOrder));
        Recalculate();
    }
    [RelayCommand]
    private void OpenHeld(OpenOrder? o)
    {
        if (o is null) return;
        // Asks only when the cart has lines and a different order is being opened.
        if (Lines.Count > 0 && _order?.Id != o.Id
                            && !Dialogs.Confirm(L.T("فيه فاتورة شغالة — علّقها الأول أو امسحها. مسحها وفتح الطلب؟"))) return;
        Guard.Run(() => LoadOrder(o.Id, null, o.OrderType));
    }

    /// <summary>
    /// Id 0 marks a new order. A table is sent only for dine-in.
    /// </summary>
    private OpenOrder OrderInput() => new()
    {
        Id = _order?.Id ?? 0,
        OrderType = ShowOrderTypes ? OrderType?.Value ?? default : default,
        TableId = IsDineIn ? Table?.Id : null,
        Guests = Guests,
        CustomerId = _customerId, CustomerName = CustomerName, CustomerPhone = CustomerPhone,
        DeliveryAddress = DeliveryAddress, Notes = Notes,
    };

    [RelayCommand]
    private void Hold()
    {
        // Returns and empty carts cannot be held.
        if (IsReturn || Lines.Count == 0) return;
        if (Guard.Run(() =>
        {
            // Saved without marking the kitchen, so SentQty stays as it was. The screen resets
            // only when Guard.Run reports success.
            var (saved, _) = OrderService.Save(OrderInput(), Lines.Select(l => l.ToOrderLine()).ToList(), Total, markKitchen: false);
            StatusMessage = L.F("✔ اتعلق {0} — {1:N2}", saved.Title, Total);
        }))
        {
            ResetAll();
            WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
        }
    }

    [RelayCommand]
    private void SendToKitchen()
    {
        if (IsReturn || Lines.Count == 0) return;
        // Dine-in with tables enabled needs a table before sending.
        if (IsDineIn && ShowTables && Table is null) { Dialogs.Error(L.T("اختار الترابيزة")); return; }
        Guard.Run(() =>
        {
            var (o, fresh) = OrderService.Save(OrderInput(), Lines.Select(l => l.ToOrderLine()).ToList(), Total, markKitchen: true);
            // The screen keeps the order after sending, so it is not reset.
            _order = o;                                             // الحفظ يكتب الرقم — لازم يبقى طلب متتبع عشان شاشة المطبخ/أوامر المطبخ تشوفه
            // After this, Pay prints no duplicate ticket for these quantities, and deleting them
            // needs approval.
            foreach (var l in Lines) l.SentQty = l.Qty;              // بقى الكل متسجل انطبع
            // Only lines returned as fresh are printed, and only when automatic kitchen printing
            // is on.
            if (fresh.Count > 0 && AppSettings.AutoKitchenPrint)
                Guard.Run(() => PrintService.PrintKitchen(o, fresh, false));
            StatusMessage = fresh.Count > 0
                ? L.F("✔ اتبعت للمطبخ: {0} بند — {1}", fresh.Count, o.Title)
                : L.F("✔ اتحفظ {0} (مفيش جديد للمطبخ)", o.Title);
            UpdateTitle();
            OnPropertyChanged(nameof(HasOrder));
            RefreshHeld();
            WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
        });
    }

    // ---------------------------------------------------------------------------
    // إجراءات الطلب: طباعة شيك / إلغاء دون مطبخ / مسح
    // ---------------------------------------------------------------------------
    [RelayCommand]
    private void PrintCheck()
    {
        // Prints a bill preview including service and delivery. A temporary order carrying only
        // the table and type is used when nothing has been saved.
        if (Lines.Count == 0) return;
        var extras = ExtraLines().Select(e => (e.Description, e.UnitPrice)).ToList();
        Guard.Run(() => PrintService.PrintOrderCheck(_order ?? new OpenOrder { TableName = Table?.Name, OrderType = OrderType?.Value ?? default }, Lines.Select(l => l.ToOrderLine()).ToList(), extras, Total));
    }
    [RelayCommand]
    private void CancelOrder()
    {
        // With no saved order, cancelling is the same as clearing the screen.
        if (_order is null) { ClearInvoice(); return; }
        var reason = Dialogs.Prompt(L.T("إلغاء الطلب"), L.T("سبب الإلغاء"), "");
        // A reason is required; a blank or cancelled prompt stops the cancellation.
        if (string.IsNullOrWhiteSpace(reason)) return;
        if (Guard.Run(() => OrderService.Cancel(_order.Id, reason)))
        {
            ResetAll();
            WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
        }
    }
    [RelayCommand]
    private void ClearInvoice()
    {
        if (Lines.Count > 0 && !Dialogs.Confirm(L.T("مسح الفاتورة الحالية؟"))) return;
        // The saved order stays open in the order list. Only the screen is cleared.
        if (_order is not null && Lines.Any(l => l.SentQty > 0))
            Dialogs.Info(L.T("الطلب ده متحفظ ومتبعت للمطبخ — هيفضل مفتوح في الطلبات. للإلغاء استخدم «إلغاء الطلب»."));
        ResetAll();
    }

    /// <summary>
    /// Property setters along the way run their own hooks. The phone reset also drops the price
    /// list, and the discount, coupon, points and delivery fee setters each recalculate. The final
    /// Recalculate leaves a consistent empty state. IsReturn is not touched here.
    /// </summary>
    private void ResetAll()
    {
        Lines.Clear();
        _approvals.Clear();
        _order = null;
        _returnOriginal = null;
        ReturnInvoice = "";
        ReturnInfo = "";
        CustomerPhone = "";
        CustomerName = "";
        DeliveryAddress = "";
        CustomerTaxId = "";
        Notes = "";
        Guests = 0;
        Table = null;
        InvoiceDiscount = 0;
        Coupon = "";
        RedeemPoints = "";
        Tendered = 0;
        SendTax = EInvoiceService.DefaultChecked;
        CustomerInfo = "";
        _customerId = null;
        LoadAddresses(null);
        SearchResults.Clear();
        DeliveryFee = AppSettings.DeliveryFee;
        UpdateTitle();
        OnPropertyChanged(nameof(HasOrder));
        RefreshHeld();
        Recalculate();
    }

    /// <summary>حفظ الفاتورة بعد التحقق من الدفع والآجل.</summary>
    [RelayCommand]
    private void Pay()
    {
        if (Lines.Count == 0) { Dialogs.Error(L.T("الفاتورة فارغة")); return; }
        // Overpayment is rejected. Change comes only from Tendered, never from the payment fields.
        if (Remaining < 0) { Dialogs.Error(L.T("المدفوع أكبر من المطلوب — راجع المبالغ")); return; }

        // An unpaid amount on a sale becomes credit. Credit sales must be allowed, need a customer
        // name and phone, and need confirmation.
        if (!IsReturn && Remaining > 0)
        {
            if (!AppSettings.AllowCreditSales)
            {
                Dialogs.Error(L.F("المتبقي {0:N2} — ", Remaining) + SalesService.CreditDisabledMessage);
                return;
            }
            if (string.IsNullOrWhiteSpace(CustomerName) || string.IsNullOrWhiteSpace(CustomerPhone))
            {
                Dialogs.Error(L.F("يوجد متبقي {0:N2} سيُسجل آجل — اكتب اسم وهاتف العميل", Remaining));
                return;
            }
            if (!Dialogs.Confirm(L.F("سيتم تسجيل {0:N2} آجل على العميل {1}. متابعة؟", Remaining, CustomerName)))
                return;
        }
        // A return may leave part of the refund unpaid only when a customer is identified or a
        // phone is given.
        if (IsReturn && Remaining > 0 && _customerId is null && string.IsNullOrWhiteSpace(CustomerPhone))
        {
            Dialogs.Error(L.T("المرتجع لازم يترد فلوسه كاملة — أو اختار عميل مسجل عشان المبلغ يتخصم من حسابه"));
            return;
        }
        if (IsReturn && string.IsNullOrWhiteSpace(Notes))
        {
            // Cancelling the prompt stops the save; an empty reason is accepted.
            var reason = Dialogs.Prompt(L.T("مرتجع"), L.T("سبب المرتجع (اختياري)"), "");
            if (reason is null) return;
            Notes = reason;
        }

        // رسوم الخدمة والتوصيل: بنود مستقلة مع الفاتورة
        var extras = ExtraLines();
        var request = new InvoiceRequest
        {
            Type = IsReturn ? InvoiceType.SaleReturn : InvoiceType.Sale,
            Lines = Lines.Concat(extras).Select(l => l.Request()).ToList(),
            InvoiceDiscount = IsReturn ? 0 : InvoiceDiscount,
            RefInvoiceId = _returnOriginal?.Id,
            CustomerId = _customerId,
            CustomerName = CustomerName,
            CustomerPhone = CustomerPhone,
            CustomerTaxId = CustomerTaxId,
            DeliveryAddress = ShowAddress && !string.IsNullOrWhiteSpace(DeliveryAddress) ? DeliveryAddress : null,
            SendTax = SendTax,
            OrderType = ShowOrderTypes ? OrderType?.Value ?? default : default,
            TableName = IsDineIn ? Table?.Name : null,
            OpenOrderId = _order?.Id,
            Coupon = IsReturn ? null : Coupon,
            RedeemPoints = IsReturn ? 0 : Num.Parse(RedeemPoints),
            Notes = Notes,
            PaidCash = PaidCash, PaidCard = PaidCard, PaidTransfer = PaidTransfer, PaidTamara = PaidTamara, PaidTabby = PaidTabby,
            Tendered = Tendered,
            AccountCash = AccountCash?.Id, AccountCard = AccountCard?.Id, AccountTransfer = AccountTransfer?.Id,
            ApprovedBy = _approvals.Count > 0 ? string.Join(L.T("، "), _approvals.Distinct()) : null,
        };
        // البنود اللي لسه ما اتبعتش للمطبخ بتتطبع بون مع الحفظ
        var kitchenFresh = ShowKitchen && AppSettings.AutoKitchenPrint && !IsReturn
            ? Lines.Where(l => l.Kitchen && l.Qty > l.SentQty).Select(l => new OrderLine
            {
                Description = l.Description, Qty = l.Qty - l.SentQty, Notes = l.Notes, Unit = l.Unit,
            }).ToList()
            : new List<OrderLine>();
        // صنف محتاج للمطبخ ومش هيوصلها بون ولا طلب مفتوح — السبب الأرجح: القسم مش معلّم للمطبخ
        bool noKitchenTicket = ShowKitchen && AppSettings.AutoKitchenPrint && !IsReturn
            && kitchenFresh.Count == 0 && Lines.Any(l => l.Product is not null && l.SentQty == 0)
            && !Lines.Any(l => l.Kitchen);

        Invoice? invoice = null;
        // The shift check and the save run under one guard, so a failed shift check keeps the cart
        // as it is.
        if (!Guard.Run(() => { Shifts.GuardSale(); invoice = SalesService.CreateInvoice(request); }))
            return;                                         // الفاتورة لسه شغالة هنا (ما اتمسحتش) — الكاشير يعدّل أو يعيد المحاولة
        if (invoice is null) return;
        AppSettings.PrintAfterSave = PrintAfterSave;
        if (kitchenFresh.Count > 0 && !IsReturn)
            Guard.Run(() => PrintService.PrintKitchen(
                new OpenOrder { Number = 0, TableName = request.TableName, OrderType = request.OrderType, Notes = Notes },
                kitchenFresh, reprint: false));
        // The invoice is reloaded by id for printing.
        if (PrintAfterSave) Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(invoice.Id)!));

        // Captured before ResetAll sets Tendered to zero, which recomputes Change.
        var change = Change;
        StatusMessage = L.F("✔ تم حفظ {0} {1} — {2:N2} {3}", invoice.TypeName, invoice.Number, invoice.NetTotal, Currency)
            + (change > 0 ? L.F(" — الباقي للعميل {0:N2}", change) : "")
            + (noKitchenTicket ? L.T(" — مفيش أصناف للمطبخ: علّم الأقسام «للمطبخ» من الأصناف ← الأقسام، أو فعّل «بون المطبخ لكل الأصناف» من الإعدادات") : "");

        var keepReturn = IsReturn;
        ResetAll();
        // After a return the screen goes back to sale mode if the user can sell.
        if (keepReturn && CanSell) IsReturn = false;
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage()); // عشان الرصيد يتحدث
        LoadTiles(); // عشان التيلات تتحدث مع العداد اللي جديد
    }

    // ---------------------------------------------------------------------------
    // تغييرات الخصائص
    // ---------------------------------------------------------------------------

    partial void OnSearchChanged(string value)
    {
        // An empty box clears the results and restores the category tiles.
        if (string.IsNullOrWhiteSpace(value))
        {
            SearchResults.Clear();
            if (ShowGrid) LoadTiles();
            return;
        }
        var text = value.Trim();
        // Single characters do not search.
        if (text.Length < 2) return;
        // Six or more digits are treated as a barcode, so the search waits for Enter and Scan.
        if (text.All(char.IsDigit) && text.Length >= 6) { SearchResults.Clear(); return; }   // باركود: يستنى الإنتر
        // Up to 40 matches fill the result list and, when the grid is shown, the tiles as well.
        var found = InventoryService.Search(new ProductFilter { Search = value, Take = 40 });
        SearchResults.Clear();
        foreach (var p in found) SearchResults.Add(p);
        if (ShowGrid) FillTiles(found);
    }

    partial void OnSelectedCategoryChanged(CategoryChip? value) => LoadTiles();

    /// <summary>
    /// The computed mode texts are raised here, and the totals rebuilt, because service and
    /// delivery depend on the mode.
    /// </summary>
    partial void OnIsReturnChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAddress));
        OnPropertyChanged(nameof(ModeTitle));
        OnPropertyChanged(nameof(SaveText));
        OnPropertyChanged(nameof(IsSale));
        Recalculate();
    }

    partial void OnOrderTypeChanged(Option<OrderType>? value)
    {
        OnPropertyChanged(nameof(IsDelivery));
        OnPropertyChanged(nameof(IsDineIn));
        OnPropertyChanged(nameof(ShowAddress));
        // Leaving dine-in drops the table, which also updates the title.
        if (!IsDineIn) Table = null;
        Recalculate();
    }

    partial void OnTableChanged(DiningTable? value) => UpdateTitle();

    /// <summary>
    /// Any phone edit forgets the identified customer and price list, including edits made by
    /// ResetAll and LoadReturnInvoice.
    /// </summary>
    partial void OnCustomerPhoneChanged(string value)
    {
        _customerId = null;
        LoadAddresses(null);
        CustomerInfo = "";
        ApplyPricer(null);
    }

    /// <summary>
    /// Each input that feeds the preview recalculates the totals.
    /// </summary>
    partial void OnCouponChanged(string value) => Recalculate();
    partial void OnRedeemPointsChanged(string value) => Recalculate();
    partial void OnInvoiceDiscountChanged(decimal value) => Recalculate();
    partial void OnDeliveryFeeChanged(decimal value) => Recalculate();
    partial void OnItemsCountChanged(decimal value) => OnPropertyChanged(nameof(ItemsLabel));
    /// <summary>
    /// Payment fields recompute only the balance and change, never the totals.
    /// </summary>
    partial void OnPaidCashChanged(decimal value) => UpdateRemaining();
    partial void OnPaidCardChanged(decimal value) => UpdateRemaining();
    partial void OnPaidTransferChanged(decimal value) => UpdateRemaining();
    partial void OnPaidTamaraChanged(decimal value) => UpdateRemaining();
    partial void OnPaidTabbyChanged(decimal value) => UpdateRemaining();
    partial void OnTenderedChanged(decimal value) => UpdateRemaining();
}
