using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// HTTP request fingerprint at beacon time.
/// </summary>
public sealed record BeaconHttpRequest
{
    /// <summary>
    /// Required, so leave HttpRequest null when the user agent is unknown.
    /// </summary>
    [JsonPropertyName("user_agent")]
    public required string UserAgent { get; init; }
}
