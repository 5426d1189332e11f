using System.IO;
using System.Media;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Short ding played when a code is scanned into the till. It's a synthesised sine-tone WAV
/// built once in memory; nothing to ship.
/// Gate: <c>AppSettings.PosSound</c>.
/// </summary>
public static class PosBeep
{
    static SoundPlayer? _player;

    static SoundPlayer Build()
    {
        const int rate = 22050;
        const double dur = 0.075;                  // seconds
        // 22050 × 0.075 gives 1653 samples.
        int n = (int)(rate * dur);
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size is 36 header bytes after this field plus 2 bytes per 16-bit mono sample.
            bw.Write(36 + n * 2);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16); bw.Write((short)1); bw.Write((short)1);          // PCM, mono
            // Byte rate is rate × 2 and block align is 2, matching 16-bit mono.
            bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(n * 2);
            const double f = 1500;                 // steady tone
            for (int i = 0; i < n; i++)
            {
                // Linear fade over about 176 samples (8 ms) at each end, so the tone starts and
                // stops without a click.
                double env = Math.Min(1.0, Math.Min(i, n - i) / (rate * 0.008));   // click-free edges
                double v = Math.Sin(2 * Math.PI * f * i / rate) * 9000 * env;
                bw.Write((short)v);
            }
            bw.Flush();
        }
        // The bytes are copied into a fresh stream because ms is disposed when Build returns,
        // while the player keeps reading its own stream.
        var p = new SoundPlayer(new MemoryStream(ms.ToArray()));
        p.Load();
        return p;
    }

    /// <summary>Play the ding (no-op when PosSound is off; never throws).</summary>
    public static void Play()
    {
        if (!AppSettings.PosSound) return;
        // Built lazily on first play and then reused; any failure is swallowed so scanning never
        // stops over sound.
        try { (_player ??= Build()).Play(); } catch { }
    }
}
