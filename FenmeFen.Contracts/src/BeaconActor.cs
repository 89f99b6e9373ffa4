using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// User whose authenticated session this beacon attests to.
/// </summary>
public sealed record BeaconActor
{
    /// <summary>
    /// An actor object without a user key fails deserialization; leave Actor null instead.
    /// </summary>
    [JsonPropertyName("user")]
    public required BeaconUser User { get; init; }
}
