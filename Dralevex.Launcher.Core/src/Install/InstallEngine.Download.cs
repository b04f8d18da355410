using Dralevex.Launcher.Core.Releases;

namespace Dralevex.Launcher.Core.Install;

public sealed partial class InstallEngine
{
    /// <summary>
    /// Has the source fill dst + ".part" (resuming a .part an interrupted run left), checks its
    /// size and SHA-256, then moves it to dst. A .part that fails the check is deleted, so the
    /// next try starts from nothing.
    /// </summary>
    private static async Task Download(ReleaseManifest m, ManifestFile f, string dst, IFileSource source,
        Action<long> progress, CancellationToken ct)
    {
        var part = dst + ".part";
        await source.Fetch(m, f, part, progress, ct);
        if (!File.Exists(part) || new FileInfo(part).Length != f.Size || await Sha256Of(part, ct) != f.Sha256)
        {
            if (File.Exists(part)) File.Delete(part);
            throw new InstallException($"A downloaded file failed its check ({f.Path}). It will be downloaded again.", false);
        }
        File.Move(part, dst, overwrite: true);
    }
}
