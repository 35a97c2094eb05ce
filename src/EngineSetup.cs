/*
 * Drives an external engine executable through its command line, waiting for each run and reading
 * its standard output. Elevated setup installs the engine's service and then sets its password,
 * stopping at the first nonzero exit code. RelaunchElevated restarts this program's own executable
 * through the runas verb with --setup-engine and waits for its exit code. GetId and Connect each
 * wrap a single engine call.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace PeltaNia.Client.WinForms;

internal static class EngineSetup
{
    private static readonly string EnginePath = Environment.GetEnvironmentVariable("ZENRALIO_ENGINE") ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");

    public static int RunElevatedSetup(string? password)
    {
        var code = Run("--install-service", out _);
        // A null password falls back to the stored or newly created engine password; the result is
        // 0 only when both steps exit with 0.
        return code != 0 ? code : Run($"--password \"{password ?? EnginePasswordStore.ReadOrCreate()}\"", out _);
    }

    public static bool RelaunchElevated(string password)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, $"--setup-engine \"{password}\"")
                { UseShellExecute = true, Verb = "runas" })!;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        // The user refused the elevation prompt.
        catch (Win32Exception) { return false; }
    }

    /// <summary>
    /// Gives the trimmed output, or null on a nonzero exit or blank output.
    /// </summary>
    public static string? GetId() => Run("--get-id", out var output) == 0 && output.Trim() is { Length: > 0 } id ? id : null;

    public static void Connect(string rustDeskId, string password) =>
        Process.Start(new ProcessStartInfo(EnginePath, $"--connect {rustDeskId} --password \"{password}\"") { UseShellExecute = false })?.Dispose();

    private static int Run(string arguments, out string output)
    {
        using var process = Process.Start(new ProcessStartInfo(EnginePath, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }
}
