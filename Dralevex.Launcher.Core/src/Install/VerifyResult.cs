/*
 * Verification outcome: manifest files judged bad, plus extra entries given as strings.
 */
namespace Dralevex.Launcher.Core.Install;

using Dralevex.Launcher.Core.Releases;

public sealed record VerifyResult(IReadOnlyList<ManifestFile> Bad, IReadOnlyList<string> Extra)
{
    /// <summary>
    /// Passes only when both lists are empty.
    /// </summary>
    public bool Ok => Bad.Count == 0 && Extra.Count == 0;
}
