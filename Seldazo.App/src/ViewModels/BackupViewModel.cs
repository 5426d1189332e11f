/*
 * Drives the backup screen: listing local backups, creating them through a save dialog or straight
 * into the backup folder, copying them out, and restoring from a file or from the list, plus an
 * online section for status, upload and download. Local restores, including one from a downloaded
 * cloud copy, all go through Restore, which reads the manifest, asks for confirmation, calls
 * BackupService.Restore and then restarts. Load re-reads the list, the folder and the last-backup
 * text after actions that change them.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Seldazo.App.Infrastructure;
using Seldazo.App.Licensing;
using Seldazo.Core;
using Seldazo.Core.Data;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class BackupViewModel : ObservableObject
{
    /// <summary>
    /// Shared by the save and open dialogs, with the brand name filled into the description.
    /// </summary>
    private static string Filter => L.F("نسخة {0} الاحتياطية (*.shrktybak)|*.shrktybak", Brand.Name);
    public string DatabasePath => Db.DatabasePath;

    [ObservableProperty] private List<BackupInfo> _backups = new();
    [ObservableProperty] private BackupInfo? _selected;
    /// <summary>
    /// These settings are read from AppSettings once, when the view model is built, and edits stay
    /// here until SaveSettings writes them back.
    /// </summary>
    [ObservableProperty] private bool _autoOnExit = AppSettings.AutoBackupOnExit;
    [ObservableProperty] private bool _autoDaily = AppSettings.AutoBackupDaily;
    [ObservableProperty] private int _keep = AppSettings.BackupKeep;
    [ObservableProperty] private string _folder = BackupService.Folder;
    [ObservableProperty] private string _lastBackup = "";

    public BackupViewModel()
    {
        Load();
        // The constructor does not await this, so it returns at once and the cloud fields fill in
        // when the request completes.
        _ = RefreshCloud();
    }

    private void Load()
    {
        Backups = BackupService.List();
        Folder = BackupService.Folder;
        var last = AppSettings.LastBackupAt;
        // Shows a "no backup yet" text when LastBackupAt is null, otherwise the formatted time.
        LastBackup = last is null ? L.T("لم يتم عمل نسخة احتياطية بعد")
            : L.F("آخر نسخة: {0:yyyy/MM/dd HH:mm}", last);
    }

    [RelayCommand]
    private void CreateAndDownload()
    {
        var dialog = new SaveFileDialog
        {
            Title = L.T("حفظ النسخة الاحتياطية"),
            Filter = Filter,
            FileName = BackupService.SuggestFileName("Backup"),
            AddExtension = true,
            DefaultExt = BackupService.Extension,
        };
        if (dialog.ShowDialog() != true) return;

        BackupManifest? m = null;
        // m is assigned inside the lambda, so the m! below relies on Guard.Run having run it and
        // returned true; on false the command stops with no reload or message.
        if (!Guard.Run(() => m = BackupService.CreateBackup(dialog.FileName, "manual"))) return;
        Load();
        Dialogs.Info(L.F("تم إنشاء النسخة الاحتياطية بنجاح ✓\n\n{0}\n\n", dialog.FileName)
                     + L.F("فواتير: {0} — أصناف: {1} — عملاء: {2}", m!.Invoices, m.Items, m.Customers));
    }

    [RelayCommand]
    private void CreateQuick()
    {
        string? path = null;
        // Writes into the backup folder without a dialog, and the returned path is added to the
        // confirmation.
        if (!Guard.Run(() => path = BackupService.AutoBackup("manual"))) return;
        Load();
        Dialogs.Info(L.T("تم إنشاء نسخة احتياطية في مجلد النسخ ✓\n") + path);
    }

    [RelayCommand]
    private void Download()
    {
        if (Selected == null) { Dialogs.Error(L.T("اختر نسخة من القائمة")); return; }
        var dialog = new SaveFileDialog
        {
            Title = L.T("تحميل النسخة"),
            Filter = Filter,
            FileName = Selected.FileName,
        };
        if (dialog.ShowDialog() != true) return;
        // Copies with overwrite on, so an existing file at the chosen path is replaced.
        if (Guard.Run(() => File.Copy(Selected.Path, dialog.FileName, true)))
            Dialogs.Info(L.T("تم حفظ النسخة في:\n") + dialog.FileName);
    }

    [RelayCommand]
    private void RestoreFromFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = L.T("اختر ملف النسخة الاحتياطية"),
            Filter = Filter,
        };
        if (dialog.ShowDialog() != true) return;
        Restore(dialog.FileName);
    }

    [RelayCommand]
    private void RestoreSelected()
    {
        if (Selected == null) { Dialogs.Error(L.T("اختر نسخة من القائمة")); return; }
        Restore(Selected.Path);
    }

    private void Restore(string path)
    {
        BackupManifest? m = null;
        // The manifest is read first so the confirmation can show shop, date, author, machine and
        // counts; an unreadable file stops here before any data is touched.
        if (!Guard.Run(() => m = BackupService.ReadManifest(path))) return;

        var ok = Dialogs.Confirm(
            L.T("⚠ استعادة نسخة احتياطية\n\n")
            + L.F("المحل: {0}\n", m!.ShopName)
            + L.F("تاريخ النسخة: {0:yyyy/MM/dd HH:mm}\n", m.CreatedAt)
            + L.F("بواسطة: {0} — جهاز: {1}\n", m.CreatedBy, m.Machine)
            + L.F("فواتير: {0} — أصناف: {1} — عملاء: {2}\n\n", m.Invoices, m.Items, m.Customers)
            + L.T("سيتم استبدال كل البيانات الحالية ببيانات هذه النسخة.\n")
            + L.T("(سيتم حفظ نسخة أمان من بياناتك الحالية أولاً تلقائياً)\n\n")
            + L.T("هل تريد المتابعة؟"),
            L.T("تأكيد الاستعادة"));
        if (!ok) return;

        string? safety = null;
        // The string returned here is shown as the file name of the safety copy.
        if (!Guard.Run(() => safety = BackupService.Restore(path))) return;

        Dialogs.Info(L.T("تمت الاستعادة بنجاح ✓\n\n")
                     + L.F("نسخة الأمان من البيانات السابقة محفوظة باسم:\n{0}\n\n", Path.GetFileName(safety!))
                     + L.T("سيتم إعادة تشغيل البرنامج الآن."));
        App.Restart();
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // Creating the folder first lets Explorer open it even before any backup exists.
        Directory.CreateDirectory(BackupService.Folder);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{BackupService.Folder}\"") { UseShellExecute = true });
    }

    [RelayCommand]
    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog { Title = L.T("اختر مجلد النسخ الاحتياطية") };
        if (dialog.ShowDialog() != true) return;
        // Only the view model changes; the folder is stored by SaveSettings.
        Folder = dialog.FolderName;
    }

    [RelayCommand]
    private void SaveSettings()
    {
        // A count below 3 is rejected before any setting is written, so nothing is partly saved.
        if (Keep < 3) { Dialogs.Error(L.T("عدد النسخ المحفوظة يجب أن يكون 3 على الأقل")); return; }
        AppSettings.AutoBackupOnExit = AutoOnExit;
        AppSettings.AutoBackupDaily = AutoDaily;
        AppSettings.BackupKeep = Keep;
        // Choosing the default folder stores an empty string instead of the path.
        AppSettings.BackupFolder = Folder == BackupService.DefaultFolder ? "" : Folder;
        AuditService.Log(L.T("تعديل إعدادات النسخ الاحتياطي"),
            L.F("عند الإغلاق: {0} — يومي: {1} — الاحتفاظ: {2} — المجلد: {3}",
                AutoOnExit, AutoDaily, Keep, Folder));
        Load();
        Dialogs.Info(L.T("تم حفظ إعدادات النسخ الاحتياطي"));
    }

    // ---- النسخ الاحتياطي أونلاين ----
    [ObservableProperty] private bool _cloudAllowed;
    [ObservableProperty] private bool _cloudBusy;
    [ObservableProperty] private string _cloudMessage = L.T("جاري التحقق من باقتك...");
    [ObservableProperty] private List<CloudBackupItem> _cloudBackups = new();
    [ObservableProperty] private CloudBackupItem? _cloudSelected;
    /// <summary>
    /// Setting the backing field directly skips the generated setter, so OnCloudEnabledChanged does
    /// not run at construction.
    /// </summary>
    [ObservableProperty] private bool _cloudEnabled = CloudBackupService.Enabled;

    private string CloudLastText =>
        CloudBackupService.LastUploadAt is { } d
            ? L.F("آخر رفع: {0:yyyy/MM/dd HH:mm}", d) : L.T("لسه ما اترفعتش نسخة");

    /// <summary>
    /// Runs when CloudEnabled is set through its property; it stores the flag, logs it and, if
    /// enabling while a daily upload is due, starts one without awaiting.
    /// </summary>
    partial void OnCloudEnabledChanged(bool value)
    {
        CloudBackupService.Enabled = value;
        AuditService.Log(value ? L.T("تفعيل النسخ الاحتياطي أونلاين")
                               : L.T("إيقاف النسخ الاحتياطي أونلاين"));
        // أول ما يتم التشغيل: لو ناوي النسخة اليومية تتعمل دلوقتي على طول
        if (value && CloudBackupService.DailyDue) _ = UploadCloud();
    }

    [RelayCommand]
    private async Task RefreshCloud()
    {
        // Unlike UploadCloud, this does not return early when CloudBusy is set.
        CloudBusy = true;
        var licenseKey = LicenseManager.LicenseKey;
        // A missing license key is sent as an empty string.
        var st = await CloudBackupService.StatusAsync(LicenseManager.CloudUrl, licenseKey ?? "", LicenseManager.MachineId);
        CloudBusy = false;
        CloudAllowed = st.Allowed;
        CloudBackups = st.Backups;
        // When allowed, the text states 14 kept copies and the last upload time; otherwise the
        // server message, or a default when it is empty.
        CloudMessage = st.Allowed
            ? L.F("متاح في باقتك — النسخة بتتشفر على جهازك قبل الرفع، وبيتحفظ آخر {0} نسخة. {1}",
                  14, CloudLastText)
            : (string.IsNullOrEmpty(st.Message)
                ? L.T("النسخ الاحتياطي أونلاين مش ضمن باقتك")
                : st.Message);
    }

    [RelayCommand]
    private async Task UploadCloud()
    {
        // Skips the command while CloudBusy is set, so a toggle-triggered upload and a click don't
        // both run.
        if (CloudBusy) return;
        CloudBusy = true;
        CloudMessage = L.T("جاري عمل النسخة ورفعها...");
        var licenseKey = LicenseManager.LicenseKey;
        var err = await CloudBackupService.UploadNowAsync(LicenseManager.CloudUrl, licenseKey ?? "", LicenseManager.MachineId, Environment.MachineName, LicenseManager.AppVersion, "manual");
        CloudBusy = false;
        // A non-null result is an error text, shown in the status line and a dialog; on success
        // the status is refreshed.
        if (err != null) { CloudMessage = err; Dialogs.Error(err); return; }
        await RefreshCloud();
    }

    [RelayCommand]
    private async Task RestoreCloud()
    {
        if (CloudSelected == null) { Dialogs.Error(L.T("اختر نسخة من القائمة")); return; }
        CloudBusy = true;
        CloudMessage = L.T("جاري تحميل النسخة وفك تشفيرها...");
        string? path = null;
        // A failed download shows the exception message and leaves path null, so no restore
        // follows.
        try { path = await CloudBackupService.DownloadAsync(LicenseManager.CloudUrl, LicenseManager.LicenseKey ?? "", LicenseManager.MachineId, CloudSelected.Id); }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
        CloudBusy = false;
        // The downloaded file then goes through Restore, with the same confirmation as a local
        // file.
        CloudMessage = CloudLastText;
        // الاستعادة من ملف النسخة المحلية نفسه (نفس مسار الاستعادة اليدوي)
        if (path != null) { Load(); Restore(path); }
    }
}
