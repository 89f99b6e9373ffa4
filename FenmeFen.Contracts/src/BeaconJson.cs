using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Serializer for Beacon wire bodies: compact output with null properties
/// omitted.
/// </summary>
public static class BeaconJson
{
    public const string OcsfVersion = "1.5.0";
    public const string IntegrityProfile = "evvaro_integrity/v1";

    /// <summary>
    /// Shared by every Serialize call, and System.Text.Json makes options read-only after first
    /// use, so configure them only here. Null properties are left out, not written as null.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// A Link is written bare, while heartbeat and manifest bodies get their named envelope.
    /// </summary>
    public static string Serialize(BeaconLink link)
        => JsonSerializer.Serialize(link, Options);

    /// <summary>
    /// Serializes a heartbeat inside its envelope <see cref="BeaconHeartbeatLine"/>.
    /// </summary>
    public static string Serialize(BeaconHeartbeat heartbeat)
        => JsonSerializer.Serialize(new BeaconHeartbeatLine { Heartbeat = heartbeat }, Options);

    public static string Serialize(BeaconManifest manifest)
        => JsonSerializer.Serialize(new BeaconManifestLine { Manifest = manifest }, Options);

    /// <summary>
    /// Formats a UTC instant to the wire's microsecond-precision ISO-8601.
    /// Sub-microsecond digits are truncated.
    /// </summary>
    public static string Instant(DateTimeOffset value)
        => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Milliseconds since the Unix epoch, truncated toward the previous
    /// millisecond (per <see cref="DateTimeOffset.ToUnixTimeMilliseconds()"/>).
    /// </summary>
    public static long EpochMilliseconds(DateTimeOffset value)
        => value.ToUnixTimeMilliseconds();
}
