using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

// Label printing. No borders.
// Two paths: WPF printer (one page per label) or ZPL (thermal label printer).
public static class LabelPrinter
{
    /// <summary>
    /// 96 / 25.4, so a 50 mm label is about 189 px wide.
    /// </summary>
    private const double Mm = 3.7795275590551185; // px per mm at 96 DPI
    // Available label sizes. "custom" uses manual width/height.
    public static IReadOnlyList<Option<string>> Sizes { get; } = new List<Option<string>>
    {
        new("50x25", L.T("50×25 مم (عادي)")),
        new("40x20", L.T("40×20 مم (صغير)")),
        new("38x25", L.T("38×25 مم (رف)")),
        new("58x40", L.T("58×40 مم (كبير)")),
        new("custom", L.T("مقاس مخصص")),
    };

    /// <summary>
    /// Unknown or empty setting falls back to 50×25. Custom sizes are clamped, so a width of 200
    /// prints at 120 mm and a height of 5 prints at 8 mm.
    /// </summary>
    public static (double W, double H) SizeMm() => AppSettings.LabelSize switch
    {
        "40x20" => (40, 20),
        "38x25" => (38, 25),
        "58x40" => (58, 40),
        "custom" => ((double)Math.Clamp(AppSettings.LabelWidthMm, 15, 120),
                     (double)Math.Clamp(AppSettings.LabelHeightMm, 8, 80)),
        _ => (50, 25),
    };

    private static TextBlock Text(string text, double pt, bool bold = false, FlowDirection? dir = null)
        => new()
        {
            Text = text,
            FontSize = pt * 96.0 / 72.0, // points → pixels
            // Light labels print as blurry and faint gray — semi-bold between both extremes.
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = Brushes.Black,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FlowDirection = dir ?? (L.IsEnglish ? FlowDirection.LeftToRight : FlowDirection.RightToLeft),
        };

    private static System.Windows.Controls.Image Barcode(string code, double width, double height)
        => new()
        {
            Source = PrintService.BarcodeImage(code, 40),
            Width = width, Height = height,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

    // Full label layout — sizes relatively to fit small (38×25, 40×20) and big (58×40).
    public static FrameworkElement Build(LabelItem item)
    {
        var (w, h) = SizeMm();
        var grid = new Grid
        {
            Width = w * Mm, Height = h * Mm,
            Background = Brushes.White,
            FlowDirection = FlowDirection.LeftToRight, // مسارات الطباعة دايماً LTR
        };
        TextOptions.SetTextFormattingMode(grid, TextFormattingMode.Display); // sharp small text
        // Text scales to label size: the standard 50×25 takes the average scale, and smaller/larger takes less/more.
        double scale = Math.Clamp(h / 25.0, 0.75, 1.8);

        // Even padding on all sides so the barcode isn't pressed against the edge or cut off.
        var col = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1.5 * Mm, 0.8 * Mm, 1.5 * Mm, 0.8 * Mm),
        };
        if (AppSettings.LabelShowShop)
            col.Children.Add(Text(AppSettings.ShopName, 6.5 * scale, bold: true));
        col.Children.Add(Text(item.Name, 7 * scale));
        if (AppSettings.LabelShowPrice)
            col.Children.Add(Text($"{item.Price:#,0.00} {AppSettings.Currency}"
                                  + (item.Extra != null ? " / " + item.Extra : ""),
                9 * scale, bold: true));
        // Barcode width leaves 3 mm each side. On 50×25 it is 44 mm wide and 7.5 mm high.
        col.Children.Add(Barcode(item.Barcode, (w - 6) * Mm, (h * 0.3) * Mm)); // 30% height
        col.Children.Add(Text(item.Barcode, 6 * scale, dir: FlowDirection.LeftToRight)); // digits readable LTR

