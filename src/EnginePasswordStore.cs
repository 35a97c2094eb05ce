/*
 * Keeps one engine password in a text file under local application data and generates a random one
 * when none is stored. AdoptFromServer overwrites it with a server value and returns true only if
 * the stored text changed.
 */
using System.Security.Cryptography;

namespace PeltaNia.Client.WinForms;

internal static class EnginePasswordStore
{
    private static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraLio");
    private static readonly string PasswordPath = Path.Combine(AppDir, "engine-password.txt");

    public static bool AdoptFromServer(string password)
    {
        if (string.IsNullOrWhiteSpace(password)) return false;

        var current = ReadOrCreate();
        // The comparison uses the trimmed value, so whitespace alone never counts as a change.
        if (current == password.Trim()) return false;

        Directory.CreateDirectory(AppDir);
        File.WriteAllText(PasswordPath, password.Trim());
        return true;
    }

    public static string ReadOrCreate()
    {
        Directory.CreateDirectory(AppDir);

        if (File.Exists(PasswordPath))
        {
            var existing = File.ReadAllText(PasswordPath).Trim();
            // A file that is empty or holds only whitespace is overwritten with a new password.
            if (!string.IsNullOrWhiteSpace(existing))
                return existing;
        }

        var generated = NewPassword();
        File.WriteAllText(PasswordPath, generated);
        return generated;
    }

    private static string NewPassword()
    {
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var bytes = RandomNumberGenerator.GetBytes(14);
        // Each of the 14 random bytes picks one character from the set by remainder.
        return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
    }
}
