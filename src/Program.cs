/*
 * Starts the WinForms client and logs unhandled exceptions from both the AppDomain and UI-thread
 * paths. Launched with --setup-engine, it runs only the elevated engine setup and exits; otherwise
 * it shows MainForm until it closes.
 */
namespace PeltaNia.Client.WinForms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Crash breadcrumb written to {localappdata}/ZenraLio/crash.txt.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(e.ExceptionObject as Exception);
        Application.ThreadException += (_, e) => WriteCrash(e.Exception);

        ApplicationConfiguration.Initialize();

        // Elevated re-launch: runs only the engine setup, then exits without showing MainForm.
        int setupIdx = Array.FindIndex(args, a => a.Equals("--setup-engine", StringComparison.OrdinalIgnoreCase));
        if (setupIdx >= 0)
        {
            // The argument after the flag, if there is one, goes to setup, and setup's return
            // value becomes the process exit code.
            return EngineSetup.RunElevatedSetup(setupIdx + 1 < args.Length ? args[setupIdx + 1] : null);
        }

        try
        {
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            WriteCrash(ex);
            // Rethrowing after logging lets the failure reach the runtime instead of ending the
            // process with exit code 0.
            throw;
        }
        return 0;
    }

    private static void WriteCrash(Exception? ex)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenraLio");
            Directory.CreateDirectory(dir);
            // Each crash overwrites the previous file, so only the latest exception is kept; I/O
            // errors are swallowed so the handler itself cannot throw.
            File.WriteAllText(Path.Combine(dir, "crash.txt"), ex?.ToString() ?? "unknown");
        }
        catch { }
    }
}
