using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Frame-by-frame recorder — pipe the main window into ffmpeg as it *actually* renders.
/// Renders into an offscreen buffer with DrawingContext (no screen capture, no resizing),
/// so every frame is captured at the cadence anyway. If rendering a frame takes more than
/// a frame time, the last frame is simply repeated — the video stays at a
/// constant fps and the real playback time is exact by construction.
/// </summary>
internal sealed class FrameRecorder
{
    /// <summary>
    /// Fixed output size; each frame is W × H × 4 bytes of BGRA, so 1920 × 1080 × 4 = 8,294,400
    /// bytes.
    /// </summary>
    private const int W = 1920, H = 1080;
    private readonly Window _main;
    private readonly Process _ffmpeg;
    private readonly Stream _pipe;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = new();
    private readonly byte[] _buffer = new byte[W * H * 4];
    private readonly double _frameMs;
    private long _written;
    private bool _rendering;

    public Point Cursor { get; set; }
    public long StartedAt { get; private set; }

    public FrameRecorder(Window main, string outFile, int fps = 15)
    {
        _main = main;
        _frameMs = 1000.0 / fps;
        var psi = new ProcessStartInfo("ffmpeg")
        {
            RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true
        };
        // The raw frame format and size here must match the buffer layout written by Render, or
        // ffmpeg misreads every frame.
        foreach (var arg in $"-y -v error -f rawvideo -pix_fmt bgra -s {W}x{H} -framerate {fps} -i - -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p".Split(' '))
            psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add(outFile);
        // ffmpeg must be on the path; the output file goes last as its own argument, so spaces in
        // it stay intact.
        _ffmpeg = Process.Start(psi)!;
        _pipe = _ffmpeg.StandardInput.BaseStream;
        // Ticking at half the frame time keeps each due frame from slipping by up to a whole
        // frame; at 15 fps the interval is about 33 ms.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(_frameMs / 2) };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _clock.Start();
        _timer.Start();
        Tick();
    }

    public void Stop()
    {
        _timer.Stop();
        // One final tick writes any frames due up to the stop moment before the pipe closes.
        Tick();
        _pipe.Flush();
        // Closing stdin signals end of input, so ffmpeg can finish the file; the wait is capped at
        // two minutes.
        _pipe.Close();
        _ffmpeg.WaitForExit(120_000);
    }

    private void Tick()
    {
        // Guards against reentry if a tick arrives while a frame is still being rendered or
        // written.
        if (_rendering) return;
        // Frames due count the one at time zero; for example 100 ms at 15 fps gives floor(100 /
        // 66.7) + 1 = 2.
        long due = (long)(_clock.Elapsed.TotalMilliseconds / _frameMs) + 1;
        if (due <= _written) return;

        _rendering = true;
        try
        {
            Render();
            // If time ran ahead, the same picture is written repeatedly to fill every missed slot,
            // keeping the stream's timing exact.
            while (_written < due) { _pipe.Write(_buffer, 0, _buffer.Length); _written++; }
        }
        finally { _rendering = false; }
    }

    /// <summary>
    /// Content origin of a window in screen px. ActualWidth is layout space; under RTL with
    /// mirrored devices the visual sits on the other side, so take the leftmost of its two
    /// top corners.
    /// </summary>
    private static Point ContentOrigin(Window w)
    {
        var el = (FrameworkElement)w.Content;
        var a = el.PointToScreen(new Point(0, 0));
        var b = el.PointToScreen(new Point(el.ActualWidth, 0));
        // The smaller X of the two corners is the visual left edge whether or not the content is
        // mirrored.
        return new Point(Math.Min(a.X, b.X), a.Y);
    }

    /// <summary>
    /// A visual drawn into the frame at the given rect, mirrored when it flows right-to-left.
    /// </summary>
    private static void DrawContent(DrawingContext ctx, FrameworkElement el, Rect rect)
    {
        // Mirrors around the rect's centre so right-to-left content lands in place rather than
        // reflected off the frame.
        if (el.FlowDirection == FlowDirection.RightToLeft)
            ctx.PushTransform(new ScaleTransform(-1, 1, rect.X + rect.Width / 2, 0));
        ctx.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top }, null, rect);
        // Pops only when a transform was pushed, keeping the push and pop balanced.
        if (el.FlowDirection == FlowDirection.RightToLeft) ctx.Pop();
    }

    private static readonly Brush Shadow = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0));
    private static readonly Brush TitleBar = new SolidColorBrush(Color.FromRgb(247, 244, 238));
    private static readonly Geometry Arrow = Geometry.Parse("M0,0 L0,22 L6,16 L10,25 L13,24 L9,15 L17,15 Z");

    private void Render()
    {
        // Every window and the cursor are placed relative to the main content's screen origin.
        var origin = ContentOrigin(_main);
        var dpi = VisualTreeHelper.GetDpi(_main);
        var vis = new DrawingVisual();
        using (var ctx = vis.RenderOpen())
        {
            ctx.DrawRectangle(_main.Background ?? Brushes.White, null, new Rect(0, 0, W, H));

            if (_main.Content is FrameworkElement root)
                DrawContent(ctx, root, new Rect(0, 0, root.ActualWidth, root.ActualHeight));

            foreach (var win in Application.Current.Windows.OfType<Window>()
                     .Where(w => w != _main && w.IsVisible && w.Content is FrameworkElement))
            {
                var el = (FrameworkElement)win.Content;
                var lt = ContentOrigin(win);
                var rect = new Rect((lt.X - origin.X) / dpi.DpiScaleX, (lt.Y - origin.Y) / dpi.DpiScaleY, el.ActualWidth, el.ActualHeight);
                // Other visible windows are drawn on top with a fake shadow and title bar, since
                // their own chrome is not part of their content.
                ctx.DrawRectangle(Shadow, null, new Rect(rect.X - 4, rect.Y - 30, rect.Width + 16, rect.Height + 42));
                ctx.DrawRectangle(TitleBar, new Pen(Brushes.Silver, 1), new Rect(rect.X - 1, rect.Y - 32, rect.Width + 2, 32));
                if (!string.IsNullOrEmpty(win.Title))
                {
                    var ft = new FormattedText(win.Title, System.Globalization.CultureInfo.CurrentUICulture,
                        FlowDirection.RightToLeft, new Typeface("Segoe UI"), 13, Brushes.Black, 1.0);
                    ctx.DrawText(ft, new Point(rect.Right - 12, rect.Y - 24));
                }
                ctx.DrawRectangle(win.Background ?? Brushes.White, null, rect);
                DrawContent(ctx, el, rect);
            }

            // Cursor is set from outside in screen pixels and is moved into frame coordinates
            // here.
            ctx.PushTransform(new TranslateTransform((Cursor.X - origin.X) / dpi.DpiScaleX, (Cursor.Y - origin.Y) / dpi.DpiScaleY));
            ctx.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 1.4), Arrow);
            ctx.Pop();
        }

        var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(vis);
        // Stride is W × 4 bytes per row, matching the rawvideo size passed to ffmpeg.
        bmp.CopyPixels(_buffer, W * 4, 0);
    }
}
