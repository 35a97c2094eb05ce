namespace PeltaNia.Client.WinForms;

/// <summary>The per-PC token that the server hands out on register.</summary>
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
