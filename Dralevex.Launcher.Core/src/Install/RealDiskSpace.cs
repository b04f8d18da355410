/*
 * Reports free space on the drive holding a path; relative paths resolve against the current
 * directory first.
 */
namespace Dralevex.Launcher.Core.Install;

public sealed class RealDiskSpace : IDiskSpace
{
    public long FreeBytes(string path) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}
