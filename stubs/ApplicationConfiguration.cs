// Stand-in for what the .NET 6+ Windows Forms SDK generates; net48 lacks it.
namespace PeltaNia.Client.WinForms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
