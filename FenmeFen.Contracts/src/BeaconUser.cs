using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// User that owns the beacon.
/// </summary>
public sealed record BeaconUser
{
    /// <summary>
    /// All fields are optional, so a user may carry no identity.
    /// </summary>
    [JsonPropertyName("uid")]
    public string? Uid { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("domain")]
    public string? Domain { get; init; }
}
