/*
 * Starts and shuts down the WPF application. On startup it sets process DPI awareness, clears
 * leftover temp files and installs global exception handlers. It then plugs a modal WebView window
 * into the OAuth service as its embedded browser and applies the saved settings and theme, and
 * only after that creates and shows the main window. On exit it clears database connection pools
 * before removing temp files. All three exception hooks log through AppLogger and show the same
 * message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using GmailBackupTool.OAuth;
using GmailBackupTool.Storage;
using GmailBackupTool.UI.Services;
using GmailBackupTool.UI.Views;

namespace GmailBackupTool.UI
{
    public partial class App : Application
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        protected override void OnStartup(StartupEventArgs e)
        {
            TrySetDpiAwareness();
            TempFileCleanup.CleanupOnStartup();
            RenderOptions.ProcessRenderMode = RenderMode.Default;

            // Handlers are attached before settings load and window creation, so failures in those
            // steps are also logged and shown.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            GoogleOAuthService.EmbeddedBrowserFactory = (authUrl, redirectPrefix) =>
            {
                // Current.MainWindow is read when sign-in runs, not when the factory is assigned,
                // so the owner is the main window created later in this method.
                var browser = new OAuthWebViewWindow(authUrl, redirectPrefix)
                {
                    Owner = Current.MainWindow,
                };

                bool? ok = browser.ShowDialog();
                // Success needs both a true dialog result and a non-empty code. Any other dialog
                // result reports the cancellation text, which the sign-in card recognises by the
                // word cancel and does not show as an error.
                return new OAuthBrowserResult
                {
                    Success = ok == true && !string.IsNullOrEmpty(browser.AuthorizationCode),
                    Code = browser.AuthorizationCode,
                    RedirectUrl = browser.RedirectUrl ?? string.Empty,
                    ErrorMessage = ok == true ? null : "Sign-in was cancelled.",
                    FallbackToSystemBrowser = browser.FallbackToSystemBrowser,
                };
            };

            base.OnStartup(e);

            AppSettings settings = AppSettingsService.Instance.Load();
            AppSettingsService.ApplyImapSettings(settings);
            // The theme is applied before the main window is constructed, so the window is created
            // under the chosen theme.
            ThemeManager.Apply(settings.Theme);

            var mainWindow = new MainWindow();
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DatabaseService.ClearConnectionPoolsOnExit();
            TempFileCleanup.CleanupOnExit();
            base.OnExit(e);
        }

        private static void TrySetDpiAwareness()
        {
            // Tries the shcore call first. If that throws, for example because the DLL or entry
            // point is absent, it falls back to the older user32 call and ignores a failure of
            // both; return values are not checked.
            try { SetProcessDpiAwareness(2); }
            catch
            {
                try { SetProcessDPIAware(); }
                catch { }
            }
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Error("Unhandled UI exception.", e.Exception);
            // Marking the exception handled keeps the dispatcher, and so the application, running
            // after the message box.
            e.Handled = true;
            ShowError(e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                AppLogger.Error("Unhandled AppDomain exception.", ex);
                ShowError(ex);
            }
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // SetObserved stops the runtime from escalating the exception. The first inner
            // exception of the aggregate is logged when present, otherwise the aggregate itself.
            e.SetObserved();
            Exception ex = e.Exception?.InnerException ?? e.Exception;
            AppLogger.Error("Unobserved task exception.", ex);
            ShowError(ex);
        }

        private static void ShowError(Exception ex)
        {
            MessageBox.Show(
                "An unexpected error occurred:\n\n" + ex?.Message,
                "Gmail Backup Tool - Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
