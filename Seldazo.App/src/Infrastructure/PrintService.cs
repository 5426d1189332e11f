/*
 * Builds WPF FlowDocuments for printing and sends them to a printer. The documents are sales and
 * purchase invoices (as thermal receipts or A4 pages), kitchen tickets, provisional order checks,
 * repair receipts, A5 prescriptions and optical job cards, rent contracts, instalment schedules
 * and report tables. Every builder sizes its page in millimetres through Mm. It assembles blocks
 * from the shared helpers P, Cell, Plain, NewTable, Row, Dashed, Band and TwoColumns, using the
 * static brushes for colour. Build* methods only return the document, while Print* methods build
 * it and pass it to Print, or print to a chosen queue directly. Print shows the dialog when
 * required, fixes the page size, and wraps the paginator in FitWidth so content wider than the
 * printable area is scaled down. Invoice tax data is read through Tax, which turns any failure
 * into "no tax document" so printing still goes ahead.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Seldazo.Core.Entities;
using Seldazo.Core.EInvoice;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// طباعة الفواتير والإيصالات والمستندات — كل طباعة بتبني FlowDocument بمقاس
/// الورق المطلوب وبعدين بتبعته للطابعة.
/// </summary>
public static class PrintService
{
    /// <summary>
    /// Device-independent pixels per millimetre: WPF lays out at 96 units per inch and an inch is
    /// 25.4 mm, so this is about 3.78. For example, 80 mm paper becomes 80 × 3.78 ≈ 302.4 units,
    /// and 210 mm (A4 width) becomes about 793.7.
    /// </summary>
    private const double Mm = 96.0 / 25.4;

    /// <summary>
    /// Set as the FontFamily of every document made by NewDocument, so all text inherits it unless
    /// a block overrides it.
    /// </summary>
    private static readonly FontFamily Font = new("Segoe UI");
    /// <summary>
    /// Black brush used for main text, table rules and the inverted title bands, where it serves as
    /// the background behind white text.
    /// </summary>
    private static readonly Brush Ink = Brushes.Black;
    /// <summary>
    /// Grey brush used for secondary text such as field labels, notes and small print, so values
    /// stand out against their labels.
    /// </summary>
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(85, 85, 85));
    /// <summary>
    /// Dark background for the A4 item table header and the A4 grand-total row, both drawn with
    /// white text.
    /// </summary>
    private static readonly Brush HeadBg = new SolidColorBrush(Color.FromRgb(19, 32, 43));
    /// <summary>
    /// Light fill applied to every even-numbered row of the A4 item table to give alternating row
    /// shading.
    /// </summary>
    private static readonly Brush Zebra = new SolidColorBrush(Color.FromRgb(241, 244, 246));
    /// <summary>
    /// Colour used for the A4 invoice title and horizontal rules, the prescription mark and bar,
    /// and the section headings of the rent contract.
    /// </summary>
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(15, 138, 126));

    // ==================== باركود (Code128) زي التسعير ====================

    /// <summary>باركود Code128 كصورة متجهة للطباعة الحرارية.</summary>
    public static DrawingImage BarcodeImage(string text, double height = 40)
    {
        // Encode returns a list of element widths in module units. The drawing treats them as
        // alternating bar and space, starting with a bar.
        var patterns = Seldazo.Core.Pricing.Code128.Encode(text);
        var geo = new GeometryGroup();
        // Drawing starts at x = 10, which leaves a 10-unit white margin before the first bar. The
        // background drawn later adds another 10 after the last element, giving a blank zone on
        // both sides.
        double x = 10;
        for (int i = 0; i < patterns.Count; i++)
        {
            // Even indexes are bars and become black rectangles, while odd indexes are gaps. Only
            // x moves forward for gaps, so each bar starts where the previous element ended.
            if (i % 2 == 0)
                geo.Children.Add(new RectangleGeometry(new Rect(x, 0, patterns[i], height)));
            // After the loop x is the left margin plus the total width of all elements. For
            // example, widths summing to 90 leave x = 100.
            x += patterns[i];
        }
        var dg = new DrawingGroup();
        // The white rectangle is added first so that it sits under the bars. It also fixes the
        // image bounds to the full width x + 10, including both margins.
        dg.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, x + 10, height))));
        // All bars share one GeometryGroup, so they are drawn with the single black brush in one
        // GeometryDrawing.
        dg.Children.Add(new GeometryDrawing(Brushes.Black, null, geo));
        var img = new DrawingImage(dg);
        // Freezing makes the DrawingImage read-only, which lets WPF share it and render it without
        // tracking changes.
        img.Freeze();
        return img;
    }

    // ==================== اللوجو على الفاتورة ====================

    /// <summary>بلوك اللوجو لو مفعّل وملف الصورة موجود، وإلا null.</summary>
    private static BlockUIContainer? LogoBlock(double maxWidth, double maxHeight,
        HorizontalAlignment align = HorizontalAlignment.Center)
    {
        // Returns null when the logo setting is off or the file is missing. Callers then add
        // nothing, so the header starts with the shop name.
        if (!AppSettings.ReceiptLogo || !File.Exists(AppSettings.LogoPath)) return null;
        try
        {
            var src = new System.Windows.Media.Imaging.BitmapImage();
            src.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not kept open
            // afterwards and can be replaced while the application runs.
            src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // IgnoreImageCache makes WPF read the file again instead of reusing a cached bitmap
            // for the same URI, so a logo replaced at the same path is picked up.
            src.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            src.UriSource = new Uri(AppSettings.LogoPath);
            src.EndInit();
            // Frozen so the bitmap can be shared by the Image without change tracking.
            src.Freeze();
            var img = new Image
            {
                Source = src,
                MaxWidth = maxWidth,
                MaxHeight = maxHeight,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = align,
            };
            // The logo is usually shrunk to fit MaxWidth/MaxHeight with Uniform stretch, and
            // high-quality scaling keeps the reduced image smooth.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // The 3-unit bottom margin separates the logo from the shop name that follows it in
            // every layout.
            return new BlockUIContainer(img) { Margin = new Thickness(0, 0, 0, 3) };
        }
        catch (Exception ex)
        {
            // Any load or decode failure is logged and reported as "no logo", so the document
            // still prints.
            Guard.Log(ex);
            return null;
        }
    }

    // ==================== QR ====================

    /// <summary>بلوك QR (صورة PNG) بالحجم المطلوب.</summary>
    private static BlockUIContainer QrBlock(string text, double size)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        // Medium error correction. The generator and data objects are disposed when the method
        // returns, after the PNG bytes have been produced.
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Eight pixels per module, with the quiet border included in the PNG, so no extra margin
        // is needed around the image.
        var png = new QRCoder.PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
        var src = new System.Windows.Media.Imaging.BitmapImage();
        src.BeginInit();
        // With OnLoad the PNG is decoded from the memory stream during EndInit, so the bitmap
        // keeps its pixels after the method returns.
        src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        src.StreamSource = new MemoryStream(png);
        src.EndInit();
        src.Freeze();
        var img = new Image
        {
            Source = src,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Nearest-neighbour scaling keeps the square modules crisp when the PNG is resized to the
        // requested size, instead of blurring their edges.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        // The block is centred through the Image alignment. The top and bottom margins separate it
        // from the footer text above and the barcode below.
        return new BlockUIContainer(img)
        {
            Margin = new Thickness(0, 4, 0, 2),
        };
    }

    /// <summary>مستندات الضريبة المرتبطة بالفاتورة (للطباعة) — لو القراءة فشلت الطباعة بتكمل من غيرها.</summary>
    private static (TaxDoc? main, TaxDoc? credit) Tax(Invoice inv)
    {
        // Reads the main tax document and the credit note for the invoice.
        try
        {
            // Only sale-side invoices are looked up. Purchases get (null, null) without any query,
            // so their titles, numbers and QR fall back to the internal data.
            return inv.IsSaleSide ? EInvoiceService.MainDocs(inv.Id) : (null, null);
        }
        catch
        {
            // Any failure in the e-invoice lookup is swallowed, and the invoice prints as if it
            // had no tax documents.
            return (null, null);
        }
    }

    /// <summary>الرقم المطبوع: الرقم الضريبي لو مختلف عن الرقم الداخلي.</summary>
    private static string PrintNumber(Invoice inv, TaxDoc? doc) =>
        doc != null && doc.Number != inv.Number ? doc.Number : inv.Number;

    /// <summary>بلوك الباركود مع الرقم تحته — بيقرأه الكاشير بالسكانر.</summary>
    private static BlockUIContainer BarcodeBlock(string text, double width, double height)
    {
        // Stretch.Fill forces the barcode into exactly the given width and height whatever its
        // length, so a longer number gets thinner bars.
        var img = new Image
        {
            Source = BarcodeImage(text),
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
        };
        // Aliased edges avoid grey anti-aliased bar borders that would blur the bar widths.
        RenderOptions.SetEdgeMode(img, EdgeMode.Aliased);   // حواف حادّة — مهم للقراءة
        // The stack is kept left to right even when the document flows right to left, so the
        // digits under the bars keep their order.
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
        };
        stack.Children.Add(img);
        // The same text is printed under the bars in small type, so it can be read when scanning
        // is not possible.
        stack.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        return new BlockUIContainer(stack);
    }

    // ==================== عناصر المستند ====================

    private static FlowDocument NewDocument(double pageWidth, double padding, double fontSize) => new()
    {
        FlowDirection = Loc.Flow,
        FontFamily = Font,
        FontSize = fontSize,
        PageWidth = pageWidth,
        ColumnWidth = pageWidth,
        PagePadding = new Thickness(padding),
        TextAlignment = TextAlignment.Left,
    };

    /// <summary>
    /// Builds a single-run paragraph. A size of 0 keeps the size inherited from the document, and
    /// bottom sets only the bottom margin, which defaults to 2.
    /// </summary>
    private static Paragraph P(string text, double size = 0, bool bold = false,
        TextAlignment align = TextAlignment.Left, double bottom = 2)
    {
        var p = new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 0, 0, bottom),
            TextAlignment = align,
        };
        // Size and weight are set only when asked for, so inherited values are not overridden by
        // defaults.
        if (size > 0) p.FontSize = size;
        if (bold) p.FontWeight = FontWeights.Bold;
        return p;
    }

    /// <summary>خلية جدول بحد سفلي خفيف.</summary>
    private static TableCell Cell(string text, bool bold = false, TextAlignment align = TextAlignment.Left, Brush? bg = null)
    {
        // Table cell used by TwoColumns, the rent contract and instalment signatures, the
        // instalment table and the report table. The paragraph margin is zeroed so the cell
        // padding alone sets the spacing.
        var cell = new TableCell(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            TextAlignment = align,
        })
        {
            // A 3×2 padding and a thin grey bottom border give each row a light rule. Callers that
            // want a different line set BorderThickness again afterwards.
            Padding = new Thickness(3, 2, 3, 2),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, 0.5),
        };
        if (bold) cell.FontWeight = FontWeights.Bold;
        if (bg != null) cell.Background = bg;
        return cell;
    }

    /// <summary>جدول اسم/قيمة.</summary>
    private static Table TwoColumns(IEnumerable<(string Label, string Value, bool Bold)> rows)
    {
        // No cell spacing, so the bottom borders of adjacent cells join into a continuous rule.
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 4) };
        // Label column 1.3 star against value column 1 star, so labels take 1.3 / 2.3 ≈ 57% of the
        // width and values about 43%.
        t.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var g = new TableRowGroup();
        // The Bold flag of each tuple applies to both cells of its row, so a highlighted item is
        // bold as a whole.
        foreach (var (label, value, bold) in rows)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(label, bold));
            // Values are right-aligned so numbers line up in the second column.
            row.Cells.Add(Cell(value, bold, TextAlignment.Right));
            g.Rows.Add(row);
        }
        t.RowGroups.Add(g);
        return t;
    }

    /// <summary>لو true الطباعة (ومعاينة الـWYSIWYG) مش بيفتحوا حوار الطباعة
    /// ولا بيطبعوا فعلاً — للاختبار الآلي.</summary>
    internal static bool Suppress { get; set; }

    /// <summary>بيطبع مستند؛ لو المستند مسموح له بالطباعة المباشرة والإعداد مفعّل
    /// بيطبع من غير حوار. fullPage: المستند بياخد مساحة الطباعة كاملة.</summary>
    private static void Print(FlowDocument doc, string description, bool allowDirect,
                              bool fullPage)
    {
        // Returns before any dialog or printer access, so automated runs never block on UI. The
        // document has already been built by the caller.
        if (Suppress) return; // اختبار آلي: لا حوار ولا طبع حقيقي
        // The dialog is created even when it is not shown. Its queue and printable area then come
        // from the default printer, and the sizing below uses those values.
        var dlg = new PrintDialog();
        // الطباعة المباشرة من غير حوار لما المستند يسمح والإعداد مفعّل
        if (!allowDirect || !AppSettings.PrintDirect)
            if (dlg.ShowDialog() != true) return;

        // For full-page documents, page width, height and column width all take the printable
        // area, so the content fills the paper. ColumnWidth must match, or the document could be
        // laid out in several narrower columns. Otherwise only documents with no height (receipts)
        // get one: the printable height, but at least 120 mm (≈ 453.5 units). A5 documents that
        // set 210 mm keep their own height.
        if (fullPage)
        {
            doc.PageWidth = dlg.PrintableAreaWidth;
            doc.PageHeight = dlg.PrintableAreaHeight;
            doc.ColumnWidth = dlg.PrintableAreaWidth;
        }
        else if (double.IsNaN(doc.PageHeight))
            // مستند بطول المحتوى (إيصالات) — أقل ارتفاع للصفحة ١٢٠مم
            doc.PageHeight = Math.Max(dlg.PrintableAreaHeight, 120 * Mm);

        // The paginator must be told the page size explicitly. It is set from the width and height
        // just decided, so pages break at those dimensions.
        var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        // This happens before FitWidth, so the inner paginator lays out at full document width.
        // The scaled wrapper then only shrinks the finished pages.
        paginator.PageSize = new Size(doc.PageWidth, doc.PageHeight);
        // لو مساحة الطباعة الفعلية أصغر من عرض المستند نصغّر المستند
        // عشان الـclipping ما يقطعش الجدول.
        dlg.PrintDocument(FitWidth(paginator, doc.PageWidth, dlg.PrintableAreaWidth, fullPage), description);
    }

    /// <summary>DocumentPaginator يصغّر عرض المستند لمساحة الطباعة الفعلية
    /// لو المستند أعرض منها. مافيش تصغير لو fullPage أو المقاسات مش معروفة
    /// أو الفرق أقل من بكسل.</summary>
    internal static DocumentPaginator FitWidth(DocumentPaginator paginator, double docWidth,
                                              double printableWidth, bool fullPage = false)
    {
        // Leaves the paginator unchanged for full-page documents, when either width is unknown
        // (zero or negative), or when the printable width is within one unit of the document
        // width. For example, a 302.4-unit receipt on a printer reporting 302.0 is not scaled,
        // because 302.0 ≥ 301.4.
        if (fullPage || printableWidth <= 0 || docWidth <= 0 || printableWidth >= docWidth - 1) return paginator;
        // The scale is printable width / document width. For example, an 80 mm receipt (302.4) on
        // a 72 mm printable area (≈ 272.1) gives ≈ 0.90, so everything shrinks by a tenth instead
        // of being clipped.
        return new ScaledPaginator(paginator, printableWidth / docWidth);
    }

    /// <summary>
    /// Wraps another paginator and shrinks every page it returns by one uniform factor, which keeps
    /// proportions and text aspect intact.
    /// </summary>
    private sealed class ScaledPaginator(DocumentPaginator inner, double scale) : DocumentPaginator
    {
        private readonly DocumentPaginator _inner = inner;
        private readonly double _scale = scale;

        /// <summary>
        /// Pages are produced on demand by the inner paginator, and then each one is wrapped as it
        /// is requested.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var page = _inner.GetPage(pageNumber);
            // The scale transform sits on a container, so the original page visual is not changed.
            // The same factor is used on both axes.
            var wrapper = new ContainerVisual
            {
                Transform = new ScaleTransform(_scale, _scale),
            };
            wrapper.Children.Add(page.Visual);
            // The reported size shrinks with the content. For example, at 0.9 a 302.4 × 453.5 page
            // becomes about 272.2 × 408.2.
            var newSize = new Size(page.Size.Width * _scale, page.Size.Height * _scale);
            // Bleed box and content box are both set to the full scaled page, so nothing outside
            // the scaled area is reserved.
            return new DocumentPage(wrapper, newSize, new Rect(newSize), new Rect(newSize));
        }

        /// <summary>
        /// Page count and validity come straight from the inner paginator, because scaling does not
        /// change how many pages there are.
        /// </summary>
        public override bool IsPageCountValid => _inner.IsPageCountValid;
        public override int PageCount => _inner.PageCount;
        public override Size PageSize
        {
            // The size read from the wrapper is the inner size multiplied by the scale, matching
            // the pages GetPage returns.
            get => new(_inner.PageSize.Width * _scale, _inner.PageSize.Height * _scale);
            // Setting a size divides by the scale first, so the inner paginator keeps laying out
            // at unscaled width. For example, setting 272 wide at scale 0.9 gives the inner
            // paginator ≈ 302.2.
            set => _inner.PageSize = new Size(value.Width / _scale, value.Height / _scale);
        }
        public override IDocumentPaginatorSource? Source => _inner.Source;
    }

    /// <summary>خلية بدون هوامش داخلية — للعرض الصحيح في فواتير الإيصال.</summary>
    private static TableCell Plain(string text, double size = 0, bool bold = false,
        TextAlignment align = TextAlignment.Left, Brush? fg = null, Brush? bg = null,
        Thickness? padding = null, Thickness? border = null, int span = 1)
    {
        // Receipt and A4 table cell. The paragraph margin is zero and size 0 keeps the inherited
        // font size.
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0), TextAlignment = align };
        if (size > 0) paragraph.FontSize = size;
        // Default padding is 2 horizontally and 1.5 vertically, with no border. The border brush
        // is always black, so any border passed in draws a black rule. span sets ColumnSpan for
        // rows that must cover several columns.
        var cell = new TableCell(paragraph)
        {
            Padding = padding ?? new Thickness(2, 1.5, 2, 1.5),
            BorderBrush = Ink,
            BorderThickness = border ?? new Thickness(0),
            ColumnSpan = span,
        };
        // Weight, foreground and background are applied only when given, so cells otherwise
        // inherit from the table and document.
        if (bold) cell.FontWeight = FontWeights.Bold;
        if (fg != null) cell.Foreground = fg;
        if (bg != null) cell.Background = bg;
        return cell;
    }

    /// <summary>جدول بأعمدة نسبية بدون هوامش خلايا.</summary>
    private static Table NewTable(params double[] stars)
    {
        // Tables made here have no spacing or margin and exactly one row group. Row relies on that
        // group, so tables filled through Row must come from this method.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        // Each argument becomes a star-sized column. For example, NewTable(1, 1.6) splits the
        // width about 38% / 62%, and NewTable(1.2, 1.2) splits it evenly.
        foreach (var s in stars) table.Columns.Add(new TableColumn { Width = new GridLength(s, GridUnitType.Star) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    /// <summary>
    /// Appends the cells in the given order as one row of the table's first row group and returns
    /// the row for further styling.
    /// </summary>
    private static TableRow Row(Table t, params TableCell[] cells)
    {
        var row = new TableRow();
        foreach (var c in cells) row.Cells.Add(c);
        // Rows always go to RowGroups[0]. A table with no row group would fail here, which is why
        // the signature and report tables build their own groups instead.
        t.RowGroups[0].Rows.Add(row);
        return row;
    }

    /// <summary>خط فاصل متقطع بعرض المحتوى.</summary>
    private static BlockUIContainer Dashed(double width, double top = 4, double bottom = 4)
    {
        // A fixed-length line, not a stretching border. Callers pass the content width (page width
        // minus both paddings) so it runs edge to edge.
        var line = new System.Windows.Shapes.Line
        {
            X1 = 0,
            X2 = width,
            Stroke = Ink,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            SnapsToDevicePixels = true,
        };
        // top and bottom set the spacing above and below the rule, 4 each by default.
        return new BlockUIContainer(line) { Margin = new Thickness(0, top, 0, bottom) };
    }

    /// <summary>شريط العنوان المميّز.</summary>
    private static Paragraph Band(string text, double size, Brush bg, Brush fg, double bottom = 6) => new(new Run(text))
    {
        FontSize = size,
        FontWeight = FontWeights.Bold,
        TextAlignment = TextAlignment.Center,
        Background = bg,
        Foreground = fg,
        Padding = new Thickness(4, 3, 4, 4),
        Margin = new Thickness(0, 2, 0, bottom),
    };

    // ==================== فاتورة ====================

    /// <summary>طباعة الفاتورة بالمقاس المحدد في الإعدادات؛ فواتير الشراء ومرتجعها
    /// بتاخد الصفحة كاملة إلا على ورق 58مم.</summary>
    public static void PrintInvoice(Invoice inv)
    {
        // The document is built before the paper decision and uses the paper setting from
        // BuildInvoice, not the a4 flag below.
        var doc = BuildInvoice(inv);
        var desc = L.T("فاتورة ") + inv.Number;
        // Full-page printing is chosen when the setting is A4, or for purchases and purchase
        // returns on any paper except 58mm. On 80mm paper a purchase invoice keeps the receipt
        // layout, but Print then stretches the page and column width to the printable area.
        var a4 = AppSettings.ReceiptPaper == "A4"
                 || (inv.Type is InvoiceType.Purchase or InvoiceType.PurchaseReturn
                     && AppSettings.ReceiptPaper != "58mm");
        // Invoices are allowed to print directly, so with the direct-print setting on, no dialog
        // appears.
        Print(doc, desc, allowDirect: true, fullPage: a4);
    }

    /// <summary>الفاتورة كمستند قابل للطباعة — بالمقاس اللي اختاره (ورق طابعة
    /// 58/80مم = إيصال؛ A4 = فاتورة رسمية). بيتبني حياً كل مرة.</summary>
    public static FlowDocument BuildInvoice(Invoice inv, string? paper = null)
    {
        // An explicit paper argument wins over the setting. Any value other than "A4" or "58mm",
        // including a missing setting, produces an 80 mm receipt.
        var size = paper ?? AppSettings.ReceiptPaper;
        if (size == "A4") return BuildA4(inv);
        return BuildReceipt(inv, size == "58mm" ? 58 : 80);
    }

    /// <summary>عنوان الفاتورة: النوع + الوضع الضريبي الحالي (إن وُجد).</summary>
    private static string InvoiceTitle(Invoice inv)
    {
        // Queries the tax documents again. Both receipt and A4 layouts also call Tax themselves,
        // so each invoice print reads them more than once.
        var (main, credit) = Tax(inv);
        string title;
        // Sale returns are titled first, by whether a credit note exists. Other invoices with a
        // main tax document are titled by the DocType prefix, checked in order: "simplified", then
        // "receipt", with anything else getting the plain tax-invoice title.
        if (inv.Type == InvoiceType.SaleReturn)
            title = credit != null ? L.T("إشعار دائن (مرتجع)") : L.T("مرتجع مبيعات");
        else if (main != null)
            title = main.DocType.StartsWith("simplified") ? L.T("فاتورة ضريبية مبسطة")
                  : main.DocType.StartsWith("receipt") ? L.T("إيصال إلكتروني")
                  : L.T("فاتورة ضريبية");
        else
            title = inv.Type switch
            {
                InvoiceType.Sale => L.T("فاتورة بيع"),
                InvoiceType.Purchase => L.T("فاتورة شراء"),
                _ => L.T("مرتجع مشتريات"),
            };
        // A voided invoice keeps its normal title with a suffix appended, so the document type
        // stays visible.
        return inv.Status == InvoiceStatus.Voided ? title + L.T(" (ملغاة)") : title;
    }

    /// <summary>بنود الإجمالي (الإجمالي قبل الخصم / الخصم / الرسوم): عنوان → قيمة.</summary>
    private static List<(string Label, string Value, bool Bold)> TotalLines(Invoice inv)
    {
        var lines = new List<(string, string, bool)>();
        // Only product and custom lines make up the goods subtotal. Service-charge and delivery
        // lines are listed as fees below.
        var items = inv.Lines.Where(l => l.Kind is LineKind.Product or LineKind.Custom).ToList();
        // The pre-discount subtotal sums the Gross of product and custom lines only; service
        // charge and delivery lines are listed separately after it.
        if (inv.DiscountTotal > 0)
        {
            // The subtotal and the discount row appear only when there is a discount. For example,
            // item gross 200 and discount 20 print 200 and -20.
            lines.Add((L.T("الإجمالي قبل الخصم"),
                       Num.Money(items.Sum(l => l.Gross)), false));
            lines.Add((L.T("الخصم"), "-" + Num.Money(inv.DiscountTotal), false));
        }
        // Each fee line is listed under its own description with its LineTotal, after the discount
        // rows.
        foreach (var fee in inv.Lines.Where(l => l.Kind is LineKind.ServiceCharge or LineKind.Delivery))
            lines.Add((fee.Description, Num.Money(fee.LineTotal), false));
        // ضريبة VAT بشكل صريح؛ الفاتورة اللي ما عليهاش ضريبة مالهاش سطر.
        if (inv.TaxTotal > 0)
        {
            // The pre-tax amount is derived, not stored. For example, NetTotal 115 with TaxTotal
            // 15 prints 100.
            lines.Add((L.T("الإجمالي قبل الضريبة"), Num.Money(inv.NetTotal - inv.TaxTotal), false));
            // The tax label switches to the inclusive wording only when prices include tax and the
            // invoice is sale-side. Purchases always use the plain label.
            lines.Add(((AppSettings.PricesIncludeTax && inv.IsSaleSide)
                ? L.T("الضريبة (شاملة)") : L.T("الضريبة"), Num.Money(inv.TaxTotal), false));
        }
        // The list can be empty (no discount, no fees, no tax). The receipt then omits its totals
        // table, while A4 shows only the grand-total row.
        return lines;
    }

    /// <summary>التاريخ + الوقت على الفاتورة (LTR أرقام).</summary>
    private static string Stamp(DateTime d)
        => "\u200E" + d.ToString("yyyy/MM/dd  HH:mm");

    /// <summary>عنوان الإجمالي (مستحق / مطلوب).</summary>
    private static string GrandLabel(Invoice inv)
        => inv.MoneyIn ? L.T("الإجمالي المطلوب") : L.T("الإجمالي المستحق");

    /// <summary>بنود الدفع بالتفصيل: طريقة → مبلغ (متبقي آجل / خُصم من الحساب إن وُجد).</summary>
    private static List<(string Label, string Value)> PaymentLines(Invoice inv)
    {
        // Amounts are printed as absolute values, so negative payments on returns still show
        // positive.
        var list = new List<(string Label, string Value)>();
        // Each payment method appears only when its amount is non-zero, in a fixed order: cash,
        // card, transfer, then the two instalment methods.
        if (inv.PaidCash != 0) list.Add((L.T("نقدي"), Num.Money(Math.Abs(inv.PaidCash))));
        if (inv.PaidCard != 0) list.Add((L.T("فيزا"), Num.Money(Math.Abs(inv.PaidCard))));
        if (inv.PaidTransfer != 0) list.Add((L.T("تحويل/محفظة"), Num.Money(Math.Abs(inv.PaidTransfer))));
        if (inv.PaidTamara != 0) list.Add((L.T("تمارا (تقسيط)"), Num.Money(Math.Abs(inv.PaidTamara))));
        if (inv.PaidTabby != 0) list.Add((L.T("تابي (تقسيط)"), Num.Money(Math.Abs(inv.PaidTabby))));
        // A positive credit amount is the balance left on account. A negative one is money taken
        // from the customer's balance, printed as its positive value.
        if (inv.CreditAmount > 0) list.Add((L.T("المتبقي (آجل)"), Num.Money(inv.CreditAmount)));
        if (inv.CreditAmount < 0) list.Add((L.T("خُصم من الحساب"), Num.Money(-inv.CreditAmount)));
        // الكاش المستلم والباقي (بيع فقط)
        if (inv.Tendered > 0 && inv.Tendered > Math.Abs(inv.PaidCash)
            && inv.Type == InvoiceType.Sale)
        {
            // Tendered cash and change appear only on sales where more was handed over than the
            // cash paid. Change is Tendered − |PaidCash|; for example, 100 tendered for 85 in cash
            // prints 15.
            list.Add((L.T("المبلغ المستلم"), Num.Money(inv.Tendered)));
            list.Add((L.T("الباقي للعميل"), Num.Money(inv.Tendered - Math.Abs(inv.PaidCash))));
        }
        return list;
    }

    /// <summary>كمية السطر + الوحدة.</summary>
    private static string QtyText(InvoiceLine l) =>
        Units.Qty(l.Qty) + (string.IsNullOrEmpty(l.Unit) ? "" : " " + l.Unit);

    // ====================================================================
    // 1) فاتورة ريسيت (ورق حراري)
    // ====================================================================

    private static FlowDocument BuildReceipt(Invoice inv, double paperMm)
    {
        // Content width is the paper width minus padding on both sides. For 80 mm: 302.4 − 2 ×
        // 11.34 ≈ 279.7 units, and for 58 mm: 219.2 − 2 × 7.56 ≈ 204.1.
        var pageWidth = paperMm * Mm;
        // Only 58 mm paper counts as narrow (below 70). Narrow selects smaller padding, fonts,
        // logo and QR throughout the receipt.
        var narrow = paperMm < 70;
        var padding = (narrow ? 2 : 3) * Mm;
        var content = pageWidth - 2 * padding;
        // The document has no page height. Print gives it one later, based on the printer and a
        // 120 mm minimum.
        var doc = NewDocument(pageWidth, padding, narrow ? 9.5 : 10.5);
        var cur = AppSettings.Currency;

        // The logo may use at most 70% of the content width and 16 or 22 mm of height, depending
        // on paper.
        var logo = LogoBlock(content * 0.7, (narrow ? 16 : 22) * Mm);
        if (logo != null) doc.Blocks.Add(logo);
        // The shop name is always printed, bold and centred, with a 1-unit gap below.
        doc.Blocks.Add(P(AppSettings.ShopName, narrow ? 17 : 21, true, TextAlignment.Center, 1));
        // Phone, address and tax registration number each print only when set, in that order under
        // the shop name.
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopPhone))
            doc.Blocks.Add(new Paragraph(new Run("☎ " + AppSettings.ShopPhone))
            {
                FontSize = narrow ? 11.5 : 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = Ink,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 1),
            });
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopAddress))
            doc.Blocks.Add(new Paragraph(new Run(AppSettings.ShopAddress))
            {
                FontSize = narrow ? 9.5 : 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ink,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0),
            });
        if (!string.IsNullOrWhiteSpace(AppSettings.TaxNumber))
            doc.Blocks.Add(new Paragraph(new Run(L.T("رقم التسجيل الضريبي: ") + AppSettings.TaxNumber))
            {
                FontSize = 9,
                Foreground = Soft,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0),
            });
        // The document title is drawn as an inverted band: white text on black.
        doc.Blocks.Add(Band(InvoiceTitle(inv), narrow ? 11.5 : 13, Ink, Brushes.White, 4));

        // بيانات العميل/التوصيل في بوكس بارز
        var deliveryBox = inv.IsSaleSide && (inv.OrderType == OrderType.Delivery
                                             || !string.IsNullOrWhiteSpace(inv.DeliveryAddress)
                                             || !string.IsNullOrWhiteSpace(inv.CustomerPhone));
        // The customer box appears only for sale-side invoices that are delivery orders or carry a
        // delivery address or customer phone. When it is shown, the name and phone move into the
        // box and are left out of the info table below.
        if (deliveryBox)
        {
            // The box is a Section with a 1.5-unit black border, so its blocks print framed
            // together.
            var box = new Section
            {
                BorderBrush = Ink,
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(4, 3, 4, 3),
                Margin = new Thickness(0, 2, 0, 5),
            };
            if (inv.OrderType == OrderType.Delivery)
                box.Blocks.Add(new Paragraph(new Run("— " + L.T("توصيل") + " —"))
                {
                    FontSize = narrow ? 10 : 11,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 1),
                });
            // The party name is shown only when a customer is linked or a name was typed, so
            // anonymous delivery orders show only phone and address.
            if (inv.CustomerId.HasValue || !string.IsNullOrEmpty(inv.CustomerName))
                box.Blocks.Add(new Paragraph(new Run(inv.DisplayParty))
                {
                    FontSize = narrow ? 12 : 13.5,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0),
                });
            // The phone is the largest text on the receipt and is forced left to right, so digits
            // and separators keep their order in right-to-left documents.
            if (!string.IsNullOrWhiteSpace(inv.CustomerPhone))
                box.Blocks.Add(new Paragraph(new Run("☎ " + inv.CustomerPhone))
                {
                    FontSize = narrow ? 15 : 18,
                    FontWeight = FontWeights.Black,
                    TextAlignment = TextAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight,
                    Margin = new Thickness(0),
                });
            if (!string.IsNullOrWhiteSpace(inv.DeliveryAddress))
                box.Blocks.Add(new Paragraph(new Run(inv.DeliveryAddress))
                {
                    FontSize = narrow ? 10.5 : 12,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Left,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            // The box is added even when it has no content lines. The delivery heading alone can
            // fill it.
            doc.Blocks.Add(box);
        }

        // Label column 1 star, value column 1.6 star. Values are right-aligned.
        var info = NewTable(1, 1.6);
        // Local helper that adds one label/value row to the info table, with the label small and
        // grey.
        void Info(string label, string value, bool bold = false) =>
            Row(info, Plain(label, 9, fg: Soft), Plain(value, bold: bold, align: TextAlignment.Right));

        var (main, credit) = Tax(inv);
        // The printed number is the tax document number when it differs from the internal number.
        // Otherwise it is the internal number.
        Info(L.T("رقم الفاتورة"), PrintNumber(inv, main), true);
        // The internal number is added as a reference only when the printed number is a different
        // tax number.
        if (PrintNumber(inv, main) != inv.Number) Info(L.T("مرجع داخلي"), inv.Number);
        if (credit != null) Info(L.T("إشعار دائن"), credit.Number, true);
        // For returns, the invoice they refer to is listed by its number.
        if (inv.RefInvoiceNumber != null) Info(L.T("الفاتورة الأصلية"), inv.RefInvoiceNumber);
        // Date and time of creation, not of printing.
        Info(L.T("التاريخ"), Stamp(inv.CreatedAt));
        // Walk-in sales omit the order-type row.
        if (inv.OrderType != OrderType.Walkin)
            Info(L.T("نوع الطلب"), Display.Of(inv.OrderType) + (inv.TableName != null ? " — " + inv.TableName : ""), true);
        // The customer's tax ID is printed whenever present, regardless of the delivery box.
        if (!string.IsNullOrEmpty(inv.CustomerTaxId)) Info(L.T("الرقم الضريبي للعميل"), inv.CustomerTaxId);
        // The customer row is skipped when the delivery box already shows the name, and for
        // purchases.
        if (!deliveryBox && inv.IsSaleSide
            && (inv.CustomerId.HasValue || !string.IsNullOrEmpty(inv.CustomerName)))
            Info(L.T("العميل"), inv.DisplayParty);
        // Purchases show the supplier under its own label, using the same DisplayParty value.
        if (!inv.IsSaleSide) Info(L.T("المورد"), inv.DisplayParty);
        if (!deliveryBox && !string.IsNullOrEmpty(inv.CustomerPhone)) Info(L.T("الهاتف"), inv.CustomerPhone);
        // The user name is always the last info row.
        Info(L.T("الكاشير"), inv.UserName);
        doc.Blocks.Add(info);
        // A dashed rule separates the header from the items, spanning the content width.
        doc.Blocks.Add(Dashed(content));

        // ---- الأصناف: الاسم في سطر، والكمية/السعر/الإجمالي تحته ----
        var items = NewTable(1.2, 1.1, 1.3);
        // A 1-unit bottom border under each column heading.
        var headLine = new Thickness(0, 0, 0, 1);
        Row(items,
            Plain(L.T("الكمية"), 9, true, border: headLine),
            Plain(L.T("السعر"), 9, true, border: headLine),
            Plain(L.T("الإجمالي"), 9, true, TextAlignment.Right, border: headLine));
        // Each item takes up to three rows: the name spanning all three columns, an optional grey
        // notes row, then quantity, unit price and total under it. This keeps long names readable
        // on narrow paper. Fee lines are left out here and appear in the totals.
        foreach (var line in inv.Lines.Where(l => l.Kind is LineKind.Product or LineKind.Custom))
        {
            Row(items, Plain(line.Description, narrow ? 9.5 : 10.5, true,
                             padding: new Thickness(2, 3, 2, 0), span: 3));
            if (!string.IsNullOrEmpty(line.Notes))
                Row(items, Plain("  ↳ " + line.Notes, 8.5, fg: Soft,
                                 padding: new Thickness(2, 0, 2, 0), span: 3));
            var underline = new Thickness(0, 0, 0, 0.5);
            // The price cell shows any line discount in parentheses after the unit price. The
            // total cell is Gross − Discount; for example, gross 30 with discount 5 prints 25.
            Row(items,
                Plain(QtyText(line), border: underline),
                Plain(Num.Money(line.UnitPrice)
                      + (line.Discount > 0 ? "  (-" + Num.Money(line.Discount) + ")" : ""), border: underline),
                Plain(Num.Money(line.Gross - line.Discount), bold: true, align: TextAlignment.Right, border: underline));
        }
        doc.Blocks.Add(items);

        // The count adds up the quantities of product lines only, so custom lines are excluded.
        // Fractional quantities stay fractional: 2 + 1.5 shows 3.5.
        var count = inv.Lines.Where(l => l.Kind == LineKind.Product).Sum(l => l.Qty);
        doc.Blocks.Add(new Paragraph(new Run(L.F("عدد الأصناف: {0}", Units.Qty(count))))
        {
            FontSize = 9,
            Foreground = Soft,
            Margin = new Thickness(0, 3, 0, 0),
        });

        // Totals use grey labels and right-aligned values in a 1.4:1 split.
        var totals = NewTable(1.4, 1);
        foreach (var (label, value, bold) in TotalLines(inv))
            Row(totals, Plain(label, bold: bold, fg: Soft), Plain(value, bold: bold, align: TextAlignment.Right));
        totals.Margin = new Thickness(0, 4, 0, 2);
        // The totals table is added only when TotalLines produced at least one row, so a plain
        // receipt goes straight to the grand total.
        if (totals.RowGroups[0].Rows.Count > 0) doc.Blocks.Add(totals);

        // The grand total is an inverted black band: label on the left half, net total with
        // currency on the right half.
        var grand = NewTable(1.2, 1.2);
        var grandPad = new Thickness(4, 4, 4, 4);
        Row(grand,
            Plain(GrandLabel(inv), narrow ? 10.5 : 11.5, true, fg: Brushes.White, bg: Ink, padding: grandPad),
            Plain(Num.Money(inv.NetTotal) + " " + cur, narrow ? 11.5 : 13, true, TextAlignment.Right,
                  Brushes.White, Ink, grandPad));
        grand.Margin = new Thickness(0, 2, 0, 4);
        doc.Blocks.Add(grand);

        var payments = PaymentLines(inv);
        // The payment block appears only when there is at least one payment or credit row.
        if (payments.Count > 0)
        {
            var pay = NewTable(1.4, 1);
            foreach (var (label, value) in payments)
                Row(pay,
                    Plain(label, fg: Soft),
                    Plain(value, bold: label == L.T("المتبقي (آجل)") || label == L.T("الباقي للعميل"),
                          align: TextAlignment.Right));
            doc.Blocks.Add(pay);
        }
        if (!string.IsNullOrWhiteSpace(inv.Notes))
            doc.Blocks.Add(P(inv.Notes, 9));
        // Notes, if any, come before this closing rule. The footer, QR and barcode follow after
        // it.
        doc.Blocks.Add(Dashed(content, 6, 4));
        if (!string.IsNullOrWhiteSpace(AppSettings.ReceiptFooter))
            doc.Blocks.Add(P(AppSettings.ReceiptFooter, narrow ? 9 : 10, true, TextAlignment.Center, 6));
        // Sale returns print the credit note's QR and all other invoices print the main tax
        // document's QR. Without a document or QR string, no QR block is added.
        var qrText = (inv.Type == InvoiceType.SaleReturn ? credit : main)?.Qr;
        if (!string.IsNullOrEmpty(qrText))
            doc.Blocks.Add(QrBlock(qrText, (narrow ? 28 : 32) * Mm));
        // The barcode encodes the printed number and is the paper width minus 22 mm wide: 58 mm on
        // 80 mm paper, 36 mm on 58 mm paper, always 10 mm tall.
        doc.Blocks.Add(BarcodeBlock(PrintNumber(inv, main), (paperMm - 22) * Mm, 10 * Mm));
        return doc;
    }

    // ====================================================================
    // 2) فاتورة A4 رسمية
    // ====================================================================

    /// <summary>فاتورة A4 رسمية: ترويسة المحل + عنوان الفاتورة وأرقامها، بلوك
    /// العميل/المورد، جدول الأصناف، إجماليات جنب تفاصيل الدفع، توقيعات،
    /// qr + باركود رقم الفاتورة.</summary>
    private static FlowDocument BuildA4(Invoice inv)
    {
        // A4 width with 14 mm margins on all sides leaves 182 mm of content. No page height is set
        // here, so Print uses the printable area when fullPage is true.
        const double pageWidth = 210 * Mm;
        const double pageMargin = 14 * Mm;
        var doc = NewDocument(pageWidth, pageMargin, 11.5);
        var cur = AppSettings.Currency;

        // ---- الترويسة: بلوك المحل / عنوان الفاتورة ----
        var header = NewTable(1.3, 1);
        // The header is a two-column table. The left cell collects the shop details and the right
        // cell the title and numbers.
        var shopCell = new TableCell { Padding = new Thickness(0) };
        // A left-aligned logo, at most 60 × 24 mm.
        var logo = LogoBlock(60 * Mm, 24 * Mm, HorizontalAlignment.Left);
        if (logo != null) shopCell.Blocks.Add(logo);
        shopCell.Blocks.Add(P(AppSettings.ShopName, 22, true, TextAlignment.Left, 2));
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopAddress))
            shopCell.Blocks.Add(new Paragraph(new Run(AppSettings.ShopAddress)) { Foreground = Soft, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopPhone))
            shopCell.Blocks.Add(new Paragraph(new Run(L.T("هاتف: ") + AppSettings.ShopPhone)) { Foreground = Soft, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(AppSettings.TaxNumber))
            shopCell.Blocks.Add(new Paragraph(new Run(L.T("رقم التسجيل الضريبي: ") + AppSettings.TaxNumber)) { Foreground = Soft, Margin = new Thickness(0) });
        // The commercial register line appears only on the A4 layout, after the tax number.
        if (!string.IsNullOrWhiteSpace(AppSettings.CommercialRegister))
            shopCell.Blocks.Add(new Paragraph(new Run(L.T("السجل التجاري") + ": " + AppSettings.CommercialRegister)) { Foreground = Soft, Margin = new Thickness(0) });

        var titleCell = new TableCell { Padding = new Thickness(0) };
        // The title uses the accent colour and is right-aligned above the printed number.
        titleCell.Blocks.Add(new Paragraph(new Run(InvoiceTitle(inv)))
        {
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Accent,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 0, 4),
        });
        // Tax documents are fetched here for the number, credit note and QR used further down.
        var (main, credit) = Tax(inv);
        titleCell.Blocks.Add(new Paragraph(new Run(PrintNumber(inv, main)))
        {
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0),
        });
        // Local helper that adds a right-aligned line under the number. Bold lines use the black
        // brush and the others grey.
        void Note(string text, bool bold = false) => titleCell.Blocks.Add(new Paragraph(new Run(text))
        {
            Foreground = bold ? Ink : Soft,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0),
        });
        // Extra references follow the same rules as the receipt, plus the supplier's own invoice
        // number when recorded.
        if (PrintNumber(inv, main) != inv.Number) Note(L.T("مرجع داخلي") + ": " + inv.Number);
        if (credit != null) Note(L.T("إشعار دائن") + ": " + credit.Number, bold: true);
        if (inv.RefInvoiceNumber != null) Note(L.T("الفاتورة الأصلية") + ": " + inv.RefInvoiceNumber);
        if (inv.SupplierRef != null) Note(L.T("فاتورة المورد") + ": " + inv.SupplierRef);
        if (!string.IsNullOrEmpty(inv.CustomerTaxId))
            Note(L.T("الرقم الضريبي للعميل") + ": " + inv.CustomerTaxId);
        Note(Stamp(inv.CreatedAt));
        // Both header cells go into one row of the header table.
        Row(header, shopCell, titleCell);
        doc.Blocks.Add(header);

        // خط فاصل سميك تحت الترويسة
        doc.Blocks.Add(new Paragraph
        {
            BorderBrush = Accent,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Margin = new Thickness(0, 6, 0, 10),
            FontSize = 1,
        });

        // ---- بلوك العميل/المورد ----
        var party = NewTable(1, 1.6, 1, 1.6);
        // Shared thin rule and padding for the party block and payment table.
        var rule = new Thickness(0, 0, 0, 0.5);
        var pad3 = new Thickness(3);
        // The first party row labels the party as customer or supplier by side. The phone column
        // always shows CustomerPhone, or an empty cell when there is none.
        Row(party,
            Plain(inv.IsSaleSide ? L.T("العميل") : L.T("المورد"), fg: Soft, padding: pad3, border: rule),
            Plain(inv.DisplayParty, bold: true, padding: pad3, border: rule),
            Plain(L.T("الهاتف"), fg: Soft, padding: pad3, border: rule),
            Plain(inv.CustomerPhone ?? "", padding: pad3, border: rule));
        // For walk-in orders the order-type label and value cells are printed empty, which keeps
        // the four-column grid intact.
        Row(party,
            Plain(L.T("المستخدم"), fg: Soft, padding: pad3, border: rule),
            Plain(inv.UserName, padding: pad3, border: rule),
            Plain(inv.OrderType != OrderType.Walkin ? L.T("نوع الطلب") : "", fg: Soft, padding: pad3, border: rule),
            Plain(inv.OrderType == OrderType.Walkin ? "" : Display.Of(inv.OrderType) + (inv.TableName != null ? " — " + inv.TableName : ""),
                  padding: pad3, border: rule));
        party.Margin = new Thickness(0, 0, 0, 12);
        doc.Blocks.Add(party);

        // ---- جدول الأصناف ----
        var showBatch = inv.Lines.Any(l => l.BatchNo != null || l.ExpiryDate.HasValue);
        // Seven base columns: sequence, item, quantity, price, discount, tax, total. widths lists
        // their star sizes in the same order, so the two lists must change together.
        var headers = new List<string> { "#", L.T("الصنف"), L.T("الكمية"), L.T("السعر"), L.T("الخصم"), L.T("الضريبة"), L.T("الإجمالي") };
        var widths = new List<double> { 0.35, 2.6, 1.0, 1.0, 0.9, 0.9, 1.2 };
        // The tax column (index 5) is dropped when the invoice has no tax.
        var showTax = inv.TaxTotal != 0;
        if (!showTax) { headers.RemoveAt(5); widths.RemoveAt(5); }
        // numCols counts the trailing numeric columns that are right-aligned in the header:
        // quantity, price, discount, optional tax and total.
        var numCols = showTax ? 5 : 4;
        // The batch/expiry column is inserted at index 2, after any tax removal. It sits before
        // the numeric block and does not change the trailing count. For example, with tax and
        // batch there are 8 headers, and indexes 3–7 are right-aligned.
        if (showBatch)
        {
            headers.Insert(2, L.T("التشغيلة / الصلاحية"));
            widths.Insert(2, 1.3);
        }
        var tbl = NewTable(widths.ToArray());
        var cellPad = new Thickness(4, 4, 4, 4);

        // A header cell is right-aligned when its index falls in the last numCols positions. All
        // header cells use white text on the dark background.
        TableCell HeadCell(string h, int i) => Plain(h, 10.5, true,
            i >= headers.Count - numCols ? TextAlignment.Right : TextAlignment.Left,
            Brushes.White, HeadBg, cellPad);

        Row(tbl, headers.Select((h, i) => HeadCell(h, i)).ToArray());

        // Sequence numbers run over all invoice lines, fees included, in their stored order.
        var seq = 0;
        foreach (var l in inv.Lines)
        {
            seq++;
            // Even-numbered rows get the zebra fill and odd rows stay unfilled.
            var bg = seq % 2 == 0 ? Zebra : null;
            // Quantity is left blank for fee lines. Discount and tax show only when positive, and
            // the total is LineTotal.
            var cells = new List<TableCell>
            {
                Plain(seq.ToString(), fg: Soft, bg: bg, padding: cellPad),
                Plain(l.Description + (string.IsNullOrEmpty(l.Notes) ? "" : " — " + l.Notes), bold: true, bg: bg, padding: cellPad),
                Plain(l.Kind is LineKind.Product or LineKind.Custom ? QtyText(l) : "", align: TextAlignment.Right, bg: bg, padding: cellPad),
                Plain(Num.Money(l.UnitPrice), align: TextAlignment.Right, bg: bg, padding: cellPad),
                Plain(l.TotalDiscount > 0 ? Num.Money(l.TotalDiscount) : "", align: TextAlignment.Right, bg: bg, padding: cellPad),
                Plain(l.TaxAmount > 0 ? Num.Money(l.TaxAmount) : "", align: TextAlignment.Right, bg: bg, padding: cellPad),
                Plain(Num.Money(l.LineTotal), bold: true, align: TextAlignment.Right, bg: bg, padding: cellPad),
            };
            // Body cells are adjusted in the same order as the headers, removing tax at index 5
            // before inserting batch at 2, so every cell lands under its heading.
            if (!showTax) cells.RemoveAt(5);
            if (showBatch)
            {
                // The batch number and the expiry month ("yyyy/MM") are joined by a space.
                // Whichever is missing is dropped, so a line with neither gets an empty cell.
                cells.Insert(2, Plain(string.Join(" ", new[] { l.BatchNo, l.ExpiryDate?.ToString("yyyy/MM") }
                    .Where(x => !string.IsNullOrEmpty(x))), 9.5, fg: Soft, bg: bg, padding: cellPad));
            }
            Row(tbl, cells.ToArray());
        }
        // The count includes the header row, so more than 1 means at least one item row exists.
        // That last row gets a 1-unit bottom border.
        if (tbl.RowGroups[0].Rows.Count > 1)
        {
            // خط تحت آخر صنف
            var lastRow = tbl.RowGroups[0].Rows[tbl.RowGroups[0].Rows.Count - 1];
            foreach (TableCell c in lastRow.Cells)
                c.BorderThickness = new Thickness(0, 0, 0, 1);
        }
        doc.Blocks.Add(tbl);

        // ---- الإجماليات جنب تفاصيل الدفع ----
        var totTable = NewTable(1, 1);
        // The 12-unit top margin separates the summary area from the item table.
        totTable.Margin = new Thickness(0, 12, 0, 0);
        // An 18-unit right padding keeps the payment column away from the totals column.
        var payCell = new TableCell { Padding = new Thickness(0, 0, 18, 0) };
        var paymentLines = PaymentLines(inv);
        // The payment heading and table appear only when PaymentLines returned rows. Notes are
        // added below them either way.
        if (paymentLines.Count > 0)
        {
            payCell.Blocks.Add(P(L.T("طريقة الدفع"), 11.5, true, bottom: 4));
            var payTbl = NewTable(1, 1);
            foreach (var (label, value) in paymentLines)
                Row(payTbl,
                    Plain(label, fg: Soft, padding: pad3, border: rule),
                    Plain(value, align: TextAlignment.Right, padding: pad3, border: rule));
            payCell.Blocks.Add(payTbl);
        }
        // ملاحظات الفاتورة — تحت جدول الدفع
        if (!string.IsNullOrWhiteSpace(inv.Notes))
            payCell.Blocks.Add(new Paragraph(new Run(inv.Notes)) { Foreground = Soft, Margin = new Thickness(0, 8, 0, 0) });

        // The totals column holds the TotalLines rows followed by a grand-total row, which is
        // always present on A4.
        var totCell = new TableCell { Padding = new Thickness(0) };
        var totals = NewTable(1.3, 1);
        var totalPad = new Thickness(4, 3, 4, 3);
        foreach (var (label, value, bold) in TotalLines(inv))
            Row(totals,
                Plain(label, bold: bold, fg: Soft, padding: totalPad, border: rule),
                Plain(value, bold: bold, align: TextAlignment.Right, padding: totalPad, border: rule));
        // The grand total uses white text on the dark header colour, with larger type for the
        // amount.
        Row(totals,
            Plain(GrandLabel(inv), 12.5, true, fg: Brushes.White, bg: HeadBg, padding: new Thickness(6, 6, 6, 6)),
            Plain(Num.Money(inv.NetTotal) + " " + cur, 14, true, TextAlignment.Right, Brushes.White, HeadBg, new Thickness(6, 6, 6, 6)));
        totCell.Blocks.Add(totals);
        Row(totTable, payCell, totCell);
        doc.Blocks.Add(totTable);

        // ---- التوقيعات ----
        var sigTable = NewTable(1, 1);
        // The 36-unit top margin leaves space above the signature lines.
        sigTable.Margin = new Thickness(0, 36, 0, 0);
        // The right-hand signature text differs for sales and purchases.
        Row(sigTable,
            Plain(L.T("التوقيع: ...........................")),
            Plain(inv.IsSaleSide
                      ? L.T("استلمت البضاعة المذكورة: ...........................")
                      : L.T("المستلم: ..........................."),
                  align: TextAlignment.Right));
        doc.Blocks.Add(sigTable);

        // An empty paragraph with FontSize 1 is used as a thin accent rule. The tiny font keeps
        // its own line height from adding visible space.
        doc.Blocks.Add(new Paragraph
        {
            BorderBrush = Accent,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 18, 0, 8),
            FontSize = 1,
        });

        // ---- التذييل + qr + باركود رقم الفاتورة ----
        var footerTable = NewTable(2, 1);
        var footerCell = new TableCell { Padding = new Thickness(0) };
        // The receipt footer is printed on sale-side A4 invoices only.
        if (!string.IsNullOrWhiteSpace(AppSettings.ReceiptFooter) && inv.IsSaleSide)
            footerCell.Blocks.Add(new Paragraph(new Run(AppSettings.ReceiptFooter)) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        var codeCell = new TableCell { Padding = new Thickness(0) };
        // The QR choice is the same as on the receipt. The QR (30 mm) and a barcode of the printed
        // number (55 × 11 mm) stack in the narrower right column.
        var qrText = (inv.Type == InvoiceType.SaleReturn ? credit : main)?.Qr;
        if (!string.IsNullOrEmpty(qrText)) codeCell.Blocks.Add(QrBlock(qrText, 30 * Mm));
        codeCell.Blocks.Add(BarcodeBlock(PrintNumber(inv, main), 55 * Mm, 11 * Mm));
        Row(footerTable, footerCell, codeCell);
        doc.Blocks.Add(footerTable);

        return doc;
    }

    // ==================== بون المطبخ ====================

    public static FlowDocument BuildKitchen(OpenOrder order, IReadOnlyList<OrderLine> lines, bool reprint = false)
    {
        // Kitchen tickets use 58 mm paper when so configured and 80 mm otherwise, even if invoices
        // print on A4.
        var paperWidth = (AppSettings.ReceiptPaper == "58mm" ? 58 : 80) * Mm;
        const double PageMargin = 3 * Mm;
        // The base font is 12, larger than receipts, so the ticket is easy to read.
        var doc = NewDocument(paperWidth, PageMargin, 12);
        // A reprint gets a suffix on the band, so it can be told apart from the first ticket.
        doc.Blocks.Add(Band(L.T("بون المطبخ") + (reprint ? L.T(" (إعادة)") : ""), size: 14, bg: Ink, fg: Brushes.White, bottom: 4));
        doc.Blocks.Add(P(order.Title + "  ·  " + order.OrderTypeName, size: 16, bold: true, align: TextAlignment.Center, bottom: 2));
        // The timestamp is the moment of printing, not the order time, and the user is the current
        // session user.
        doc.Blocks.Add(P($"{L.F("طلب #{0}", order.Number)}  ·  {Stamp(DateTime.Now)}  ·  {Session.UserName}", size: 9.5, align: TextAlignment.Center, bottom: 4));
        doc.Blocks.Add(Dashed(paperWidth - (2 * PageMargin)));
        // Each line prints quantity × description in 15-point bold, with notes under it when
        // present.
        foreach (var l in lines)
        {
            doc.Blocks.Add(new Paragraph(new Run($"{Units.Qty(l.Qty)} × {l.Description}"))
                { FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 3, 0, 0) });
            if (!string.IsNullOrWhiteSpace(l.Notes))
                doc.Blocks.Add(new Paragraph(new Run("  ↳ " + l.Notes)) { FontSize = 12, Margin = new Thickness(0, 0, 0, 2) });
        }
        // Order-level notes come after all lines, bolded.
        if (!string.IsNullOrWhiteSpace(order.Notes))
            doc.Blocks.Add(P(L.T("ملاحظات: ") + order.Notes, size: 11, bold: true, bottom: 2));
        doc.Blocks.Add(Dashed(paperWidth - (2 * PageMargin), top: 6, bottom: 2));
        return doc;
    }

    /// <summary>بون المطبخ على طابعة المطبخ المحددة من غير حوار؛ لو الطابعة
    /// مش موجودة بيتطبع بالطريقة العادية.</summary>
    public static void PrintKitchen(OpenOrder order, IReadOnlyList<OrderLine> lines, bool reprint = false)
    {
        // With no lines nothing is built or printed.
        if (lines.Count == 0) return;
        var doc = BuildKitchen(order, lines, reprint);
        // In automated runs the ticket is still built but never printed.
        if (Suppress) return;
        // Looks up the configured kitchen printer by its setting. When none is found, the normal
        // Print path is used below.
        var queue = LabelPrinter.FindQueue(AppSettings.KitchenPrinter);
        if (queue != null)
        {
            // With a known queue no dialog is shown. The dialog object only carries the queue and
            // reports its printable area.
            var dlg = new PrintDialog { PrintQueue = queue };
            // Same minimum height rule as receipts: the printable height, but never below 120 mm.
            doc.PageHeight = Math.Max(dlg.PrintableAreaHeight, 120 * Mm);
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = new Size(doc.PageWidth, doc.PageHeight);
            // The same width fitting as Print is applied, so a ticket wider than the kitchen
            // printer's area is scaled down.
            dlg.PrintDocument(
                FitWidth(paginator, doc.PageWidth, dlg.PrintableAreaWidth, fullPage: false),
                L.T("بون المطبخ"));
        }
        else
            Print(doc, L.T("بون المطبخ"), allowDirect: true, fullPage: false);
    }

    // ==================== فاتورة مبدئية للطلب ====================

    public static void PrintOrderCheck(OpenOrder order, IReadOnlyList<OrderLine> lines,
        IReadOnlyList<(string Label, decimal Amount)> extras, decimal total)
    {
        // The provisional check follows the same paper choice as the kitchen ticket.
        var paperWidth = (AppSettings.ReceiptPaper == "58mm" ? 58 : 80) * Mm;
        const double pageMargin = 3 * Mm;
        var doc = NewDocument(paperWidth, pageMargin, 10.5);
        doc.Blocks.Add(P(AppSettings.ShopName, 16, true, TextAlignment.Center, 1));
        doc.Blocks.Add(Band(L.T("فاتورة مبدئية") + " — " + order.Title, 12, Ink, Brushes.White, 4));
        // Columns are description, quantity and amount.
        var table = NewTable(2, 0.8, 1.1);
        // The line amount is quantity × unit price − discount, floored at zero. For example, 3 ×
        // 12 − 5 = 31, and 3 × 12 − 40 prints 0.
        foreach (var l in lines)
            Row(table,
                Plain(l.Description),
                Plain(Units.Qty(l.Qty)),
                Plain(Num.Money(Math.Max(0m, l.Qty * l.UnitPrice - l.Discount)), bold: true, align: TextAlignment.Right));
        // Extra charges span the first two columns, with their amount in the third.
        foreach (var (label, amount) in extras)
            Row(table,
                Plain(label, fg: Soft, span: 2),
                Plain(Num.Money(amount), align: TextAlignment.Right));
        doc.Blocks.Add(table);
        // The grand total prints the total passed in by the caller. It is not recomputed from the
        // lines and extras above.
        var grand = NewTable(1.2, 1.2);
        Row(grand,
            Plain(L.T("الإجمالي"), 12, true, fg: Brushes.White, bg: Ink, padding: new Thickness(4)),
            Plain(Num.Money(total) + " " + AppSettings.Currency, 13, true, TextAlignment.Right, Brushes.White, Ink, new Thickness(4)));
        grand.Margin = new Thickness(0, 6, 0, 4);
        doc.Blocks.Add(grand);
        // A closing note under the total marks the check as not final.
        doc.Blocks.Add(P(L.T("هذه ليست فاتورة نهائية"), 9, false, TextAlignment.Center, 2));
        // Direct printing is allowed and the page is not full-page, so receipt height rules apply.
        Print(doc, L.T("فاتورة مبدئية"), true, false);
    }

    // ==================== إيصال الصيانة ====================

    public static FlowDocument BuildRepairReceipt(RepairRow r, IReadOnlyList<RepairPartRow> parts)
    {
        // Repair receipts use the same 58/80 mm paper choice.
        var paperWidth = (AppSettings.ReceiptPaper == "58mm" ? 58 : 80) * Mm;
        const double pageMargin = 3 * Mm;
        var doc = NewDocument(paperWidth, pageMargin, 10.5);
        var order = r.Order;
        var cur = AppSettings.Currency;
        // A repair that is no longer open gets a delivery receipt with costs and warranty. An open
        // repair gets an intake receipt.
        var delivered = !r.IsOpen;
        doc.Blocks.Add(P(AppSettings.ShopName, 16, true, TextAlignment.Center, 1));
        if (!string.IsNullOrWhiteSpace(AppSettings.ShopPhone))
            doc.Blocks.Add(P(AppSettings.ShopPhone, 9.5, false, TextAlignment.Center, 3));
        doc.Blocks.Add(Band(delivered ? L.T("إيصال تسليم جهاز") : L.T("إيصال استلام جهاز للصيانة"), 12, Ink, Brushes.White, 4));
        // The repair order number prints large under the title, and is also encoded in the barcode
        // at the bottom.
        doc.Blocks.Add(P(order.Number, 18, true, TextAlignment.Center, 2));

        // Date received, customer, phone and device are always listed. Optional rows follow only
        // when their values are present.
        var rows = new List<(string Label, string Value, bool Bold)>
        {
            (L.T("التاريخ"), Stamp(order.ReceivedAt), false),
            (L.T("العميل"), r.CustomerName, true),
            (L.T("الهاتف"), r.CustomerPhone ?? "", false),
            (L.T("الجهاز"), r.Device, true),
        };
        if (!string.IsNullOrWhiteSpace(order.Serial))
            rows.Add((L.T("السيريال / IMEI"), order.Serial, false));
        rows.Add((L.T("العطل"), order.Problem, false));
        if (!string.IsNullOrWhiteSpace(order.Accessories))
            rows.Add((L.T("المشتملات"), order.Accessories, false));
        if (!string.IsNullOrWhiteSpace(order.ConditionNotes))
            rows.Add((L.T("حالة الجهاز"), order.ConditionNotes, false));
        // Estimate and deposit print only when positive, formatted with two decimals and the
        // currency.
        if (order.Estimate > 0)
            rows.Add((L.T("التكلفة المتوقعة"), $"{order.Estimate:N2} {cur}", false));
        if (order.Deposit > 0)
            rows.Add((L.T("العربون"), $"{order.Deposit:N2} {cur}", true));
        if (order.DueDate is DateTime due)
            rows.Add((L.T("ميعاد التسليم"), due.ToString("yyyy/MM/dd"), false));
        // The warranty date is shown only on delivery receipts.
        if (delivered && order.WarrantyUntil is DateTime until)
            rows.Add((L.T("الضمان لحد"), until.ToString("yyyy/MM/dd"), true));
        doc.Blocks.Add(TwoColumns(rows));

        // The cost section appears only on delivery, and only when there are parts or labour.
        if (delivered && (parts.Count > 0 || order.Labor > 0))
        {
            doc.Blocks.Add(Dashed(paperWidth - 2 * pageMargin));
            var cost = NewTable(2, 1);
            // جهاز مرتجع من غير إصلاح: رسوم الفحص بس
            var returned = order.Status == "returned";
            if (!returned)
                foreach (var part in parts)
                    Row(cost,
                        Plain(part.Name + " × " + Units.Qty(part.Part.Qty)),
                        Plain(Num.Money(part.Total), align: TextAlignment.Right));
            if (order.Labor > 0)
                Row(cost,
                    Plain(returned ? L.T("رسوم الفحص") : L.T("المصنعية")),
                    Plain(Num.Money(order.Labor), align: TextAlignment.Right));
            doc.Blocks.Add(cost);
            // The total is labour only for returned devices, otherwise parts plus labour. For
            // example, parts 150 + 50 with labour 100 gives 300.
            var total = returned ? order.Labor : parts.Sum(p => p.Total) + order.Labor;
            var grand = NewTable(1.2, 1.2);
            Row(grand,
                Plain(L.T("الإجمالي"), 12, true, fg: Brushes.White, bg: Ink, padding: new Thickness(4)),
                Plain(Num.Money(total) + " " + cur, 13, true, TextAlignment.Right, Brushes.White, Ink, new Thickness(4)));
            grand.Margin = new Thickness(0, 6, 0, 4);
            doc.Blocks.Add(grand);
        }

        doc.Blocks.Add(Dashed(paperWidth - 2 * pageMargin));
        // The configured repair terms are used when set, otherwise the service's default terms.
        var terms = string.IsNullOrWhiteSpace(AppSettings.RepairTerms) ? RepairService.DefaultTerms : AppSettings.RepairTerms;
        doc.Blocks.Add(P(terms, 9, false, TextAlignment.Left, 4));
        // The barcode spans the content width minus 10 mm and is 34 units tall.
        doc.Blocks.Add(BarcodeBlock(order.Number, paperWidth - 2 * pageMargin - 10 * Mm, 34));
        doc.Blocks.Add(P(L.T("توقيع العميل: .................."), 10, false, TextAlignment.Left, 6));
        return doc;
    }

    /// <summary>
    /// Repair receipts may print directly without a dialog.
    /// </summary>
    public static void PrintRepairReceipt(RepairRow r, IReadOnlyList<RepairPartRow> parts) =>
        Print(BuildRepairReceipt(r, parts), L.F("إيصال صيانة {0}", r.Order.Number), true, false);

    // ==================== الروشتة (A5) ====================

    public static FlowDocument BuildPrescription(Visit v, IReadOnlyList<RxItem> items, string patient, string age, BookingProvider? provider)
    {
        // A5 portrait: 148 mm wide with a fixed 210 mm height. Because the height is set, Print's
        // receipt minimum-height branch does not apply.
        const double pageWidth = 148 * Mm;
        const double pageMargin = 10 * Mm;
        var doc = NewDocument(pageWidth, pageMargin, 11.5);
        doc.PageHeight = 210 * Mm;

        var header = NewTable(1.4, 1);
        var doctorCell = new TableCell { Padding = new Thickness(0) };
        // The doctor name comes from the provider when given, otherwise the visit's provider name,
        // otherwise an empty line.
        doctorCell.Blocks.Add(P(provider?.Name ?? v.ProviderName ?? "", 17, true, TextAlignment.Left, 1));
        // The title line appears only when a provider with a non-blank title was passed.
        if (!string.IsNullOrWhiteSpace(provider?.Title))
            doctorCell.Blocks.Add(P(provider.Title, 10, false, TextAlignment.Left, 0));
        var shopCell = new TableCell { Padding = new Thickness(0) };
        shopCell.Blocks.Add(P(AppSettings.ShopName, 12, true, TextAlignment.Right, 0));
        Row(header, doctorCell, shopCell);
        doc.Blocks.Add(header);

        // A filled rectangle 1.6 units tall spanning the content width serves as the accent bar
        // under the header.
        var bar = new System.Windows.Shapes.Rectangle
        {
            Height = 1.6,
            Fill = Accent,
            Width = pageWidth - 2 * pageMargin,
        };
        doc.Blocks.Add(new BlockUIContainer(bar) { Margin = new Thickness(0, 4, 0, 4) });

        var patientInfo = new List<string> { L.T("الاسم:") + " " + patient };
        // Age is added only when non-empty. Name, age and date are joined on one line with wide
        // spacing.
        if (age != "") patientInfo.Add(L.T("السن:") + " " + age);
        patientInfo.Add(L.T("التاريخ:") + " " + v.VisitAt.ToString("yyyy/MM/dd"));
        doc.Blocks.Add(P(string.Join("     ", patientInfo), 11.5, true, TextAlignment.Left, 3));
        if (!string.IsNullOrWhiteSpace(v.Diagnosis))
            doc.Blocks.Add(P(L.T("التشخيص:") + " " + v.Diagnosis, 10.5, false, TextAlignment.Left, 3));
        doc.Blocks.Add(Dashed(pageWidth - 2 * pageMargin, 2, 2));

        var rxMark = P("℞", 26, true, TextAlignment.Left, 4);
        rxMark.Foreground = Accent;
        // The prescription mark is forced left to right with an accent colour, so it sits at the
        // left edge.
        rxMark.FlowDirection = FlowDirection.LeftToRight;
        doc.Blocks.Add(rxMark);

        var n = 0;
        foreach (var item in items)
        {
            // Drugs are numbered 1, 2, 3… in the order given.
            doc.Blocks.Add(P($"{++n}. {item.Drug}", 12.5, true, TextAlignment.Left, 0));
            // Dose, frequency, duration and notes are joined with dashes, dropping blank parts.
            // Duration is wrapped in a phrase only when present. When all four are blank, no
            // detail line is printed.
            var detail = string.Join(" — ", new[]
            {
                item.Dose,
                item.Frequency,
                string.IsNullOrWhiteSpace(item.Duration) ? null : L.F("لمدة {0}", item.Duration),
                item.Notes,
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (detail != "")
                doc.Blocks.Add(P(detail, 10.5, false, TextAlignment.Left, 6));
        }

        // Tests and advice each get a bold heading and their text, only when filled in.
        if (!string.IsNullOrWhiteSpace(v.Tests))
        {
            doc.Blocks.Add(P(L.T("مطلوب تحاليل / أشعة:"), 11, true, TextAlignment.Left, 0));
            doc.Blocks.Add(P(v.Tests, 10.5, false, TextAlignment.Left, 4));
        }
        if (!string.IsNullOrWhiteSpace(v.Advice))
        {
            doc.Blocks.Add(P(L.T("تعليمات:"), 11, true, TextAlignment.Left, 0));
            doc.Blocks.Add(P(v.Advice, 10.5, false, TextAlignment.Left, 4));
        }
        // The follow-up date is printed with its weekday name, looked up by the numeric DayOfWeek
        // (Sunday = 0).
        if (v.FollowupDate is DateTime next)
            doc.Blocks.Add(P(L.T("ميعاد الإعادة:") + " " + BookingService.DayName((int)next.DayOfWeek) + " " + next.ToString("yyyy/MM/dd"),
                             11, true, TextAlignment.Left, 4));
        doc.Blocks.Add(Dashed(pageWidth - 2 * pageMargin, 10, 3));
        if (!string.IsNullOrWhiteSpace(AppSettings.BookingRxFooter))
            doc.Blocks.Add(P(AppSettings.BookingRxFooter, 9.5, false, TextAlignment.Center, 1));
        // Address and phone are joined with a dash, and blank ones are skipped. When both are
        // blank, no contact line is added.
        var contact = string.Join(" — ", new[] { AppSettings.ShopAddress, AppSettings.ShopPhone }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        if (contact != "")
            doc.Blocks.Add(P(contact, 9.5, false, TextAlignment.Center, 0));
        return doc;
    }

    /// <summary>
    /// Prescriptions are never printed directly, so the dialog is always shown.
    /// </summary>
    public static void PrintPrescription(Visit v, IReadOnlyList<RxItem> items, string patient, string age, BookingProvider? provider) =>
        Print(BuildPrescription(v, items, patient, age, provider), L.F("روشتة {0}", patient), false, false);

    // ==================== أمر تجهيز نظارة (A5) ====================

    public static FlowDocument BuildOpticalCard(OpticalOrderRow r, OpticalRx rx)
    {
        const double pageWidth = 148 * Mm;
        const double pageMargin = 10 * Mm;
        var doc = NewDocument(pageWidth, pageMargin, 11);
        // Same fixed A5 page as the prescription.
        doc.PageHeight = 210 * Mm;

        doc.Blocks.Add(P(AppSettings.ShopName, 15, true, TextAlignment.Center, 0));
        doc.Blocks.Add(P(L.T("أمر تجهيز نظارة") + "  " + r.Number, 12, true, TextAlignment.Center, 4));
        doc.Blocks.Add(Dashed(pageWidth - 2 * pageMargin, 2, 4));
        doc.Blocks.Add(P(L.T("العميل:") + " " + r.Customer + "   " + r.Phone, 11, true, TextAlignment.Left, 2));
        if (r.Order.DueDate is DateTime due)
            doc.Blocks.Add(P(L.T("ميعاد التسليم:") + " " + due.ToString("yyyy/MM/dd"), 10.5, false, TextAlignment.Left, 2));
        doc.Blocks.Add(P(L.T("الإطار:") + " " + (r.Order.FrameDesc ?? "—"), 10.5, false, TextAlignment.Left, 2));
        // The lens type is shown by its display name when the code is in the lens map, otherwise
        // as the raw code, followed by the lens description.
        doc.Blocks.Add(P(L.T("العدسات:") + " "
                         + (OpticalService.LensTypes.TryGetValue(r.Order.LensType, out var lens) ? lens : r.Order.LensType)
                         + " " + r.Order.LensDesc, 10.5, false, TextAlignment.Left, 2));
        if (!string.IsNullOrWhiteSpace(r.Order.LabName))
            doc.Blocks.Add(P(L.T("المعمل:") + " " + r.Order.LabName, 10.5, false, TextAlignment.Left, 2));
        // The measurement heading carries the prescription date and, when present, the doctor.
        doc.Blocks.Add(P(L.T("المقاس") + " " + rx.Date.ToString("yyyy/MM/dd")
                         + (string.IsNullOrWhiteSpace(rx.Doctor) ? "" : " — " + rx.Doctor), 11, true, TextAlignment.Left, 3));

        // Grid cell for the measurement table: bordered on all sides and centred.
        static TableCell RxCell(string s, bool bold = false)
        {
            var cell = new TableCell { Padding = new Thickness(4), BorderBrush = Ink, BorderThickness = new Thickness(0.6) };
            cell.Blocks.Add(P(s, 11, bold, TextAlignment.Center, 0));
            return cell;
        }

        var table = NewTable(1.2, 1, 1, 1, 1);
        // The table is forced left to right, so the SPH/CYL/AXIS/ADD columns and the OD/OS rows
        // keep their standard order in right-to-left documents.
        table.FlowDirection = FlowDirection.LeftToRight;
        Row(table, RxCell("", true), RxCell("SPH", true), RxCell("CYL", true), RxCell("AXIS", true), RxCell("ADD", true));
        Row(table,
            RxCell("OD (R)", true),
            RxCell(OpticalService.Fmt(rx.OdSph, true)),
            RxCell(OpticalService.Fmt(rx.OdCyl, true)),
            RxCell(rx.OdAxis is decimal odAxis ? $"{odAxis:0}°" : "—"),
            RxCell(OpticalService.Fmt(rx.OdAdd, true)));
        Row(table,
            RxCell("OS (L)", true),
            RxCell(OpticalService.Fmt(rx.OsSph, true)),
            RxCell(OpticalService.Fmt(rx.OsCyl, true)),
            RxCell(rx.OsAxis is decimal osAxis ? $"{osAxis:0}°" : "—"),
            RxCell(OpticalService.Fmt(rx.OsAdd, true)));
        doc.Blocks.Add(table);

        // PD shows at most one decimal (for example 63 or 62.5), or a dash when missing, and is
        // forced left to right.
        var pd = P("PD: " + (rx.Pd is decimal pdValue ? pdValue.ToString("0.#") : "—"), 11, true, TextAlignment.Left, 4);
        pd.FlowDirection = FlowDirection.LeftToRight;
        doc.Blocks.Add(pd);
        if (!string.IsNullOrWhiteSpace(r.Order.Notes))
            doc.Blocks.Add(P(r.Order.Notes, 10, false, TextAlignment.Left, 3));
        doc.Blocks.Add(Dashed(pageWidth - 2 * pageMargin, 4, 4));
        // The closing line shows the order total, the deposit and the remaining amount from the
        // row.
        doc.Blocks.Add(P(L.F("الإجمالي {0:N2} — المدفوع {1:N2} — الباقي {2:N2}", r.Order.Total, r.Order.Deposit, r.Left),
                         11, true, TextAlignment.Left, 0));
        return doc;
    }

    /// <summary>
    /// Optical cards always go through the print dialog.
    /// </summary>
    public static void PrintOpticalCard(OpticalOrderRow r, OpticalRx rx) =>
        Print(BuildOpticalCard(r, rx), L.F("أمر نظارة {0}", r.Number), false, false);

    // ==================== عقد الإيجار (A4) ====================

    public static FlowDocument BuildRentContract(RentContractRow r, RentUnit unit, string nationalId, IReadOnlyList<RentBillRow> bills)
    {
        // A4 width with 16 mm margins and no fixed height. PrintRentContract prints it full-page.
        var doc = NewDocument(210 * Mm, 16 * Mm, 11.5);
        var contract = r.Contract;
        var cur = AppSettings.Currency;

        var header = NewTable(1.4, 1);
        var shopCell = new TableCell { Padding = new Thickness(0) };
        shopCell.Blocks.Add(P(AppSettings.ShopName, 18, true, TextAlignment.Left, 0));
        // The contact line joins address and phone and is left out when both are blank.
        var contact = string.Join(" — ", new[] { AppSettings.ShopAddress, AppSettings.ShopPhone }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

        // Local helper that appends a heading straight to the document. Sections therefore appear
        // in the order they are called, and the 12-unit top margin replaces the spacing P would
        // set.
        void Section(string text)
        {
            var heading = P(text, 12.5, true, TextAlignment.Left, 3);
            heading.Foreground = Accent;
            heading.Margin = new Thickness(0, 12, 0, 3);
            doc.Blocks.Add(heading);
        }

        if (contact != "")
            shopCell.Blocks.Add(P(contact, 9.5, false, TextAlignment.Left, 0));
        var titleCell = new TableCell { Padding = new Thickness(0) };
        var title = P(L.T("عقد إيجار"), 18, true, TextAlignment.Right, 0);
        title.Foreground = Accent;
        titleCell.Blocks.Add(title);
        titleCell.Blocks.Add(P(contract.Number, 12, true, TextAlignment.Right, 0));
        titleCell.Blocks.Add(P(contract.CreatedAt.ToString("yyyy/MM/dd"), 9.5, false, TextAlignment.Right, 0));
        Row(header, shopCell, titleCell);
        doc.Blocks.Add(header);

        Section(L.T("الطرفين"));
        doc.Blocks.Add(P(L.T("الطرف الأول (المؤجر):") + " " + AppSettings.ShopName, 11, false, TextAlignment.Left, 2));
        // The tenant line grows by appending national ID and phone, each only when present.
        var tenant = L.T("الطرف التاني (المستأجر):") + " " + r.CustomerName;
        if (!string.IsNullOrWhiteSpace(nationalId))
            tenant = tenant + " — " + L.T("رقم قومي") + " " + nationalId;
        if (!string.IsNullOrWhiteSpace(r.CustomerPhone))
            tenant = tenant + " — " + L.T("موبايل") + " " + r.CustomerPhone;
        doc.Blocks.Add(P(tenant, 11, false, TextAlignment.Left, 2));

        Section(L.T("الوحدة"));
        // The unit line shows name, kind and optional code in parentheses, then the location when
        // present.
        doc.Blocks.Add(P($"{unit.Name} ({RentalService.KindName(unit.Kind)}{(string.IsNullOrWhiteSpace(unit.Code) ? "" : " — " + unit.Code)})"
                         + (string.IsNullOrWhiteSpace(unit.Location) ? "" : " — " + unit.Location),
                         11, true, TextAlignment.Left, 2));
        if (!string.IsNullOrWhiteSpace(unit.Description))
            doc.Blocks.Add(P(unit.Description, 10, false, TextAlignment.Left, 2));

        Section(L.T("المدة والقيمة"));
        // The contract total adds up only bills of kind "rent" that are not cancelled, so deposits
        // and other charges are excluded. For example, twelve 1,000 rent bills with one cancelled
        // give 11,000.
        var contractTotal = bills.Where(b => b.Bill.Kind == "rent" && b.Bill.Status != "cancelled").Sum(b => b.Bill.Amount);
        doc.Blocks.Add(TwoColumns(new (string, string, bool)[]
        {
            (L.T("من"), contract.StartDate.ToString("yyyy/MM/dd"), true),
            (L.T("لحد"), contract.EndDate.ToString("yyyy/MM/dd"), true),
            (L.T("الإيجار"), $"{contract.Rent:N2} {cur} / {RentalService.PeriodPer(contract.Period)}", true),
            (L.T("الدفع"), contract.Billing == "upfront" ? L.T("مقدّم مرة واحدة") : RentalService.PeriodName(contract.Period), false),
            (L.T("التأمين"), $"{contract.Deposit:N2} {cur}", true),
            (L.T("إجمالي العقد"), $"{contractTotal:N2} {cur}", true),
        }));

        if (!string.IsNullOrWhiteSpace(contract.CheckinNotes))
        {
            Section(L.T("حالة الوحدة عند التسليم"));
            doc.Blocks.Add(P(contract.CheckinNotes, 10.5, false, TextAlignment.Left, 2));
        }
        Section(L.T("الشروط"));
        // The standard terms always print, and contract-specific notes follow when present.
        doc.Blocks.Add(P(RentalService.Terms, 10.5, false, TextAlignment.Left, 2));
        if (!string.IsNullOrWhiteSpace(contract.Notes))
            doc.Blocks.Add(P(contract.Notes, 10.5, false, TextAlignment.Left, 2));

        // A 30-unit cell spacing separates the two signature cells, and the 50-unit top margin
        // leaves room to sign.
        var signatures = new Table { CellSpacing = 30, Margin = new Thickness(0, 50, 0, 0) };
        signatures.Columns.Add(new TableColumn());
        signatures.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var row = new TableRow();
        foreach (var side in new[] { L.T("الطرف الأول (المؤجر)"), L.T("الطرف التاني (المستأجر)") })
        {
            var cell = Cell(side, align: TextAlignment.Center);
            // The cell's default bottom rule is replaced by a top rule, which becomes the
            // signature line above each party name.
            cell.BorderThickness = new Thickness(0, 0.8, 0, 0);
            cell.BorderBrush = Brushes.Black;
            row.Cells.Add(cell);
        }
        group.Rows.Add(row);
        signatures.RowGroups.Add(group);
        doc.Blocks.Add(signatures);
        return doc;
    }

    /// <summary>
    /// Contracts print full-page and always through the dialog.
    /// </summary>
    public static void PrintRentContract(RentContractRow r, RentUnit unit, string nationalId, IReadOnlyList<RentBillRow> bills) =>
        Print(BuildRentContract(r, unit, nationalId, bills), L.F("عقد إيجار {0}", r.Contract.Number), false, true);

    // ==================== جدول الأقساط (A4) ====================

    public static void PrintInstallmentPlan(InstallmentPlan plan, string customerName, string? customerPhone, IReadOnlyList<Installment> items)
    {
        // A4 width with 14 mm margins, printed full-page at the end of this method.
        var doc = NewDocument(210 * Mm, 14 * Mm, 11);
        var cur = AppSettings.Currency;
        doc.Blocks.Add(P(AppSettings.ShopName, 18, true, TextAlignment.Center, 2));
        var contact = string.Join(" — ", new[] { AppSettings.ShopAddress, AppSettings.ShopPhone }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        // The contact line is skipped when both address and phone are blank.
        if (contact.Length > 0)
            doc.Blocks.Add(P(contact, 10, false, TextAlignment.Center, 6));
        doc.Blocks.Add(P(L.F("جدول أقساط رقم {0}", plan.Number), 15, true, TextAlignment.Center, 8));
        doc.Blocks.Add(TwoColumns(new (string, string, bool)[]
        {
            (L.T("العميل"), customerName, true),
            (L.T("الهاتف"), customerPhone ?? "", false),
            (L.T("المبلغ"), $"{plan.Total:N2} {cur}", false),
            (L.T("المقدّم"), $"{plan.DownPayment:N2} {cur}", false),
            (L.T("عدد الأقساط"), plan.Count.ToString(), false),
            (L.T("فايدة %"), plan.InterestPct.ToString("0.##") + "%", false),
            (L.T("تاريخ الخطة"), plan.CreatedAt.ToString("yyyy/MM/dd"), false),
        }));

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 8) };
        // Six equal-width columns; the last is left blank for a receipt signature.
        for (int col = 0; col < 6; col++)
            table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var head = new TableRow();
        foreach (var h in new[] { "#", L.T("الميعاد"), L.T("القسط"), L.T("المدفوع"), L.T("الباقي"), L.T("توقيع الاستلام") })
            head.Cells.Add(Cell(h, true, TextAlignment.Center, Brushes.Gainsboro));
        group.Rows.Add(head);
        // Instalments are listed in sequence order, whatever order they were passed in.
        foreach (var inst in items.OrderBy(x => x.Seq))
        {
            var row = new TableRow();
            foreach (var text in new[]
                     {
                         inst.Seq.ToString(),
                         inst.DueDate.ToString("yyyy/MM/dd"),
                         inst.Amount.ToString("N2"),
                         inst.Paid > 0 ? inst.Paid.ToString("N2") : "",
                         Math.Max(0m, inst.Amount - inst.Paid).ToString("N2"),
                         "",
                     })
                row.Cells.Add(Cell(text, align: TextAlignment.Center));
            group.Rows.Add(row);
        }
        // The total row sums the per-row clamped remainders, not total amount minus total paid.
        // For example, amounts 500 and 500 with payments 600 and 0 give paid 600 and remaining 0 +
        // 500 = 500.
        var totalRow = new TableRow();
        foreach (var text in new[]
                 {
                     "",
                     L.T("الإجمالي"),
                     items.Sum(x => x.Amount).ToString("N2"),
                     items.Sum(x => x.Paid).ToString("N2"),
                     items.Sum(x => Math.Max(0m, x.Amount - x.Paid)).ToString("N2"),
                     "",
                 })
            totalRow.Cells.Add(Cell(text, true, TextAlignment.Center));
        group.Rows.Add(totalRow);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);

        // The acknowledgement paragraph has a 40-unit bottom margin, which leaves space before the
        // signature lines.
        doc.Blocks.Add(P(L.T("أقر أنا الموقّع أدناه باستلام البضاعة وبالالتزام بسداد الأقساط في مواعيدها المذكورة."),
                         10, false, TextAlignment.Left, 40));
        var signatures = new Table { CellSpacing = 30 };
        signatures.Columns.Add(new TableColumn());
        signatures.Columns.Add(new TableColumn());
        var signGroup = new TableRowGroup();
        var signRow = new TableRow();
        foreach (var side in new[] { L.T("توقيع العميل"), L.T("توقيع المحل") })
        {
            // As in the rent contract, each signature cell swaps the bottom rule for a top line to
            // sign above.
            var cell = Cell(side, align: TextAlignment.Center);
            cell.BorderThickness = new Thickness(0, 0.8, 0, 0);
            cell.BorderBrush = Brushes.Black;
            signRow.Cells.Add(cell);
        }
        signGroup.Rows.Add(signRow);
        signatures.RowGroups.Add(signGroup);
        doc.Blocks.Add(signatures);
        // Instalment schedules print full-page through the dialog.
        Print(doc, L.F("جدول أقساط {0}", plan.Number), false, true);
    }

    // ==================== التقارير ====================

    public static void PrintReport(ReportResult report)
    {
        // A4 width with 12 mm margins, printed full-page.
        var doc = NewDocument(210 * Mm, 12 * Mm, 11);
        doc.Blocks.Add(P(AppSettings.ShopName, 18, true, TextAlignment.Center, 2));
        doc.Blocks.Add(P(report.Title, 16, true, TextAlignment.Center, 2));
        doc.Blocks.Add(P(L.F("{0} — طُبع في {1:yyyy/MM/dd HH:mm}", report.Period, DateTime.Now), 10, false, TextAlignment.Center, 8));
        // The summary block is shown only when the report has summary items, and highlighted ones
        // are bold.
        if (report.Summary.Count > 0)
            doc.Blocks.Add(TwoColumns(report.Summary.Select(s => (s.Label, s.Value, s.Highlight))));

        var data = report.Table;
        // The font drops to 8.5 for reports with more than nine columns, so wide tables fit the
        // page.
        var table = new Table { CellSpacing = 0, FontSize = data.Columns.Count > 9 ? 8.5 : 10 };
        // One equal-width column per data column, with a header row of column names on a light
        // grey fill.
        foreach (DataColumn column in data.Columns)
            table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var head = new TableRow();
        foreach (DataColumn column in data.Columns)
            head.Cells.Add(Cell(column.ColumnName, true, bg: Brushes.Gainsboro));
        group.Rows.Add(head);
        foreach (DataRow dataRow in data.Rows)
        {
            var row = new TableRow();
            foreach (DataColumn column in data.Columns)
                row.Cells.Add(Cell(Format(dataRow[column])));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
        // Reports print full-page, always through the dialog.
        Print(doc, report.Title, false, true);
    }

    /// <summary>تنسيق قيمة خلية التقرير للطباعة.</summary>
    public static string Format(object? value) => value switch
    {
        decimal d => d.ToString("#,0.###"),
        double d => d.ToString("#,0.###"),
        null => "",
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Label printing is handed to LabelPrinter and does not build a FlowDocument here.
    /// </summary>
    public static void PrintLabels(IReadOnlyList<LabelItem> items) => LabelPrinter.Print(items);
}
