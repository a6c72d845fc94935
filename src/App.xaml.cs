using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO.Pipes;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;
using IxdeLor.Views;
using SplashScreen = IxdeLor.Views.SplashScreen;

namespace IxdeLor
{
    /// <summary>
    /// IxdeLor entry point.
    ///
    /// File association: .vhproj files opened by Windows launch this app with the path as args[0].
    ///
    /// Startup shows a splash with a progress bar while the connector library is preloaded and the
    /// license is checked, then constructs and shows MainWindow and lets the splash close itself.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>File path passed in via command-line / "Open with" before MainWindow is ready.</summary>
        public static string? StartupFilePath { get; private set; }

        /// <summary>
        /// Per-user single-instance mutex name. Held for the process lifetime; if a second instance finds
        /// it already owned it forwards its launch args over <see cref="SingleInstancePipeName"/> and exits.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\IxdeLor.SingleInstance";
        private const string SingleInstancePipeName = "IxdeLor.SingleInstance.Pipe";
        private static System.Threading.Mutex? _singleInstanceMutex;

        /// <summary>
        /// Human-readable description of the step currently in progress during startup, used by the
        /// error display so a failure tells us *which* step broke rather than just the raw exception.
        /// Updated as each phase begins.
        /// </summary>
        private string _startupStage = "starting";

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            IxdeLor.Models.Project.NewFormboardDefaults = IxdeLor.Services.TableStyleDefaults.ApplyTo;
            IxdeLor.Models.FormboardWire.PinPositionOf = IxdeLor.Services.HarnessNodeGeometry.PinPosition;
            IxdeLor.Services.TabularExportService.WireColorHex = IxdeLor.Views.FormboardCanvas.GetWireColorHex;
            // PDF, print and report pages draw with the fonts shipped in src/Fonts, never the machine's.
            PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = new IxdeLor.Services.EmbeddedFontResolver();