        grid.Children.Add(col);
        return grid;
    }

    // Element preview only — without AddChild wrapper (PageContent is for documents only).
    public static FrameworkElement Preview() => Build(
        new LabelItem(L.T("صنف تجريبي"), "2000000000015", 25.5m, L.T("قطعة")));

    public static void Print(IReadOnlyList<LabelItem> labels)
    {
        // An empty list returns before any dialog or printer lookup.
        if (labels.Count == 0) return;
        if (PrintService.Suppress) return;
        if (AppSettings.LabelMode == "zpl")
        {
            PrintZpl(labels);
            return;
        }

        var dlg = new PrintDialog();
        var q = FindQueue(AppSettings.LabelPrinter);
        // A configured printer that is found skips the dialog. Otherwise cancelling the dialog
        // prints nothing.
        if (q != null)
            dlg.PrintQueue = q;
        else if (dlg.ShowDialog() != true)
            return;

        var (w, h) = SizeMm();
        var doc = new FixedDocument();
        // The paginator page size must match each FixedPage so the driver receives one label-sized
        // page per item.
        doc.DocumentPaginator.PageSize = new Size(w * Mm, h * Mm);

        foreach (var item in labels)
        {
            var page = new FixedPage { Width = w * Mm, Height = h * Mm, Background = Brushes.White };
            var el = Build(item);
            page.Children.Add(el);
            var pc = new PageContent();
            ((IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }

        dlg.PrintDocument(doc.DocumentPaginator,
            labels.Count == 1 ? L.T("تيكيت ") + labels[0].Barcode
            : L.F("{0} تيكيت", labels.Count));
    }

    // Names of all printers on this device (normal + network) — for the printer selection list.
    public static List<string> Printers()
    {
        try
        {
            using var server = new LocalPrintServer();
            var q = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections,
            });
            // Sorted by full name so the selection list is stable.
            return q.Select(p => p.FullName).OrderBy(n => n).ToList();
        }
        catch { return new(); }
    }

    // Find printer by exact name, otherwise null (the dialog opens).
    internal static PrintQueue? FindQueue(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            // Unlike Printers(), the server is not disposed here because the returned queue
            // belongs to it.
            var server = new LocalPrintServer();
            return server.GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections,
                })
                .FirstOrDefault(p =>
                    string.Equals(p.FullName, name, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>
    /// ZPL label source for thermal label printers. Arabic text can't be drawn with ZPL's built-in fonts,
    /// so the same WPF layout (Build) is rendered into a monochrome image and embedded into ZPL as a
    /// graphic (^GFA) — Arabic stays visible. Size is calculated in dots from AppSettings.LabelDpi.
    /// </summary>
    public static string Zpl(LabelItem item)
    {
        int dpi = AppSettings.LabelDpi;
        var (wMm, hMm) = SizeMm();
        // Dots from millimetres: 50 mm at 203 dpi gives 400 dots, and 25 mm gives 200 dots.
        int w = (int)Math.Round(wMm / 25.4 * dpi);
        int h = (int)Math.Round(hMm / 25.4 * dpi);

        var el = Build(item);
        TextOptions.SetTextRenderingMode(el, TextRenderingMode.Aliased); // hard edges for monochrome output

        // Render with full dot resolution — size per dot DPI (96/dpi WPF units per dot).
        el.Measure(new Size(el.Width, el.Height));
        el.Arrange(new Rect(0, 0, el.Width, el.Height));
        el.UpdateLayout();
        var bmp = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(el);
        int stride = w * 4;
        var px = new byte[stride * h];
        bmp.CopyPixels(px, stride, 0);

        // Each row is packed 8 dots per byte and rounded up. 400 dots gives 50 bytes; 401 gives 51
        // with the trailing bits left white.
        int rowBytes = (w + 7) / 8;
        var sb = new System.Text.StringBuilder(rowBytes * h * 2);
        for (int y = 0; y < h; y++)
            for (int xb = 0; xb < rowBytes; xb++)
            {
                int value = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = xb * 8 + bit;
                    if (x >= w) continue;
                    int i = y * stride + x * 4;
                    // Luma uses weights 0.299/0.587/0.114. Pixels darker than 150 of 255 become
                    // black dots, with MSB as the leftmost dot.
                    bool dark = px[i + 3] != 0 // fully transparent pixel = white
                        && (px[i + 2] * 299 + px[i + 1] * 587 + px[i] * 114) / 1000 < 150;
                    if (dark) value |= 0x80 >> bit;
                }
                sb.Append(value.ToString("X2"));
            }

        // ^GFA takes the byte count twice (binary and total) plus bytes per row. The hex text is
        // twice that length.
        int total = rowBytes * h;
        var zpl = new System.Text.StringBuilder();
        // ^CI28 selects UTF-8, matching the encoding used when sending.
        zpl.Append("^XA^CI28^PW").Append(w).Append("^LL").Append(h).Append("^LH0,0\n");
        zpl.Append("^FO0,0^GFA,").Append(total).Append(',')
            .Append(total).Append(',').Append(rowBytes).Append(',').Append(sb).Append("^FS\n");
        zpl.Append("^PQ1^XZ\n");
        return zpl.ToString();
    }

    private static void PrintZpl(IReadOnlyList<LabelItem> labels)
    {
        var name = AppSettings.LabelPrinter;
        // ZPL has no dialog fallback, so a missing printer name is an error the caller must show.
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException(
                L.T("اختار طابعة التيكيت من الإعدادات ← التيكيت والباركود"));
        // One job holds all labels concatenated, each as its own ^XA…^XZ block.
        var zpl = string.Concat(labels.Select(Zpl));
        RawPrinter.Send(name, System.Text.Encoding.UTF8.GetBytes(zpl), L.F("{0} تيكيت", labels.Count));
    }
}
