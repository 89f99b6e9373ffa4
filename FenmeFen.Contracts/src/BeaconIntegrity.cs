using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Integrity anchor of a ledger row.
/// </summary>
public sealed record BeaconIntegrity
{
    /// <summary>
    /// Position of the row in its chain.
    /// </summary>
    [JsonPropertyName("sequence")]
    public required long Sequence { get; init; }

    /// <summary>
    /// Identifier of the row.
    /// </summary>
    [JsonPropertyName("event_id")]
    public required string EventId { get; init; }

    /// <summary>
    /// Hash of the immediate predecessor row in the chain.
    /// </summary>
    [JsonPropertyName("previous_hash")]
    public string? PreviousHash { get; init; }

    /// <summary>
    /// Hash of this row.
    /// </summary>
    [JsonPropertyName("hash")]
    public required string Hash { get; init; }

    /// <summary>
    /// Integrity version.
    /// </summary>
    [JsonPropertyName("integrity_version")]
    public required int IntegrityVersion { get; init; }

    /// <summary>
    /// Hash algorithm identifier.
    /// </summary>
    [JsonPropertyName("hash_algorithm")]
    public required string HashAlgorithm { get; init; }
}