            // Last-resort crash handling. Each handler logs the full exception to a file via Services.LogService.WriteCrashReport so a user can share it when reporting a problem; the dispatcher one also shows a dialog and marks the exception handled so the app keeps running.
            DispatcherUnhandledException += (s, args) =>
            {
                var crashPath = LogService.WriteCrashReport("UI thread", args.Exception);
                var msg = "IxdeLor ran into an unexpected error. Your open project may be in an unstable state — please save a copy under a new name.\n\n"
                    + args.Exception.GetType().Name + ": " + args.Exception.Message
                    + (crashPath != null ? "\n\nA detailed report was saved to:\n" + crashPath : "");
                // If the themed box itself throws, the stock MessageBox still shows the same text.
                try { ThemedMessageBox.Show(msg, "IxdeLor — Unexpected Error", MessageBoxButton.OK, null); }
                catch { System.Windows.MessageBox.Show(msg, "IxdeLor — Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error); }
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, args) => LogService.WriteCrashReport("AppDomain", args.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                LogService.WriteCrashReport("Background task", args.Exception);
                // Marks the exception observed so it goes no further than the log.
                args.SetObserved();
            };

            // The mutex is kept in a static field, so it stays owned for the process lifetime.
            // Only the instance that created it runs the pipe server.
            _singleInstanceMutex = new System.Threading.Mutex(initiallyOwned: true, name: SingleInstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                // Connect waits up to 2 s. If nothing is listening, the failure is logged and this
                // instance still shuts down.
                ForwardArgsToRunningInstance(e.Args);
                Shutdown();
                return;
            }
            StartSingleInstanceServer();

            AppStorage.MigrateLegacyStorage();
            RegisterFileAssociation();

            // Only a path that exists is kept. Otherwise StartupFilePath stays null.
            if (e.Args.Length > 0 && File.Exists(e.Args[0]))
                StartupFilePath = e.Args[0];

            // Keep the process alive while the splash is shown, so closing or hiding the splash
            // doesn't tear the app down before MainWindow exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var splash = new SplashScreen();
            // The retry button restarts the startup pipeline from scratch.
            splash.RetryRequested += async () => await RunStartupAsync(splash);
            splash.Show();

            await RunStartupAsync(splash);
        }

        private async Task RunStartupAsync(SplashScreen splash)
        {
            // A trailing delay pads the splash up to a fixed ~1.6 s floor so the animation
            // feels deliberate rather than a brief blink.
            var startupClock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                _startupStage = "starting";
                splash.SetProgress(0.05, "Starting IxdeLor...");
                await Task.Delay(100);
                // Lets the splash paint its first frame before heavier work begins.
                await Dispatcher.Yield(DispatcherPriority.Background);

                // Start the background preload before the next UI yield so both overlap.
                _startupStage = "loading the connector library";
                // Not awaited yet, so the load runs while the next progress step renders.
                var libraryPreload = ConnectorLibraryService.PreloadAsync();

                splash.SetProgress(0.15, "Initializing theme...");
                await Dispatcher.Yield(DispatcherPriority.Background);

                splash.SetProgress(0.3, "Loading connector library...", creepTo: 0.55, creepSeconds: 6);
                await libraryPreload;

                // Run the licence check while the splash is up and BEFORE any MainWindow is constructed
                // or shown. An unsigned or blocked result shows the sign-in dialog; cancelling it exits.
                _startupStage = "checking your license";
                splash.SetProgress(0.57, "Checking license...");
                var license = await LicenseService.Instance.EvaluateAtStartupAsync();
                if (license == LicenseState.Unsigned || license == LicenseState.Blocked)
                {
                    // Hiding the splash is safe because ShutdownMode is still OnExplicitShutdown.
                    splash.Hide();
                    var start = new SignInWindow(
                        license == LicenseState.Blocked ? LicenseService.Instance.BlockedReason : null);
                    var proceed = start.ShowDialog();
                    if (proceed != true)
                    {
                        // Under OnExplicitShutdown, closing every window does not exit, so the app
                        // has to exit explicitly here.
                        Shutdown();
                        return;                                      // cancelled — exit without loading a project
                    }
                    splash.Show();
                }

                _startupStage = "initializing the workspace";
                splash.SetProgress(0.6, "Initializing workspaces...");
                await Dispatcher.Yield(DispatcherPriority.Background);

                var mainWindow = new MainWindow();

                _startupStage = "restoring preferences";
                splash.SetProgress(0.88, "Restoring user preferences...");
                await Dispatcher.Yield(DispatcherPriority.Background);

                // Pads to the floor. If startup took 1.1 s, this waits 0.5 s; at 1.6 s or more it
                // does not wait.
                var minSplashDelay = TimeSpan.FromMilliseconds(1600);
                var remaining = minSplashDelay - startupClock.Elapsed;
                if (remaining > TimeSpan.Zero) await Task.Delay(remaining);

                // From here the app ends when windows close. The Closed handler also calls
                // Shutdown, so the splash or any other window left open cannot keep the process
                // running.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                MainWindow = mainWindow;
                mainWindow.Closed += (_, _) =>
                {
                    try
                    {
                        // This list is only logged. A failure here is swallowed so that Shutdown
                        // below still runs.
                        var stragglers = Windows.OfType<Window>().Where(w => w != mainWindow).Select(w => w.GetType().Name + (w.IsVisible ? "" : " (not visible)")).ToList();
                        if (stragglers.Count > 0)
                            LogService.Info("Shutdown", "Windows still open when the main window closed: " + string.Join(", ", stragglers));
                    }
                    catch { }
                    Shutdown();
                };
                mainWindow.Show();
                mainWindow.StartLicenseGuard();

                await splash.CompleteAndCloseAsync();
            }
            catch (Exception ex)
            {
                // Report any startup failure via the splash's error panel.
                var inner = ex.InnerException?.Message;
                // Example: "Failed while checking your license: Outer message (Inner message)".
                string detail = !string.IsNullOrEmpty(inner) ? ex.Message + " (" + inner + ")" : ex.Message;
                splash.ShowError("Failed while " + _startupStage + ": " + detail);
            }
        }

