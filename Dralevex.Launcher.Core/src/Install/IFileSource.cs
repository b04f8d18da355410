using Dralevex.Launcher.Core.Releases;

namespace Dralevex.Launcher.Core.Install;

/// <summary>
/// Where bytes come from. Tests give a folder; the product gives the backend.
/// Either way Fetch fills <paramref name="partPath"/> with exactly the bytes.
/// </summary>
public interface IFileSource
{
    /// <summary>
    /// Fetch writes only to partPath; the caller decides whether the result becomes a real file.
    /// </summary>
    Task Fetch(ReleaseManifest m, ManifestFile f, string partPath,
               Action<long> progress, CancellationToken ct);
}
