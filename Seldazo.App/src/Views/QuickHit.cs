namespace Seldazo.App.Views;

/// <summary>One hit in the quick-find box.</summary>
public sealed record QuickHit(string Group, string Label, string? Sub, Action Open)
{
    /// <summary>
    /// Kind returns the same value as Group.
    /// </summary>
    public string Kind => Group;
}
