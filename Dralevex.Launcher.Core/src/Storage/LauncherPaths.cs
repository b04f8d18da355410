namespace Dralevex.Launcher.Core.Storage;

/// <summary>
/// Where the launcher keeps its own files, per Windows user.
/// </summary>
public static class LauncherPaths
{
    private static string? _root;

    /// <summary>The launcher's own working files: settings, session, logs, cache.</summary>
    public static string Root
        => _root ?? (_root = Environment.GetEnvironmentVariable("DRALEVEX_LAUNCHER_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dralevex Launcher"));

    public static string Settings => Path.Combine(Root, "settings.json");
    public static string Session => Path.Combine(Root, "session.dat");
    public static string Logs => Path.Combine(Root, "logs");
    public static string Cache => Path.Combine(Root, "cache");

    /// <summary>Where the standalone release is installed by default.</summary>
    public static string DefaultInstall
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dralevex Beta");

    /// <summary>The game's own save directory.</summary>
    public static string BetaSaves
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dralevex Beta");

    internal static void OverrideForTests(string root) => _root = root;
}
