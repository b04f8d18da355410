/*
 * Defines the error raised by backend calls and the records a status response deserializes into,
 * with each JSON name mapping a snake_case wire field onto a record parameter. BackendException
 * decides from its kind alone whether a retry makes sense.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralevex.Launcher.Core.Net;

public sealed class BackendException : Exception
{
    /// <summary>
    /// Code defaults to empty, Status to 0 and RetryAfter to null when the caller has none of them.
    /// </summary>
    public BackendException(FailureKind kind, string message, string code = "", int status = 0, TimeSpan? retryAfter = null)
        : base(message) { Kind = kind; Code = code; Status = status; RetryAfter = retryAfter; }

    public FailureKind Kind { get; }
    public string Code { get; }
    public int Status { get; }
    public TimeSpan? RetryAfter { get; }
    /// <summary>
    /// True only for the Offline, Server and RateLimited kinds, whatever Status or RetryAfter hold.
    /// </summary>
    public bool Retryable => Kind is FailureKind.Offline or FailureKind.Server or FailureKind.RateLimited;
}

/// <summary>
/// Closed is the only parameter with a default, so a response without "closed" yields false, and
/// BetaEndsAt is nullable so its absence yields null.
/// </summary>
public sealed record StatusInfo(
    [property: JsonPropertyName("api")] int Api,
    [property: JsonPropertyName("server_time")] long ServerTime,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("latest")] LatestInfo Latest,
    [property: JsonPropertyName("supported_builds")] string[] SupportedBuilds,
    [property: JsonPropertyName("min_launcher")] string MinLauncher,
    [property: JsonPropertyName("launcher_latest")] string LauncherLatest,
    [property: JsonPropertyName("manifest")] string Manifest,
    [property: JsonPropertyName("news_version")] string NewsVersion,
    [property: JsonPropertyName("maintenance")] MaintenanceInfo Maintenance,
    [property: JsonPropertyName("beta_ends_at")] long? BetaEndsAt,
    [property: JsonPropertyName("closed")] bool Closed = false);

public sealed record LatestInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] string Build,
    [property: JsonPropertyName("seq")] long Seq);

public sealed record MaintenanceInfo(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("block_launch")] bool BlockLaunch,
    [property: JsonPropertyName("message")] string Message);
