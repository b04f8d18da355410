namespace Dralevex.Launcher.Core.Install;

/// <summary>
/// How much room is free where a new copy would grow. Injected so the
/// test can say "fifty gigabytes" and mean it.
/// </summary>
public interface IDiskSpace
{
    /// <summary>
    /// Returns bytes free on the volume that holds the given path.
    /// </summary>
    long FreeBytes(string path);
}
