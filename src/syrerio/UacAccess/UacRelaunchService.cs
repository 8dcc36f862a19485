using System.Diagnostics;
using System.Security.Principal;

namespace syrerio.UacAccess;

// The launcher, and the game it starts, run with the user's own rights, never elevated.
internal static class UacRelaunchService
{
    internal const string HelperArgument = "--horizon-unelevated";

    // Started by a service or a task there is no desktop to show the launcher on.
    internal static bool TryHandleServiceMode(string[] args) => !Environment.UserInteractive;

    internal static bool TryRunHelperMode(string[] args)
    {
        string[] rest = args.Where(arg => !arg.Equals(HelperArgument, StringComparison.OrdinalIgnoreCase)).ToArray();
        string launcher = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher dosyası bulunamadı.");
        if (rest.Length != args.Length)
            return !IsElevated() && Start(launcher, rest);
        if (!IsElevated())
            return false;
        string commandLine = string.Join(" ", new[] { launcher, HelperArgument }.Concat(rest).Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\""));
        return Start("runas.exe", ["/trustlevel:0x20000", commandLine]);
    }

    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static bool Start(string fileName, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(fileName) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info);
        return process is not null;
    }
}
