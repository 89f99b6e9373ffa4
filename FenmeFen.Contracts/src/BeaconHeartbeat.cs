using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// The body of a Beacon heartbeat. A heartbeat carries no Link: it does
/// not extend any chain and reports the destination's state and the
/// progress of its chains.
/// </summary>
public sealed record BeaconHeartbeat
{
    /// <summary>The submitting destination's UUID.</summary>
    [JsonPropertyName("destination_id")]
    public required string DestinationId { get; init; }

    /// <summary>UTC instant the facts below were true.</summary>
    [JsonPropertyName("at")]
    public required string At { get; init; }

    /// <summary>Destination-reported status.</summary>
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// One entry per chain of this destination.
    /// </summary>
    [JsonPropertyName("chains")]
    public required IReadOnlyList<BeaconHeartbeatChain> Chains { get; init; }
}

/// <summary>
/// One chain's accounting inside a heartbeat.
/// </summary>
public sealed record BeaconHeartbeatChain
{
    /// <summary>
    /// The chain identity.
    /// </summary>
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    /// <summary>Last sequence the destination recorded locally.</summary>
    [JsonPropertyName("head")]
    public required long Head { get; init; }

    /// <summary>
    /// Last sequence the destination confirms receipt of.
    /// </summary>
    [JsonPropertyName("acked")]
    public required long Acked { get; init; }
}
