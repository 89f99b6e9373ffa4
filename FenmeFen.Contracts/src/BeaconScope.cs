using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Scope identifiers of a ledger row.
/// </summary>
public sealed record BeaconScope
{
    /// <summary>
    /// Subscription identifier (always required).
    /// </summary>
    [JsonPropertyName("subscription_uid")]
    public required string SubscriptionUid { get; init; }

    /// <summary>
    /// Workspace identifier (optional).
    /// </summary>
    [JsonPropertyName("workspace_uid")]
    public string? WorkspaceUid { get; init; }

    /// <summary>
    /// Campaign identifier (optional).
    /// </summary>
    [JsonPropertyName("campaign_uid")]
    public string? CampaignUid { get; init; }
}
