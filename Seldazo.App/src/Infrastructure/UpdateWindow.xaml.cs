using System.Diagnostics;
using System.Windows;
using Seldazo.Core.Localization;

namespace Seldazo.App.Infrastructure;

/// <summary>عرض تحديث جديد: تثبيت دلوقتي (تحميل ثم استبدال وإعادة تشغيل) أو بعدين.</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;

    public UpdateWindow(UpdateInfo info)
    {
        InitializeComponent();
        _info = info;
        VersionText.Text = L.F("النسخة الجديدة: {0} — نسختك الحالية: {1}", info.Version, UpdateService.CurrentVersion);
        NotesText.Text = info.Notes;
    }

    /// <summary>Shows the offer; an offer already open is brought forward instead.</summary>
    public static void Offer(UpdateInfo info, Window? owner)
    {
        var open = Application.Current.Windows.OfType<UpdateWindow>().FirstOrDefault();
        if (open != null) { open.Activate(); return; }
        var w = new UpdateWindow(info);
        // Owner can only be a window that has been shown.
        if (owner is { IsVisible: true }) w.Owner = owner;
        w.Show();
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = LaterButton.IsEnabled = false;
        Bar.Value = 0;
        Bar.Visibility = Visibility.Visible;
        StatusText.Text = L.T("جاري تحميل التحديث...");
        try
        {
            var file = await UpdateService.DownloadAsync(_info, new Progress<double>(v => Bar.Value = v));
            var target = Environment.ProcessPath ?? throw new InvalidOperationException(L.T("تعذر تحديد مكان البرنامج"));
            // The script waits for this process to exit, swaps the exe and starts the new one.
            var script = UpdateService.WriteApplyScript(Environment.ProcessId, file, target, Path.GetDirectoryName(file)!);
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
            App.ShutdownForUpdate();
        }
        catch (Exception ex)
        {
            Guard.Log(ex);
            // A wrong hash or a missing path carries its own message; anything else is a download failure.
            StatusText.Text = ex is InvalidOperationException
                ? ex.Message
                : L.T("تعذر تحميل التحديث — اتأكد من الإنترنت وحاول تاني");
            Bar.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = LaterButton.IsEnabled = true;
        }
    }

    private void OnLater(object sender, RoutedEventArgs e) => Close();
}
