/*
 * Declares two immutable JSON contract records. BeaconFlowEnd carries a final sequence, exit hash,
 * reason and time. BeaconCut describes a removed sequence range, the head hash and seal it ends
 * on, and the retention rule that produced it. Each property is bound to a snake_case wire name,
 * and init-only setters fix the values once an instance is created.
 */
using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

public sealed record BeaconFlowEnd
{
    [JsonPropertyName("last_sequence")] public required long LastSequence { get; init; }
    [JsonPropertyName("exit_hash")]     public required string ExitHash { get; init; }
    [JsonPropertyName("reason")]         public required string Reason { get; init; }
    /// <summary>
    /// Times here and in BeaconCut are plain strings, so these records neither parse nor check
    /// their format.
    /// </summary>
    [JsonPropertyName("at")]              public required string At { get; init; }
}

/// <summary>Retention checkpoint — the seed for the next chain segment.</summary>
public sealed record BeaconCut
{
    /// <summary>
    /// With ThroughSequence this bounds the removed range, and ThroughHeadHash is the hash recorded
    /// at its upper end.
    /// </summary>
    [JsonPropertyName("first_sequence")]   public required long FirstSequence { get; init; }
    [JsonPropertyName("through_sequence")]  public required long ThroughSequence { get; init; }
    [JsonPropertyName("through_head_hash")] public required string ThroughHeadHash { get; init; }
    [JsonPropertyName("through_seal_id")]   public required string ThroughSealId { get; init; }
    [JsonPropertyName("events_removed")]    public required int EventsRemoved { get; init; }
    /// <summary>
    /// The occurrence bounds are nullable and may be left unset, unlike the required members.
    /// </summary>
    [JsonPropertyName("oldest_occurred_at")] public string? OldestOccurredAt { get; init; }
    [JsonPropertyName("newest_occurred_at")] public string? NewestOccurredAt { get; init; }
    [JsonPropertyName("category_key")]       public required string CategoryKey { get; init; }
    [JsonPropertyName("rule_version")]       public required string RuleVersion { get; init; }
    [JsonPropertyName("cycle_id")]            public required string CycleId { get; init; }
    [JsonPropertyName("cutoff_at")]           public required string CutoffAt { get; init; }
    [JsonPropertyName("purged_at")]           public required string PurgedAt { get; init; }
    /// <summary>
    /// These signing fields are optional on the cut itself, while the required Seal always carries
    /// its own algorithm, key id and signature.
    /// </summary>
    [JsonPropertyName("signed_payload_hash")] public string? SignedPayloadHash { get; init; }
    [JsonPropertyName("signature")]           public string? Signature { get; init; }
    [JsonPropertyName("signing_key_id")]      public string? SigningKeyId { get; init; }
    [JsonPropertyName("algorithm")]           public string? Algorithm { get; init; }
    [JsonPropertyName("key_version")]         public string? KeyVersion { get; init; }
    [JsonPropertyName("seal")]                public required BeaconSealRef Seal { get; init; }
}
