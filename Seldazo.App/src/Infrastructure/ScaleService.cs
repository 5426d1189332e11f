/*
 * Keeps one shared connection to the serial scale set in AppSettings and turns its ASCII output
 * into weights. The port's DataReceived handler appends chunks to a buffer, parses every complete
 * line up to the last CR or LF and keeps the partial tail for the next chunk. Parse takes the
 * first number in a line, decides whether it is stable, stores LastWeight and LastStable and
 * raises WeightReceived through the application dispatcher. Start calls Stop first, and failures
 * are recorded in LastError rather than thrown.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

/// <summary>Reads weights from a serial scale, one line per reading.</summary>
public sealed partial class ScaleService : IDisposable
{
    public static ScaleService Instance { get; } = new();

    SerialPort? _port;
    readonly StringBuilder _buffer = new();
    /// <summary>Last parsed weight. Lines without a number do not advance it.</summary>
    decimal? _previous;

    /// <summary>Raised on the UI thread with (kg, stable) for every parsed reading.</summary>
    public event Action<decimal, bool>? WeightReceived;

    public bool IsConnected => _port?.IsOpen == true;
    public decimal LastWeight { get; private set; }
    public bool LastStable { get; private set; }
    public string? LastError { get; private set; }

    public static string[] AvailablePorts() => System.IO.Ports.SerialPort.GetPortNames().OrderBy(p => p).ToArray();

    /// <summary>Open the configured port. Safe to call again after a settings
    /// change; does nothing when the scale is switched off.</summary>
    public bool Start()
    {
        // Closing any earlier port first lets Start be called again after settings change.
        Stop();
        if (!AppSettings.ScaleEnabled) return false;
        try
        {
            _port = new SerialPort(AppSettings.ScalePort, AppSettings.ScaleBaud)
            {
                // Scales talk ASCII; anything else is line noise.
                Encoding = Encoding.ASCII,
                ReadTimeout = 500
            };
            _port.DataReceived += OnData;
            _port.Open();
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = L.F("تعذر الاتصال بالميزان على {0}: {1}", AppSettings.ScalePort, ex.Message);
            _port = null;
            return false;
        }
    }

    public void Stop()
    {
        if (_port == null) return;
        try
        {
            _port.DataReceived -= OnData;
            if (_port.IsOpen) _port.Close();
            _port.Dispose();
        }
        catch { }
        _port = null;
    }

    void OnData(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            var chunk = _port?.ReadExisting();
            if (string.IsNullOrEmpty(chunk)) return;
            _buffer.Append(chunk);
            var text = _buffer.ToString();
            var lastBreak = text.LastIndexOfAny(new[] { '\r', '\n' });
            if (lastBreak < 0)
            {
                // A run of data with no line break is discarded once it passes 256 characters, so
                // the buffer cannot grow without limit.
                if (_buffer.Length > 256) _buffer.Clear();
                return;
            }
            // Example: "12.5 kg\r\nST 12" yields the line "12.5 kg" and keeps "ST 12" buffered
            // until its line ends.
            var lines = text[..lastBreak].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            _buffer.Clear().Append(text[(lastBreak + 1)..]);
            foreach (var line in lines) Parse(line);
        }
        catch (Exception ex)
        {
            // The handler runs on the port's worker thread, so errors are stored instead of thrown
            // from it.
            LastError = ex.Message;
        }
    }

    void Parse(string line)
    {
        var m = NumberRegex().Match(line);
        if (!m.Success) return;
        // Spaces are removed and a comma becomes a point, for example "- 1,250" parses as -1.250.
        if (!decimal.TryParse(m.Value.Replace(" ", "").Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var weight)) return;
        var upper = line.ToUpperInvariant();
        // "ST" in a line marks it stable. Otherwise, unless the line contains "US", a reading
        // equal to the previous one counts as stable: 1.25 followed by 1.25 makes the second
        // reading stable.
        var stable = upper.Contains("ST") || (!upper.Contains("US") && _previous == weight);
        _previous = weight;
        LastWeight = weight;
        LastStable = stable;
        // The event is marshalled to the UI thread; with no Application it is not raised, but
        // LastWeight and LastStable are still updated.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => WeightReceived?.Invoke(weight, stable));
    }

    [GeneratedRegex(@"[-+]?\s*\d+(?:[.,]\d+)?")]
    private static partial Regex NumberRegex();

    public void Dispose() => Stop();
}
