namespace Dralevex.Launcher.Core.Install;

public static class InstallLocation
{
    private static bool IsInside(string path, string parent)
    {
        // Appending a trailing separator stops "C:\Games\Val" from counting as inside
        // "C:\Games\Dralevex". The match ignores case, as Windows paths do.
        string p = Path.GetFullPath(path).TrimEnd('\\') + '\\';
        string q = Path.GetFullPath(parent).TrimEnd('\\') + '\\';
        return p.StartsWith(q, StringComparison.OrdinalIgnoreCase);
    }
}
