using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Metadata provided by the producing agent.
/// </summary>
public sealed record BeaconMetadata
{
    /// <summary>
    /// Agent-assigned row identifier.
    /// </summary>
    [JsonPropertyName("uid")]
    public required string Uid { get; init; }

    /// <summary>
    /// Optional OCSF schema version (e.g., '1.5.0'). Defaults to 1.5.0 if omitted.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; } = BeaconJson.OcsfVersion;

    /// <summary>
    /// If the key is omitted, the shared EvvaRo instance is kept.
    /// </summary>
    [JsonPropertyName("product")]
    public BeaconProduct Product { get; init; } = BeaconProduct.EvvaRo;

    [JsonPropertyName("correlation_uid")]
    public string? CorrelationUid { get; init; }

    /// <summary>
    /// Epoch milliseconds, like Time.
    /// </summary>
    [JsonPropertyName("processed_time")]
    public long? ProcessedTime { get; init; }

    /// <summary>
    /// OCSF profile URIs this row conforms to. Beacon uses 'evvaro_integrity/v1'.
    /// </summary>
    [JsonPropertyName("profiles")]
    public IReadOnlyList<string>? Profiles { get; init; } = [BeaconJson.IntegrityProfile];
}
