using Dralevex.Launcher.Core.Releases;

namespace Dralevex.Launcher.Core.Install;

/// <summary>
/// The phases in the order an install reports them; Repairing is used in place of Downloading
/// during repair.
/// </summary>
public enum InstallPhase { Preparing, Downloading, Verifying, Finalizing, Repairing, Done }

/// <summary>One thing that happened. Enough to draw a bar and say what is going on.</summary>
public readonly record struct InstallProgress(InstallPhase Phase, long Done, long Total,
                                              string? Path = null, double Rate = 0);
