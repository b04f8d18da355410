using System.Text.RegularExpressions;

namespace Dralevex.Launcher.Core.Storage;

/// <summary>
/// A local log file that a user can attach to a bug report by hand.
///
/// Nothing written here may contain a secret: anything that looks like a
/// credential is masked on the way in, by construction, not by remembering to
/// remove it one call site at a time.
/// </summary>
public static partial class Log
{
    /// <summary>"detail" level. Still masked and still local-only, but big and
    /// chatty, so it stays off unless someone is actually chasing a problem.</summary>
    public static bool Verbose { get; set; }

    private static readonly object Gate = new();

    /// <summary>Anything that looks like a credential, and never logged whole.</summary>
    [GeneratedRegex(@"(lz[art]_[A-Za-z0-9_-]{8,}|eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+|LZB-[A-Z0-9-]{10,}|Bearer\s+\S+)")]
    private static partial Regex Secret();

    public static string Mask(string s) => Secret().Replace(s, m => m.Value[..Math.Min(4, m.Value.Length)] + "…[hidden]");

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    /// <summary>Finer detail, written only when someone turned it on. The same
    /// masking applies.</summary>
    public static void Detail(string msg)
    {
        if (Verbose) Write("DEBUG", msg);
    }

    private static void Write(string level, string msg)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LauncherPaths.Logs);
                var path = Path.Combine(LauncherPaths.Logs, "launcher.log");
                if (File.Exists(path) && new FileInfo(path).Length > 1_000_000)
                {
                    // Older files are kept, not dropped: the problem that prompted
                    // the report is usually what happened before the rotation.
                    for (var n = 2; n >= 1; n--)
                    {
                        var older = Path.Combine(LauncherPaths.Logs, $"launcher.{n}.log");
                        if (File.Exists(older)) File.Move(older, Path.Combine(LauncherPaths.Logs, $"launcher.{n + 1}.log"), true);
                    }
                    File.Move(path, Path.Combine(LauncherPaths.Logs, "launcher.1.log"), true);
                }
                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {level} {Mask(msg)}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
            // A log that cannot be written must not take the launcher down with it.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
