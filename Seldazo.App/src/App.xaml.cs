/*
 * Starts the WPF application and controls its lifetime. OnStartup handles the smoke-test argument,
 * allows one running copy through a named mutex, fixes the culture, opens the database and
 * settings, and sets up licensing. It then runs the licence gate and the first-run wizard before
 * calling ShowLogin. ShowLogin signs the user in, runs any due local and cloud backups, starts the
 * scale service and shows the main window. RestartWith and ShutdownForUpdate release the mutex so
 * a new copy can start, and they stop the scale service, as OnExit also does.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Seldazo.App.Views;
using Seldazo.Core.Data;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;
using Seldazo.Core.Security;
using Seldazo.App.Licensing;
using Seldazo.App.Infrastructure;

namespace Seldazo.App
{
    public partial class App : Application
    {
        /// <summary>Single-instance guard.</summary>
        private static System.Threading.Mutex? _singleInstance;

        /// <summary>
        /// Set in the static constructor, so it applies before any window or TextBox is created.
        /// </summary>
        static App() => FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;

        /// <summary>
        /// Each failing step calls Shutdown and returns, so a later step runs only when every
        /// earlier one succeeded.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // fit every window to the screen once it has loaded
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => FitToScreen((Window)s)));

            // headless smoke launch
            if (e.Args.Length >= 2 && e.Args[0] == "--smoke") { SetCulture(); SmokeRunner.Run(e.Args[1]); return; }

            // allow only one running copy
            _singleInstance = new System.Threading.Mutex(true, @"Seldazo.SingleInstance", out bool created);
            // created is false when another process already holds the named mutex, so this copy
            // exits; the static field keeps the mutex alive for the life of the process.
            if (!created)
            { Dialogs.Info(L.T("البرنامج مفتوح بالفعل.")); Shutdown(); return; }

            SetCulture();
            // From here on, unhandled UI-thread exceptions are logged and shown instead of ending
            // the process.
            DispatcherUnhandledException += OnUnhandled;
            try
            {
                // Order matters: the database opens before settings load, and the language is set
                // before the seeded names are localized and the theme is applied.
                Db.Initialize();
                AppSettings.Load();
                L.SetLanguage(AppSettings.Language);
                // re-localize seeded names
                SeedService.LocalizeDefaultNames();
                AppTheme.Apply();
            }
            catch (Exception ex)
            {
                // Later screens need the database, so any failure here is logged, reported and
                // ends the app.
                Guard.Log(ex);
                Dialogs.Error(L.T("تعذر فتح قاعدة البيانات:\n") + ex.Message);
                Shutdown(); return;
            }

            // licensing setup — never fatal
            try { await LicenseManager.InitializeAsync(); }
            catch (Exception ex) { Guard.Log(ex); }

            // licence gate
            if (!LicenseManager.CanUse)
            {
                // A blocking licence window that closes without a true result ends the app.
                var lw = new LicenseWindow(blocking: true);
                if (!(lw.ShowDialog() ?? false)) { Shutdown(); return; }
            }

            if (Db.IsFirstRun())
            {
                bool ok;
                FirstRunWindow wiz;
                // A new wizard is built on each pass while it reports a language change; ok holds
                // only the last pass's result.
                do
                {
                    wiz = new FirstRunWindow();
                    ok = wiz.ShowDialog() ?? false;
                }
                while (wiz.LanguageChanged);          // re-open the wizard in the new language
                if (!ok) { Shutdown(); return; }
                AppSettings.Load();                   // pick up name/cashier chosen in the wizard
                L.SetLanguage(AppSettings.Language);
            }

            ShowLogin(true);
        }

        /// <summary>
        /// Called from the class-wide Loaded handler for every Window. Example: a 1366×728 work
        /// area at (0,0) and a 1000×800 window; MaxHeight becomes 728; the height overflows, so Top
        /// = max(0, (728-728)/2) = 0 and Left = max(0, (1366-1000)/2) = 183.
        /// </summary>
        public static void FitToScreen(Window w)
        {
            // cap normal windows to the working area and center them if they spill over
            if (w.WindowState != WindowState.Normal) return;
            var area = SystemParameters.WorkArea;
            w.MaxHeight = Math.Min(w.MaxHeight, area.Height);
            w.MaxWidth  = Math.Min(w.MaxWidth,  area.Width);
            if (w.ActualHeight > area.Height || w.ActualWidth > area.Width
                || w.Top < area.Top || w.Left < area.Left)
            {
                // Re-measures so ActualHeight and ActualWidth reflect the new caps before
                // centering.
                w.UpdateLayout();
                w.Top  = Math.Max(area.Top,  area.Top  + (area.Height - w.ActualHeight) / 2);
                w.Left = Math.Max(area.Left, area.Left + (area.Width  - w.ActualWidth)  / 2);
            }
        }

        /// <summary>en-US culture with yyyy/MM/dd short dates.</summary>
        private static void SetCulture()
        {
            // GetCultureInfo returns a read-only culture, so it is cloned before the date pattern
            // is changed.
            var ci = (System.Globalization.CultureInfo)System.Globalization.CultureInfo
                     .GetCultureInfo("en-US").Clone();
            ci.DateTimeFormat.ShortDatePattern = "yyyy/MM/dd";
            // Defaults cover threads created later; the running thread is set directly because it
            // already exists.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("en-US")));
        }

        /// <summary>Try remembered login first; fall back to the sign-in screen.</summary>
        public static void ShowLogin(bool allowAuto = true)
        {
            // Auto-login is tried only when allowAuto is true; if it fails, the sign-in window is
            // shown.
            if (!allowAuto || !Seldazo.Core.Services.AuthService.AutoLogin())
            {
                var w = new LoginWindow();
                if (w.ShowDialog() != true)
                {
                    // After a language change, the window is reopened without auto-login; the
                    // return keeps the rest of the method from running twice.
                    if (w.LanguageChanged) { ShowLogin(false); return; }
                    Current.Shutdown(); return;
                }
                // Auto-login is remembered only after an interactive sign-in with StayLoggedIn
                // set.
                if (AppSettings.StayLoggedIn && Session.User != null)
                    AppSettings.RememberAutoLogin(Session.UserId);
            }
            if (BackupService.DailyBackupDue())
            {
                // A failed daily backup is logged and does not block sign-in.
                try { BackupService.AutoBackup("auto-daily"); }
                catch (Exception ex) { Guard.Log(ex); }
            }
            // cloud backup — daily, in the background, never fatal
            if (Seldazo.Core.Services.CloudBackupService.DailyDue
                && LicenseManager.LicenseKey is string cloudKey)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Runs on a pool thread; a null licence key skips the upload entirely, and
                        // a returned non-null string counts as an error and is logged.
                        var err = await CloudBackupService.UploadNowAsync(LicenseManager.CloudUrl, cloudKey,
                            LicenseManager.MachineId, Environment.MachineName,
                            LicenseManager.AppVersion, "auto");
                        if (err != null) Guard.Log(new InvalidOperationException("cloud backup: " + err));
                    }
                    catch (Exception ex) { Guard.Log(ex); }
                });
            // Stopped again in ReleaseInstance and OnExit.
            ScaleService.Instance.Start();
            var main = new MainWindow();
            Current.MainWindow = main;
            main.Show();
            UpdateService.CheckOnStartup(main);
            Seldazo.Core.EInvoice.OnlineSignerService.StartAuto();
        }

        /// <summary>Relaunch the same exe.</summary>
        public static void Restart() => RestartWith(Environment.ProcessPath);

        /// <summary>Replace this instance with <paramref name="exe"/>.
        /// Releases the single-instance mutex first so the new copy can start.</summary>
        public static void RestartWith(string? exe)
        {
            // The mutex is released before the new process starts, so that process can create it;
            // a null exe simply shuts down.
            ReleaseInstance();
            if (exe != null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
            Current.Shutdown();
        }

        /// <summary>Quit for an update. Releases the single-instance mutex first.</summary>
        public static void ShutdownForUpdate()
        {
            ReleaseInstance();
            Current.Shutdown();
        }

        private static void ReleaseInstance()
        {
            ScaleService.Instance.Stop();
            // ReleaseMutex throws ApplicationException when this thread does not own the mutex;
            // that is ignored, and clearing the field makes later calls do nothing.
            try { _singleInstance?.ReleaseMutex(); } catch (ApplicationException) { }
            _singleInstance?.Dispose();
            _singleInstance = null;
        }

        private void OnUnhandled(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Guard.Log(e.Exception);
            Dialogs.Error(L.T("حدث خطأ غير متوقع وتم تسجيله:\n") + e.Exception.Message);
            // Marking the exception handled keeps the app running after the error dialog.
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs on every exit path, including a plain window close.
            ScaleService.Instance.Stop();
            base.OnExit(e);
        }
    }
}
