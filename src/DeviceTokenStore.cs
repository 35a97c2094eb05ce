/*
 * Keeps one device token in a per-user local app data file: Read gives null if absent, else
 * trimmed text; Write creates the folder first.
 */
namespace PeltaNia.Client.WinForms;

internal static class DeviceTokenStore
{
    private static readonly string TokenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraLio", "device-token.txt");

    public static string? Read() => File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null;

    public static void Write(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        File.WriteAllText(TokenPath, token);
    }
}
