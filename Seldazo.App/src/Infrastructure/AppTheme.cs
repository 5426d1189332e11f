using System.Windows;
using System.Windows.Media;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// ألوان التطبيق: بنبني درجات الإبراز (Accent) والحبر (Charcoal) من لونين، وبنستبدلها
/// في قاموس الموارد العام للتطبيق. كل الواجهات بتاخد ألوانها من نفس القاموس، فتتلوّن كلها مرة واحدة.
/// </summary>
public static class AppTheme
{
    /// <summary>لون الإبراز الافتراضي.</summary>
    public const string DefaultAccent = "#0F8A7E";

    /// <summary>لون الحبر الافتراضي (الخلفية الداكنة).</summary>
    public const string DefaultInk = "#13202B";

    /// <summary>بيبني كل مفاتيح الألوان من لون الإبراز ولون الحبر (hex). القيمة الفاضية
    /// أو الغلط بترجع للون الافتراضي.
    /// • AccentLight / AccentSoft ⇒ درجات فاتحة من الإبراز.
    /// • OnAccent     ⇒ لون النص فوق الإبراز (الحبر على الإبراز الفاتح، أبيض على الداكن).
    /// • Charcoal / CharcoalLight ⇒ الحبر ونسخة أفتح منه.</summary>
    public static Dictionary<string, Color> Palette(string accentHex, string inkHex)
    {
        // An empty or unparsable colour falls back to the default. The default constants are valid
        // hex, so the `!` on their parse always holds.
        var accent = Parse(accentHex) ?? Parse(DefaultAccent)!.Value;
        var ink = Parse(inkHex) ?? Parse(DefaultInk)!.Value;

        // الإبراز الفاتح جدًا بيتغمّق تدريجيًا لحد ما يبقى ظاهر على الخلفية الفاتحة،
        // والحبر كمان بيتغمّق لحد ما يبقى داكن كفاية.
        int guard = 0;
        // Each pass moves the accent 12% toward black until its luma is at most 0.38. The loop
        // stops after 30 passes, so it always ends. For example, pure white becomes 224,224,224
        // after one pass.
        while (guard++ < 30 && Luma(accent) > AccentLightMax)
            accent = Mix(accent, Colors.Black, 0.12);
        guard = 0;
        // The ink is darkened 20% toward black per pass until its luma is at most 0.07, again
        // capped at 30 passes.
        while (guard++ < 30 && Luma(ink) > CharcoalLuma)
        {
            ink = Mix(ink, Colors.Black, 0.2);
        }

        // The dark accent is 22% toward black. For example, 100 on a channel becomes 78.
        var dark = Mix(accent, Colors.Black, 0.22);
        return new Dictionary<string, Color>
        {
            ["AccentColor"]      = accent,
            ["AccentDarkColor"]  = dark,
            ["Accent"]           = accent,
            ["AccentDark"]       = dark,
            ["AccentLight"]      = Mix(accent, Colors.White, 0.80),
            ["AccentSoft"]       = Mix(accent, Colors.White, 0.93),

            ["Charcoal"]         = ink,
            ["CharcoalLight"]    = Mix(ink, Colors.White, 0.07),
            ["CharcoalColor"]    = ink,
            ["CharcoalLightColor"] = Mix(ink, Colors.White, 0.07),

            ["OnAccent"]         = Luma(accent) >= OnAccentShiftAt ? ink : Colors.White,

            ["SideHover"]        = Mix(ink, Colors.White, 0.12),
        };
    }

    /// <summary>حدود السطوع النسبي (Luma = 0.2126R + 0.7152G + 0.0722B).</summary>
    private const double AccentLightMax = 0.38;
    /// <summary>
    /// These thresholds are compared with the linearised luma from Luma, which runs from 0 (black)
    /// to 1 (white), not with raw 0–255 channel values.
    /// </summary>
    private const double CharcoalLuma = 0.07;
    /// <summary>
    /// An accent with luma of 0.15 or more gets ink text, and a darker one gets white text. The
    /// accent never exceeds 0.38 here, so only this band decides.
    /// </summary>
    private const double OnAccentShiftAt = 0.15;