        /// <summary>
        /// Fires when any window using the themed window style finishes Loading.
        /// The window's content starts slightly scaled down (0.97) and transparent, then animates to full
        /// scale + opacity over ~140–160 ms.
        /// </summary>
        private void ThemedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window window) return;
            // The main workspace, the splash and the save toast have their own animations.
            if (window is MainWindow _ || window is SplashScreen || window is SaveStatusToast) return;
            if (window.Content is not FrameworkElement content) return;

            var scale = new ScaleTransform(0.97, 0.97);
            // Scales about the centre, so the content grows outward evenly.
            content.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            content.RenderTransform = scale;
            content.Opacity = 0;

            // Opacity finishes at 140 ms, just before the 160 ms scale ease-out ends.
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140));
            content.BeginAnimation(FrameworkElement.OpacityProperty, anim);

            var scaleAnim = new DoubleAnimation(0.97, 1.0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        }

        private static void ForwardArgsToRunningInstance(string[] args)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", SingleInstancePipeName + "." + Process.GetCurrentProcess().SessionId, PipeDirection.Out);
                client.Connect(timeout: 2000);
                using var writer = new StreamWriter(client);
                // Only the first argument is sent. With no arguments an empty string is written,
                // and the receiver then just brings its window forward.
                writer.Write(args.Length > 0 ? args[0] : "");
                writer.Flush();
            }
            catch (Exception ex)
            {
                LogService.Warn("SingleInstance", "Could not forward launch to running instance: " + ex.Message);
            }
        }

        private void StartSingleInstanceServer()
        {
            // A background thread, so the blocked WaitForConnection never keeps the process alive
            // after shutdown.
            var thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // A fresh server per connection, disposed after each read, so the next
                        // loop pass can create one under the same name. ReadToEnd returns once the
                        // client disposes its end.
                        using var server = new NamedPipeServerStream(SingleInstancePipeName + "." + Process.GetCurrentProcess().SessionId, PipeDirection.In);
                        server.WaitForConnection();
                        using var reader = new StreamReader(server);
                        var path = reader.ReadToEnd().Trim();
                        // BeginInvoke queues the work on the UI thread without waiting, so the
                        // pipe loop is ready for the next launch at once.
                        Dispatcher.BeginInvoke(() => OnForwardedLaunch(path));
                    }
                    catch
                    {
                        // Pipe broken/app shutting down — stop listening.
                        return;
                    }
                }
            })
            { IsBackground = true, Name = "VH-SingleInstance" };
            thread.Start();
        }

        private void OnForwardedLaunch(string path)
        {
            try
            {
                // Until RunStartupAsync assigns MainWindow, a forwarded launch does nothing, and
                // its path is dropped.
                if (MainWindow is not MainWindow main) return;
                if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                main.Activate();
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    main.OpenProjectFromCommandLine(path);
            }
            catch (Exception ex)
            {
                LogService.Error("SingleInstance", "Failed to handle forwarded launch", ex);
            }
        }

        private static bool IsPackaged()
        {
            try
            {
                int len = 0;
                // With a zero length and no buffer the call can only report a status. Any result
                // other than 15700 counts as packaged, and a call that throws counts as not
                // packaged.
                return NativeMethods.GetCurrentPackageFullName(ref len, null) != 15700;
            }
            catch { return false; }
        }

        public static void RestartAfterExit()
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return;
            Application.Current.Exit += (_, _) =>
            {
                // The mutex is released before the new process starts, so the new process creates
                // it fresh instead of forwarding to this exiting one. Exit runs on the UI thread,
                // which is the thread that took ownership in OnStartup.
                try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
                try { _singleInstanceMutex?.Dispose(); } catch { }
                _singleInstanceMutex = null;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = false }); } catch { }
            };
        }

        private static void RegisterFileAssociation()
        {
            try
            {
                // Packaged installs skip the per-user registry writes below.
                if (IsPackaged()) return;

                var exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath)) return;

                using (var existing = Registry.CurrentUser.OpenSubKey(@"Software\Classes\IxdeLor.Project\shell\open\command"))
                {
                    var current = existing?.GetValue("") as string;
                    // If the open command already names this exe, nothing is written and no shell
                    // notification is sent, so normal launches leave the registry alone. The match
                    // ignores case, as Windows paths do.
                    if (current != null && current.Contains(exePath, StringComparison.OrdinalIgnoreCase))
                        return;
                }

                // The extension points at the ProgID. The ProgID's open command passes the opened
                // file as %1, which arrives here as args[0].
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.vhproj"))
                    key?.SetValue("", "IxdeLor.Project");

                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\IxdeLor.Project"))
                {
                    key?.SetValue("", "IxdeLor Project");
                    using (var icon = key?.CreateSubKey("DefaultIcon"))
                        icon?.SetValue("", $"\"{exePath}\",0");
                    // Both the exe path and %1 are quoted so paths with spaces stay one argument
                    // each.
                    using (var cmd = key?.CreateSubKey(@"shell\open\command"))
                        cmd?.SetValue("", $"\"{exePath}\" \"%1\"");
                }

                // Notify the shell that file associations have changed
                NativeMethods.SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }

        private static class NativeMethods
        {
            [DllImport("shell32.dll")]
            public static extern void SHChangeNotify(int wEventId, int uFlags, nint dwItem1, nint dwItem2);
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);
        }
    }
}
