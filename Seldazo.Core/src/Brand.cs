namespace Seldazo.Core;

/// <summary>اسم البرنامج اللي بيظهر في الواجهة وأسماء الملفات.</summary>
public static class Brand
{
    public const string Name = "Seldazo";
}
