using System.Windows;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Language-aware helpers for code that builds text / flow direction in
/// ViewModels. In English everything is LTR; otherwise the layout is RTL.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Only English yields left-to-right; every other interface language yields right-to-left.
    /// </summary>
    public static FlowDirection Flow =>
        Seldazo.Core.Localization.L.IsEnglish ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
}
