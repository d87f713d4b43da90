namespace DradeTo.App.Services;

/// <summary>
/// The saved sign-in token for auto-login ("Remember me"), a plain file next to the language
/// setting. Errors are swallowed: a token that can't be saved or read just means signing in again.
/// </summary>
public static class TokenStore
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dradeTo", "token.txt");

    public static void Save(string token)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, token);
        }
        catch { }
    }

    public static string? Load()
    {
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
        catch { return null; }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); }
        catch { }
    }
}
