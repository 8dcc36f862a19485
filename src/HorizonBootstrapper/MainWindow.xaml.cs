/*
 * Starts the bootstrapper window: loads the configuration, copies the running executable into the
 * install root and relaunches that copy when it runs from elsewhere, writes the background video
 * asset, and creates desktop and Start menu shortcuts. It then runs the release updater with
 * progress shown in the window, starts the launcher executable the updater returns, and shuts the
 * application down once that process has a main window. If launching after an update fails, it
 * tries a rollback before showing a warning and exiting with code 1. The configuration is kept in
 * a static field, so the static install-root lookups follow it once BeginAsync has loaded it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace HorizonBootstrapper;

public partial class MainWindow : System.Windows.Window
{
    private const string VersionUrl =
        "https://files.launcher-cdn.example/launcher/version.json";
    private const string LauncherFolderName = "launcher";

    private const string LauncherExeName =
        "syrerio.exe";

    private const string LocalVersionFileName =
        "version.txt";

    private const string InstallFolderName =
        "SyreRio";

    private const string PublicLauncherExeName =
        "SyreRio.exe";

    private const string ShortcutName =
        "Horizon Launcher.lnk";

    private const string AssetFolderName =
        "assets";

    private const string BackgroundVideoFileName =
        "arkaplan.mp4";

    private const string BackgroundVideoResourceName =
        "arkaplan.mp4";

    /// <summary>
    /// Redirects are not followed automatically, and each request times out after 30 seconds; this
    /// client is handed to the release updater.
    /// </summary>
    private readonly System.Net.Http.HttpClient _httpClient =
        new(new System.Net.Http.HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout =
                TimeSpan.FromSeconds(30)
        };

    /// <summary>
    /// Static so the static helpers can read it through GetInstallRoot; it stays null until
    /// BeginAsync loads it.
    /// </summary>
    private static Updating.BootstrapConfiguration? _configuration;
    /// <summary>
    /// Makes ShowUpdateWindow run only once, even though both the update path and the failure path
    /// call it.
    /// </summary>
    private bool _updateWindowShown;

    /// <summary>
    /// Cancelled from OnClosing when the user closes the window during an update; its token goes to
    /// the updater, and RunAsync checks it afterwards.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _closing = new();
    /// <summary>
    /// True only while the updater call is running; OnClosing uses it to turn a close into a
    /// cancellation.
    /// </summary>
    private bool _working;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The order matters: the configuration must load before GetInstallRoot reads it, and the
    /// install-and-relaunch step comes before assets or shortcuts so that a relaunching process
    /// does no further work.
    /// </summary>
    public async Task BeginAsync()
    {
        _configuration = Updating.BootstrapConfiguration.Load(
            AppContext.BaseDirectory,
            Environment.GetCommandLineArgs());

        // Private mode skips self-installation and shortcuts. A true result means the installed
        // copy has been started and shutdown requested, so this instance must stop here.
        if (!_configuration.IsPrivate &&
            EnsureInstalledAndRelaunchIfNeeded())
        {
            return;
        }

        // Runs even in private mode, so the background video is available under the install root
        // before the window can show it.
        EnsureEmbeddedAssets(GetInstallRoot());
        if (!_configuration.IsPrivate)
        {
            EnsureShortcuts();
        }

        await RunAsync();
    }

    private void ShowUpdateWindow()
    {
        if (_updateWindowShown)
        {
            return;
        }

        _updateWindowShown = true;
        // Show is first called here, so the window only appears once an update run begins.
        ShowInTaskbar = true;
        Show();
        Activate();
        StartBackgroundVideo();
    }

    private void StartBackgroundVideo()
    {
        try
        {
            // The candidates are tried in order and the first existing file wins; an empty result
            // leaves the video unset.
            string videoPath =
                new[]
                {
                    Path.Combine(GetInstallRoot(), AssetFolderName, BackgroundVideoFileName),
                    Path.Combine(GetInstallRoot(), BackgroundVideoFileName),

                    // Published bundle fallback, checked after the install-root copies.
                    Path.Combine(AppContext.BaseDirectory, AssetFolderName, BackgroundVideoFileName),
                    Path.Combine(AppContext.BaseDirectory, BackgroundVideoFileName)
                }.FirstOrDefault(File.Exists) ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(videoPath))
            {
                ArkaPlanVideo.Source = new Uri(videoPath);
                ArkaPlanVideo.Play();
            }
        }
        catch
        {
            // Launcher arkaplanı isteğe bağlıdır; video açılamazsa ilerleme ekranı yine çalışır.
        }
    }

    private static string GetInstallRoot()
    {
        if (_configuration is not null)
        {
            return _configuration.Options.InstallRoot;
        }

        string localApp = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);

        if (string.IsNullOrWhiteSpace(localApp))
        {
            localApp = AppContext.BaseDirectory;
        }

        return Path.Combine(localApp, InstallFolderName);
    }

    /// <summary>
    /// Returns false, so startup continues in this process, when the current executable path is
    /// unknown or missing, or when it already is the installed copy. Otherwise it copies itself
    /// over the installed executable, starts that copy through the shell, and requests shutdown.
    /// </summary>
    private static bool EnsureInstalledAndRelaunchIfNeeded()
    {
        string installRoot = GetInstallRoot();
        Directory.CreateDirectory(installRoot);

        string installedExe = Path.Combine(
            installRoot,
            PublicLauncherExeName);

        // Environment.ProcessPath is tried first; the main module file name is the fallback.
        string currentExe =
            Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;

        if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
        {
            return false;
        }

        string currentFull = Path.GetFullPath(currentExe);
        string installedFull = Path.GetFullPath(installedExe);

        // The comparison ignores case because Windows paths are case-insensitive; a match means
        // this is already the installed copy.
        if (string.Equals(
                currentFull,
                installedFull,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            File.Copy(currentExe, installedExe, overwrite: true);
            EnsureEmbeddedAssets(installRoot);
        }
        catch
        {
            // A failed overwrite, for example because the installed copy is in use, is tolerated
            // only when an earlier copy exists; with no installed executable, the error propagates
            // out of BeginAsync.
            if (!File.Exists(installedExe))
            {
                throw;
            }

            EnsureEmbeddedAssets(installRoot);
        }

        EnsureShortcutsFor(installedExe, installRoot);

        Process.Start(new ProcessStartInfo
        {
            FileName = installedExe,
            WorkingDirectory = installRoot,
            UseShellExecute = true
        });

        // Shutdown does not stop execution at once, so the true return tells BeginAsync not to
        // continue.
        Application.Current.Shutdown();
        return true;
    }

    private static void EnsureShortcuts()
    {
        string installRoot = GetInstallRoot();
        string installedExe = Path.Combine(installRoot, PublicLauncherExeName);

        if (File.Exists(installedExe))
        {
            EnsureShortcutsFor(installedExe, installRoot);
        }
    }

    /// <summary>
    /// Errors are swallowed throughout. An existing non-empty file is kept as is, while a missing
    /// or zero-length file is rewritten.
    /// </summary>
    private static void EnsureEmbeddedAssets(string installRoot)
    {
        try
        {
            string assetDir = Path.Combine(installRoot, AssetFolderName);
            Directory.CreateDirectory(assetDir);

            string destination = Path.Combine(assetDir, BackgroundVideoFileName);
            if (File.Exists(destination) && new FileInfo(destination).Length > 0)
            {
                return;
            }

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Stream? stream = assembly.GetManifestResourceStream(BackgroundVideoResourceName);
            // Embedded resource names usually carry a namespace and folder prefix, so when the
            // bare file name finds nothing, any resource name ending in ".arkaplan.mp4" is used
            // instead.
            if (stream is null)
            {
                string? embeddedName = assembly
                    .GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith(".arkaplan.mp4", StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrWhiteSpace(embeddedName))
                {
                    stream = assembly.GetManifestResourceStream(embeddedName);
                }
            }

            if (stream is not null)
            {
                using (stream)
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.CopyTo(output);
                    return;
                }
            }

            // This is used only when no embedded resource was found; it copies the video shipped
            // next to the executable.
            string publishedVideo = Path.Combine(AppContext.BaseDirectory, BackgroundVideoFileName);
            if (File.Exists(publishedVideo))
            {
                File.Copy(publishedVideo, destination, overwrite: true);
            }
        }
        catch
        {
            // Embedded arkaplan fallback written by the installed launcher; missing asset should not block updates.
        }
    }

    /// <summary>
    /// The desktop and Start menu shortcuts sit in separate try blocks, so a failure on one still
    /// lets the other be created.
    /// </summary>
    private static void EnsureShortcutsFor(
        string targetExe,
        string workingDirectory)
    {
        try
        {
            string desktop = Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory);

            if (!string.IsNullOrWhiteSpace(desktop))
            {
                string shortcutPath = Path.Combine(
                    desktop,
                    ShortcutName);

                CreateShortcut(
                    shortcutPath,
                    targetExe,
                    workingDirectory);
            }
        }
        catch
        {
            // Masaüstü izni olmasa bile kurulum devam eder.
        }

        try
        {
            string programs = Environment.GetFolderPath(
                Environment.SpecialFolder.Programs);

            if (!string.IsNullOrWhiteSpace(programs))
            {
                string dir = Path.Combine(programs, "Horizon Launcher");

                Directory.CreateDirectory(dir);

                string shortcutPath = Path.Combine(
                    dir,
                    ShortcutName);

                CreateShortcut(
                    shortcutPath,
                    targetExe,
                    workingDirectory);
            }
        }
        catch
        {
            // Kısayol hataları launcher'ı engellemeyecek.
        }
    }

    /// <summary>
    /// Uses late-bound COM through the WScript.Shell ProgID. It returns without doing anything when
    /// that ProgID is not registered or CreateShortcut gives back null.
    /// </summary>
    private static void CreateShortcut(
        string shortcutPath,
        string targetExe,
        string workingDirectory)
    {
        Type? shellType = Type.GetTypeFromProgID("WScript.Shell");

        if (shellType is null)
        {
            return;
        }

        object? shell = null;
        object? shortcut = null;

        try
        {
            shell = Activator.CreateInstance(shellType);

            shortcut =
                shell?.GetType().InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[]
                    {
                        shortcutPath
                    });

            if (shortcut is null)
            {
                return;
            }

            shortcut.GetType().InvokeMember(
                "TargetPath",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                new object[]
                {
                    targetExe
                });

            shortcut.GetType().InvokeMember(
                "WorkingDirectory",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                new object[]
                {
                    workingDirectory
                });

            shortcut.GetType().InvokeMember(
                "Description",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                new object[]
                {
                    "Horizon Launcher"
                });

            // The ",0" suffix selects the first icon resource inside the target executable.
            shortcut.GetType().InvokeMember(
                "IconLocation",
                System.Reflection.BindingFlags.SetProperty,
                null,
                shortcut,
                new object[]
                {
                    targetExe + ",0"
                });

            shortcut.GetType().InvokeMember(
                "Save",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shortcut,
                null);
        }
        finally
        {
            // The finally block releases both COM objects even when a property set or Save throws;
            // the exception itself still reaches the caller's catch.
            ReleaseComObject(shortcut);
            ReleaseComObject(shell);
        }
    }

    private static void ReleaseComObject(object? obj)
    {
        try
        {
            if (obj is not null &&
                System.Runtime.InteropServices.Marshal.IsComObject(obj))
            {
                // FinalReleaseComObject drops every runtime-callable-wrapper reference at once,
                // instead of decrementing it by one.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
            }
        }
        catch
        {
            // COM nesnesi serbest bırakılamazsa sadece geçici handle kalır.
        }
    }

    /// <summary>
    /// If the launcher is already running from its folder, this exits without showing the window or
    /// updating. Otherwise it runs the updater on a thread-pool thread and starts the launcher it
    /// returns.
    /// </summary>
    private async Task RunAsync()
    {
        var updater = new Updating.ReleaseUpdater(_configuration!.Options, _httpClient);
        Updating.UpdateResult? result = null;
        try
        {
            string launcherDir = Path.Combine(GetInstallRoot(), LauncherFolderName);
            if (IsLauncherRunningFromFolder(launcherDir))
            {
                Application.Current.Shutdown();
                return;
            }

            _working = true;
            ShowUpdateWindow();

            // Progress captures the synchronization context current when it is created, so reports
            // from the background thread are posted back there before SetStatus touches the
            // controls.
            IProgress<(string Status, int Value)> ui = new Progress<(string Status, int Value)>(p =>
            {
                SetStatus(p.Status, p.Value);
            });

            // The callback drops reports whose value equals the previous one, even when the status
            // text changed. For example, 40, 40, 41 leads to only two UI updates.
            int lastValue = -1;
            result = await Task.Run(() => updater.CheckAndUpdateAsync(
                null,
                IsLauncherRunningFromFolder,
                _closing.Token,
                (status, value) =>
                {
                    if (value == lastValue)
                    {
                        return;
                    }

                    lastValue = value;
                    ui.Report((status, value));
                }));
            _working = false;

            // A close during the update has already cancelled the token, so the application exits
            // here instead of launching.
            if (_closing.IsCancellationRequested)
            {
                Application.Current.Shutdown();
                return;
            }

            if (result.Status == "busy")
            {
                Application.Current.Shutdown();
                return;
            }

            await StartLauncherAndCloseAsync(result.LauncherExecutable);
        }
        catch (Exception)
        {
            _working = false;
            if (_closing.IsCancellationRequested)
            {
                Application.Current.Shutdown();
                return;
            }

            // The result is assigned only after CheckAndUpdateAsync returns, so this rollback is
            // reachable only when a completed update's launcher then fails to start; a throw
            // inside the updater leaves the result null.
            if (result?.Status == "updated" && result.BackupDirectory is not null)
            {
                try
                {
                    result = updater.RollBackAfterLaunchFailure(result);
                    await StartLauncherAndCloseAsync(result.LauncherExecutable);
                    return;
                }
                catch (Exception)
                {
                    // Fall through to a player-friendly failure below.
                }
            }

            ShowUpdateWindow();
            TxtStatus.Text = "Launcher açılamadı.";
            System.Windows.MessageBox.Show(
                "Launcher şu anda açılamadı. Mevcut dosyalar ve oyuncu tercihleri korundu.",
                "Horizon Launcher",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            // Exit code 1 marks the failed launch; the window is shown first in case the failure
            // came before ShowUpdateWindow.
            Application.Current.Shutdown(1);
        }
    }
    private static bool IsLauncherRunningFromFolder(string launcherDir)
    {
        try
        {
            // The trailing separator makes the prefix match whole folders. For example,
            // C:\x\launcher\ does not match C:\x\launcher2\app.exe.
            string expected = Path.GetFullPath(launcherDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var process in Process.GetProcesses())
            {
                // Each Process object from GetProcesses is disposed after its check, including
                // when the method returns early with true.
                using var owned = process;
                try
                {
                    string? file = process.MainModule?.FileName;
                    if (file is null) continue;
                    string full = Path.GetFullPath(file);
                    if (full.StartsWith(expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Bazı systemproceslerde MainModule okunamaz; bunlar launcher değildir.
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Passes "--single-intro" to the launcher and treats startup as finished once the new process
    /// exposes a main window handle. An exit before that, a missing file, or a failed start throws,
    /// which RunAsync handles.
    /// </summary>
    private async Task StartLauncherAndCloseAsync(string launcherExe)
    {
        if (!File.Exists(launcherExe))
        {
            throw new FileNotFoundException("Launcher entry point is missing.");
        }

        SetStatus("Giriş ekranı hazırlanıyor", 98);

        var processInfo = new ProcessStartInfo
        {
            FileName = launcherExe,
            WorkingDirectory = Path.GetDirectoryName(launcherExe),
            UseShellExecute = false,
            Arguments = "--single-intro"
        };
        using var process = Process.Start(processInfo)
            ?? throw new InvalidOperationException("Launcher process could not start.");

        // Polls every 50 ms, and keeps waiting for as long as the process runs without a window.
        while (true)
        {
            process.Refresh();
            if (process.HasExited)
            {
                throw new InvalidOperationException("Launcher exited during startup.");
            }

            if (process.MainWindowHandle != IntPtr.Zero)
            {
                break;
            }

            await Task.Delay(50);
        }

        SetStatus("Hazır", 100);
        ArkaPlanVideo.Stop();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Equal values still update the text, so a later status at the same percentage replaces the
    /// message. For example, at 60 a report of 55 is ignored, while 60 with new text is shown.
    /// </summary>
    private void SetStatus(string text, int value)
    {
        // Bootstrapper yalnızca artan ilerlemeyi gösterir.
        if (value < ProgBar.Value)
        {
            return;
        }

        TxtStatus.Text = text;
        ProgBar.Value = value;
        TxtPercent.Text = "%" + value;
    }

    // Arka plan medyası Muted + MediaEnded ile döngüde çalışır.
    private void ArkaPlanVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        ArkaPlanVideo.Position = TimeSpan.Zero;
        ArkaPlanVideo.Play();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(
        System.ComponentModel.CancelEventArgs e)
    {
        // While an update runs, the close is refused and cancellation is signalled instead;
        // RunAsync then shuts the application down once the updater returns.
        if (_working)
        {
            e.Cancel = true;
            _closing.Cancel();
            return;
        }

        base.OnClosing(e);
    }
    /// <summary>
    /// Closing the window ends the whole application, including when the window never reached the
    /// update path.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Application.Current.Shutdown();
    }
}
