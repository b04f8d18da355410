namespace Dralevex.Launcher.Core.Install;

public static class InstallLocation
{
    /// <summary>
    /// Null when the folder may hold the game; otherwise why not. The game never goes into, or
    /// inside, the saves folder or the launcher's own folder.
    /// </summary>
    public static string? Check(string dir, string savesDir, string launcherDir)
    {
        if (IsInside(dir, savesDir)) return "That folder holds your saves. Choose another folder for the game.";
        if (IsInside(dir, launcherDir)) return "That folder holds the launcher itself. Choose another folder for the game.";
        return null;
    }

    private static bool IsInside(string path, string parent)
    {
        // Appending a trailing separator stops "C:\Games\Val" from counting as inside
        // "C:\Games\Dralevex". The match ignores case, as Windows paths do.
        string p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string q = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return p.StartsWith(q, StringComparison.OrdinalIgnoreCase);
    }
}
