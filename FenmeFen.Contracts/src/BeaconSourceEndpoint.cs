using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Endpoint that initiated the beacon traffic.
/// </summary>
public sealed record BeaconSourceEndpoint
{
    /// <summary>
    /// Client IP of the endpoint.
    /// </summary>
    [JsonPropertyName("ip")]
    public required string Ip { get; init; }
}
