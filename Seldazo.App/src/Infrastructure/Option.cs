namespace Seldazo.App.Infrastructure;

/// <summary>اختيار في قائمة: القيمة اللي بتتحفظ والاسم اللي بيظهر.</summary>
public sealed record Option<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
