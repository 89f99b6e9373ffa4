using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Beacon integrity manifest.
/// Describes a verifiable egress of a range of Beacon events.
/// The first line of an egress file is this object wrapped with the version
/// property name. Immutable data contract.
/// </summary>
public sealed record BeaconManifest
{
    /// <summary>Opaque batch identifier.</summary>
    [JsonPropertyName("batch_id")]
    public string? BatchId { get; init; }

    /// <summary>Opaque configured destination identifier.</summary>
    [JsonPropertyName("destination_id")]
    public string? DestinationId { get; init; }

    /// <summary>
    /// Members marked required must be set on construction, and System.Text.Json fails to
    /// deserialize input that lacks them, so adding or dropping required changes which files load.
    /// </summary>
    [JsonPropertyName("chain")]
    public required BeaconChain Chain { get; init; }

    [JsonPropertyName("from_sequence")]
    public required long FromSequence { get; init; }

    [JsonPropertyName("to_sequence")]
    public required long ToSequence { get; init; }

    [JsonPropertyName("delivered_count")]
    public required int DeliveredCount { get; init; }

    [JsonPropertyName("stub_count")]
    public required int StubCount { get; init; }

    /// <summary>
    /// Nullable and not required, unlike the exit hash, so a manifest may omit it.
    /// </summary>
    [JsonPropertyName("entry_hash")]
    public string? EntryHash { get; init; }

    [JsonPropertyName("exit_hash")]
    public required string ExitHash { get; init; }

    [JsonPropertyName("integrity_version")]
    public required int IntegrityVersion { get; init; }

    [JsonPropertyName("hash_algorithm")]
    public required string HashAlgorithm { get; init; }

    /// <summary>Seal metadata reference.</summary>
    [JsonPropertyName("seal")]
    public BeaconSealRef? Seal { get; init; }

    /// <summary>
    /// Required even though the seal reference above may be null.
    /// </summary>
    [JsonPropertyName("events_beyond_seal")]
    public required long EventsBeyondSeal { get; init; }

    /// <summary>Purge marker reference for this manifest, if any.</summary>
    [JsonPropertyName("purge_marker_ref")]
    public long? PurgeMarkerRef { get; init; }
}

/// <summary>
/// First-line wrapper for a Beacon integrity egress file (versioned property name).
/// The <c>evvaro_manifest/v1</c> property contains the <see cref="BeaconManifest"/> body.
/// </summary>
public sealed record BeaconManifestLine
{
    /// <summary>
    /// The version is part of this property name, so renaming it changes the first-line format that
    /// readers match on.
    /// </summary>
    [JsonPropertyName("evvaro_manifest/v1")]
    public required BeaconManifest Manifest { get; init; }
}