    /// <summary>بيطبّق الألوان المحفوظة في الإعدادات على موارد التطبيق، وبيعيد تحميل
    /// قواميس الثيم عشان تاخد الألوان الجديدة. لو مفيش ألوان مخصّصة ما بيعملش حاجة.</summary>
    public static void Apply()
    {
        var accent = Core.Services.AppSettings.AppColor;
        var ink = Core.Services.AppSettings.AppInk;
        // Nothing happens only when both settings are blank. If just one is set, the other takes
        // its default inside Palette.
        if (string.IsNullOrWhiteSpace(accent) && string.IsNullOrWhiteSpace(ink)) return;
        var res = Application.Current?.Resources;
        if (res == null)
            return;
        var palette = Palette(accent, ink);

        // A fresh copy of Colors.xaml is loaded, and the palette keys overwrite its entries. Any
        // key in the file that the palette does not produce keeps its file value.
        var colorsSource    = new ResourceDictionary {
            Source = new Uri("/Seldazo;component/Themes/Colors.xaml", UriKind.Relative) };

        foreach (var (key, color) in palette)
        {
            // مفاتيح *Color بتتخزّن كلون، والباقي كفرشاة مجمّدة.
            colorsSource[key] = key.EndsWith("Color") ? color : Frozen(color);
        }

        // Every merged dictionary is dropped, including any added elsewhere. Re-adding Theme and
        // Templates after the colours makes them resolve against the new values.
        res.MergedDictionaries.Clear();
        res.MergedDictionaries.Add(colorsSource);  // الألوان الأول عشان الثيم والقوالب تعتمد عليها
        res.MergedDictionaries.Add(new ResourceDictionary {
            Source = new Uri("/Seldazo;component/Themes/Theme.xaml", UriKind.Relative) });
        res.MergedDictionaries.Add(new ResourceDictionary {
            Source = new Uri("/Seldazo;component/Themes/Templates.xaml", UriKind.Relative) });
    }

    // ---------- Presets ----------
    public sealed record Preset(string Name, string Accent, string Ink)
    {
        /// <summary>Sample brush for showcasing the preset in the styling selector.</summary>
        public Brush AccentBrush => Frozen(Parse(Accent) ?? Colors.Teal);
        /// <summary>
        /// An unparsable preset hex still shows a sample (teal or black) instead of throwing.
        /// </summary>
        public Brush InkBrush => Frozen(Parse(Ink) ?? Colors.Black);
    }

    /// <summary>الثيمات الجاهزة اللي بتظهر في شاشة الاختيار.</summary>
    public static IReadOnlyList<Preset> Presets { get; } =
    [
        new(Core.Localization.L.T("أخضر فيروزي"), DefaultAccent, DefaultInk),
        new(Core.Localization.L.T("أزرق ملكي"), "#1E63D6", "#0F1E3D"),
        new(Core.Localization.L.T("أحمر"), "#D93A3A", "#2A1215"),
        new(Core.Localization.L.T("برتقالي"), "#F07A1A", "#2B1A0E"),
        new(Core.Localization.L.T("أخضر طازج"), "#2E9D4A", "#13281A"),
        new(Core.Localization.L.T("بنفسجي"), "#7B3FC4", "#1E1433"),
        new(Core.Localization.L.T("وردي"), "#E0457B", "#2D1220"),
        new(Core.Localization.L.T("ذهبي"), "#C8962E", "#1F1A12"),
        new(Core.Localization.L.T("أسود أنيق"), "#333A40", "#111416"),
    ];

    // ---------- helpers ----------
    /// <summary>بيحوّل hex (زي "#RRGGBB") للون، أو null لو فاضي أو غلط.</summary>
    public static Color? Parse(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;
        try
        {
            // ColorConverter accepts any string it understands, not only "#RRGGBB". Any failure is
            // turned into null.
            return (Color)ColorConverter.ConvertFromString(hex.Trim())!;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Alpha is dropped, so the output is always "#RRGGBB".
    /// </summary>
    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        // A frozen brush cannot be modified and can be read from any thread.
        b.Freeze();
        return b;
    }

    /// <summary>مزج خطي بين لونين بنسبة t.</summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (System.Byte)System.Math.Round(a.R + (b.R - a.R) * t),
        (System.Byte)System.Math.Round(a.G + (b.G - a.G) * t),
        (System.Byte)System.Math.Round(a.B + (b.B - a.B) * t));

    private static double Luma(Color c)
    {
        // السطوع النسبي في sRGB.
        static double Ch(byte v)
        {
            var x = v / 255.0;
            // This is the sRGB transfer curve. For example, channel 128 → x≈0.502 → ≈0.216 linear.
            return x <= 0.03928 ? x / 12.92 : System.Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        // Pure green gives 0.7152, pure blue 0.0722, and white gives 1.
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }
}
