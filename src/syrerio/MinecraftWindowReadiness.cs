/*
 * Waits for a launched game process to show its main window and can maximize that window, by
 * polling its top-level windows. FindVisibleGameWindow walks every top-level window with
 * EnumWindows and returns the first one that IsGameWindowCandidate accepts: owned by the process,
 * visible, with a non-empty client area and a GLFW or LWJGL class name. WaitAsync polls that check
 * every 100 ms until it succeeds, the process exits, or the timeout elapses. The general overload
 * takes the exit check, the window check and the delay as delegates, so its loop needs no real
 * process. MaximizeAsync gives up silently after three seconds.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace syrerio;

static class MinecraftWindowReadiness
{
    /// <summary>
    /// Callback shape for EnumWindows: returning true continues the enumeration and returning false
    /// stops it.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr state);

    /// <summary>
    /// Sequential layout keeps the four ints in the order of the Win32 RECT that GetClientRect
    /// fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr state);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out Rect rect);
    /// <summary>
    /// CharSet.Unicode binds the wide-character version, which matches the UTF-16 StringBuilder;
    /// capacity limits how many characters it writes.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, System.Text.StringBuilder text, int capacity);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr window);
    /// <summary>
    /// Each poll finds the window and stops once IsZoomed reports it maximized; otherwise it
    /// re-sends the maximize request and checks again 100 ms later. The loop also ends without
    /// error if the process exits or three seconds pass.
    /// </summary>
    internal static async Task MaximizeAsync(Process process)
    {
        var clock = Stopwatch.StartNew();
        while (!process.HasExited && clock.Elapsed < TimeSpan.FromSeconds(3))
        {
            var window = FindVisibleGameWindow((uint)process.Id);
            if (window != IntPtr.Zero)
            {
                if (IsZoomed(window)) return;
                ShowWindowAsync(window, 3); // SW_MAXIMIZE
            }
            await Task.Delay(100); // window may appear after this first poll
        }
    }

    internal static Task WaitAsync(Process process)
    {
        return WaitAsync(
            hasExited: () => process.HasExited,
            visibleWindow: () => HasVisibleGameWindow((uint)process.Id),
            timeout: TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// The exit check comes first and runs again after the window is seen, so a process that shows
    /// a window and exits between the two checks is reported as a failure, not a success. Each wait
    /// is capped at the time left: with a 2 minute timeout and 1:59.95 elapsed, remaining is 50 ms,
    /// so it waits 50 ms and the next pass either finds the window or throws.
    /// </summary>
    internal static async Task WaitAsync(
        Func<bool> hasExited,
        Func<bool> visibleWindow,
        TimeSpan timeout,
        Func<TimeSpan, Task>? delay = null)
    {
        delay ??= Task.Delay;
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if (hasExited())
                throw new InvalidOperationException("Minecraft penceresi açılmadan oyun kapandı. Launcher açık bırakıldı; tekrar deneyebilirsin.");
            if (visibleWindow())
            {
                if (hasExited())
                    throw new InvalidOperationException("Minecraft açılırken kapandı. Launcher açık bırakıldı; tekrar deneyebilirsin.");
                return;
            }
            var remaining = timeout - clock.Elapsed;
            if (remaining <= TimeSpan.Zero)
                throw new InvalidOperationException("Minecraft penceresi henüz açılmadı. Launcher açık bırakıldı; oyun kaydını kontrol edip tekrar deneyebilirsin.");
            await delay(remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100));
        }
    }

    /// <summary>
    /// Pure test on values already read, so it needs no live window; a zero width or height rejects
    /// windows with an empty client area.
    /// </summary>
    internal static bool IsGameWindowCandidate(uint targetPid, uint candidatePid, bool visible,
        int width, int height, string className)
    {
        return targetPid == candidatePid && visible && width > 0 && height > 0
            && (className.StartsWith("GLFW", StringComparison.OrdinalIgnoreCase)
                || className.StartsWith("LWJGL", StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasVisibleGameWindow(uint targetPid) => FindVisibleGameWindow(targetPid) != IntPtr.Zero;

    /// <summary>
    /// Returns IntPtr.Zero when no window matches, and the handle of the first match otherwise.
    /// </summary>
    private static IntPtr FindVisibleGameWindow(uint targetPid)
    {
        var found = IntPtr.Zero;
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var pid);
            // The cheap checks run first, so the class name is read only for visible windows of
            // the target process whose client rect could be read.
            if (pid != targetPid || !IsWindowVisible(window) || !GetClientRect(window, out var rect))
                return true;
            var builder = new System.Text.StringBuilder(256);
            GetClassName(window, builder, builder.Capacity);
            if (!IsGameWindowCandidate(
                    targetPid, pid, true, rect.Right - rect.Left, rect.Bottom - rect.Top, builder.ToString()))
                return true;
            found = window;
            // Returning false stops EnumWindows, so later matching windows are not examined.
            return false;
        }, IntPtr.Zero);
        return found;
    }
}
