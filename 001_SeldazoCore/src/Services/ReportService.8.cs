namespace Seldazo.Core.Services;

public static partial class ReportService
{
}
