using System.Windows.Markup;
using Seldazo.Core.Localization;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Show localized text in XAML:  Header="{l:T greeting}". The key is the
/// source string; the localized text is looked up when the markup is loaded.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// Lets XAML pass the key positionally, as in {l:T greeting}, and still round-trip it as a
    /// constructor argument.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }
    public TExtension(string key) => Key = key;

    /// <summary>
    /// The lookup happens once per load, so a language switch does not update text already shown.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
