using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace EFT_FPS_PLZ
{
    public partial class App : Application
    {
        private static Mutex? _mutex;
        private static Timer? _watchdogTimer;
        private static volatile bool _mainWindowShown;
        public const string AppVersion = "1.0.0";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Diagnostic log first — any XAML/ctor exception in any of the
            // windows below leaves a startup-crash.log next to EFT_FPS_PLZ.exe
            // so the user can hand over a full trace instead of a bare .NET hang.
            StartupLog.Init();
            StartupLog.Write("App.OnStartup begin");

            // Delay auto-shutdown until MainWindow is real and explicitly Closed.
            // Without this, the transient EulaDialog closing earlier in startup
            // triggers OnLastWindowClose and kills the app silently.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // On first launch auto-detect, then persist so subsequent loads are fast
            string lang;
            if (Settings.Exists())
            {
                lang = Settings.Load().Language;
            }
            else
            {
                var twoLetterLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
                // Any UI language other than these four falls back to English.
                lang = twoLetterLanguage switch { "fr" => "fr", "de" => "de", "es" => "es", "ru" => "ru", _ => "en" };
                new Settings { Language = lang }.Save();
            }
            LocalizationManager.SetLanguage(lang);

            // Load creator links in background
            LinksLoader.LoadAsync();

            // Fetch streamer presets in background.
            StreamerPresetsLoader.LoadAsync();

            // Background check for new version.
            UpdateChecker.CheckAsync(default);

            // The single-instance check runs after the settings save and the background loaders
            // start, so a second instance still runs those before it exits.
            _mutex = new Mutex(true, "EFT_FPS_PLZ_SingleInstance", out bool createdNew);
            if (!createdNew)
            {
                // A second instance never owns the mutex, so it is dropped here to keep OnExit
                // from calling ReleaseMutex on it.
                _mutex.Dispose();
                _mutex = null;
                MessageBox.Show("EFT FPS PLZ is already running.", "EFT FPS PLZ",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            var settings = Settings.Load();

            if (!settings.EulaAccepted)
            {
                var eula = new EulaDialog(false);
                if (eula.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
                // Acceptance is saved only after the dialog returns true; cancelling shuts down
                // without writing anything.
                settings.EulaAccepted = true;
                settings.EulaAcceptedVersion = AppVersion;
                settings.Save();
            }

            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                MessageBox.Show($"Fatal error: {args.ExceptionObject}", "EFT FPS PLZ Error");
            };

            DispatcherUnhandledException += (s, args) =>
            {
                MessageBox.Show($"Error: {args.Exception.Message}\n\n{args.Exception.StackTrace}",
                    "EFT FPS PLZ Error");
                // The error is marked handled so the app keeps running after the message.
                args.Handled = true;
            };

            base.OnStartup(e);

            // Watchdog: if MainWindow hasn't shown within 60s we've hung on a
            // UI-thread operation. Dump a dialog with the log path instead of
            // leaving the user staring at a stuck splash forever.
            _watchdogTimer = new Timer(_ =>
            {
                if (_mainWindowShown) return;
                StartupLog.Write("WATCHDOG fired (60s) — MainWindow never shown");
                MessageBox.Show(
                    "Startup stalled — the app could not finish loading.\n\n" +
                    "Please send this log file for diagnosis:\n" + StartupLog.FilePath,
                    "EFT FPS PLZ — startup stalled",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Environment.Exit(1);
            }, null, dueTime: 60 * 1000, period: Timeout.Infinite);

            // Construct MainWindow eagerly but keep splash on top until data is warm.
            // The splash fade plays; MainWindow is revealed under it once it has
            // been constructed.
            StartupLog.Write("Splash creating");
            var splash = new SplashWindow();
            splash.Show();

            MainWindow? mainWindow = null;
            // MainWindow construction and the end of the splash can finish in either order;
            // whichever comes second shows the window, and these two locals carry the handoff
            // between them.
            bool splashDone = false;

            // Construct MainWindow on UI thread off the current dispatcher tick so
            // the splash can render its first frame before we block on heavy init.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StartupLog.Write("MainWindow ctor begin");
                mainWindow = new MainWindow();
                StartupLog.Write("MainWindow ctor complete");
                MainWindow = mainWindow;
                if (splashDone)
                {
                    mainWindow.Show();
                    _mainWindowShown = true;
                    StartupLog.Write("MainWindow shown");
                    StartupLog.Complete();
                    // Auto-shutdown is turned back on only here, now that the main window exists.
                    ShutdownMode = ShutdownMode.OnLastWindowClose;
                    splash.TeardownAndClose();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);

            splash.SplashCompleted += () =>
            {
                if (mainWindow != null)
                {
                    mainWindow.Show();
                    _mainWindowShown = true;
                    StartupLog.Write("MainWindow shown");
                    StartupLog.Complete();
                    ShutdownMode = ShutdownMode.OnLastWindowClose;
                    splash.TeardownAndClose();
                }
                else
                {
                    // Ctor still running on dispatcher; let it drive show().
                    splashDone = true;
                }
            };
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex only works on the thread that created the mutex, which is the UI thread
            // here.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }
}
