using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Hash-chain identification.
/// </summary>
public sealed record BeaconChain
{
    /// <summary>
    /// Logical chain identifier.
    /// </summary>
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    /// <summary>
    /// Subscription identifier.
    /// </summary>
    [JsonPropertyName("subscription")]
    public required string Subscription { get; init; }

    /// <summary>
    /// Business-layer domain/category.
    /// </summary>
    [JsonPropertyName("domain")]
    public required string Domain { get; init; }

    /// <summary>
    /// Retention class name.
    /// </summary>
    [JsonPropertyName("retention_class")]
    public required string RetentionClass { get; init; }

    /// <summary>
    /// Chain generation.
    /// </summary>
    [JsonPropertyName("generation")]
    public required int Generation { get; init; }

    /// <summary>
    /// Storage target name.
    /// </summary>
    [JsonPropertyName("store")]
    public required string Store { get; init; }

    /// <summary>
    /// Genesis timestamp of this generation.
    /// </summary>
    [JsonPropertyName("genesis_at")]
    public required string GenesisAt { get; init; }
}
