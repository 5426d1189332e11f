using Seldazo.Core.Data;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// بيشغّل عملية من الواجهة: أي خطأ بيتسجّل في ملف اليوم وبيظهر للمستخدم برسالته،
/// والنتيجة بتقول لو العملية كملت.
/// </summary>
public static class Guard
{
    private static readonly object _lock = new();

    /// <summary>
    /// True when the action finished; false when it threw, after the error was logged and shown.
    /// </summary>
    public static bool Run(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            Log(ex);
            Dialogs.Error(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Appends a timestamped entry to the day's file under the logs folder. Called from background
    /// tasks too, so writes are serialised; a failure to write is swallowed.
    /// </summary>
    public static void Log(Exception ex)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Db.LogsFolder);
                File.AppendAllText(Path.Combine(Db.LogsFolder, $"{DateTime.Now:yyyy-MM-dd}.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch
        {
            // logging must never raise a second error
        }
    }
}
