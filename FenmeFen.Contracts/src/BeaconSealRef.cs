/*
 * Declares the seal record that BeaconCut embeds as its Seal. It holds an identifier and time, the
 * head sequence and hash it covers, and the algorithm, key id and signature, all under snake_case
 * JSON names.
 */
using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>The signed anchor.</summary>
public sealed record BeaconSealRef
{
    [JsonPropertyName("seal_id")]      public required string SealId { get; init; }
    [JsonPropertyName("sealed_at")]    public required string SealedAt { get; init; }
    [JsonPropertyName("head_sequence")] public required long HeadSequence { get; init; }
    [JsonPropertyName("head_hash")]    public required string HeadHash { get; init; }
    [JsonPropertyName("algorithm")]    public required string Algorithm { get; init; }
    [JsonPropertyName("signing_key_id")] public required string SigningKeyId { get; init; }
    [JsonPropertyName("key_version")]   public string? KeyVersion { get; init; }
    /// <summary>
    /// Nullable, so a seal may name an earlier seal or none.
    /// </summary>
    [JsonPropertyName("previous_seal_id")] public string? PreviousSealId { get; init; }
    [JsonPropertyName("signature")]    public required string Signature { get; init; }
    [JsonPropertyName("namespace")]    public string? Namespace { get; init; }
}
