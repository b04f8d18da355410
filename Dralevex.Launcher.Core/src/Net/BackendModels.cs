using System.Text.Json.Serialization;

namespace Dralevex.Launcher.Core.Net;

/// <summary>
/// What a redeemed invite or a refresh gives: a short-lived access token, the next refresh token
/// (it rotates on every grant), the access token's lifetime in seconds and, when the backend
/// says, the end of the Beta in Unix seconds.
/// </summary>
public sealed record SessionGrant(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] long AccessExpiresIn,
    [property: JsonPropertyName("beta_ends_at")] long? BetaEndsAt);

/// <summary>The backend's leave to launch one build: a ticket, valid until ExpiresAt (Unix seconds).</summary>
public sealed record LaunchGrant(
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("expires_at")] long ExpiresAt);

/// <summary>One news article. Image is a path under the API; Body is a list of paragraphs.</summary>
public sealed record NewsItem(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("date")] DateTimeOffset Date,
    [property: JsonPropertyName("summary")] string? Summary,
    [property: JsonPropertyName("body")] string[]? Body,
    [property: JsonPropertyName("image")] string? Image,
    [property: JsonPropertyName("links")] NewsLink[]? Links);

public sealed record NewsLink(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("url")] string Url);

/// <summary>The backend's error body: a code the launcher knows, and a message it may show.</summary>
internal sealed record ErrorBody(
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("message")] string? Message);
