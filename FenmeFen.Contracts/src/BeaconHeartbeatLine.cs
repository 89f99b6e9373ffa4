using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// The heartbeat body's wire shape: the heartbeat record wrapped in its
/// named envelope.
/// </summary>
public sealed record BeaconHeartbeatLine
{
    /// <summary>The destination's self-report.</summary>
    [JsonPropertyName("evvaro_heartbeat/v1")]
    public required BeaconHeartbeat Heartbeat { get; init; }
}
