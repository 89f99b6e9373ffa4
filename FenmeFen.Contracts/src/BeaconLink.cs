using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Beacon in OCSF Login Activity format.
/// Row-level metadata for login events + session-link signals. The envelope carries the OCSF event-shape fields plus a `evvaro` extension block.
/// </summary>
public sealed record BeaconLink
{
    /// <summary>
    /// OCSF ties the four event codes together: type_uid = class_uid * 100 + activity_id, so class
    /// 3002 with activity 1 gives 300201. Keep them consistent when setting any one.
    /// </summary>
    [JsonPropertyName("class_uid")]
    public int? ClassUid { get; init; }

    [JsonPropertyName("category_uid")]
    public int? CategoryUid { get; init; }

    [JsonPropertyName("activity_id")]
    public int? ActivityId { get; init; }

    [JsonPropertyName("type_uid")]
    public int? TypeUid { get; init; }

    [JsonPropertyName("severity_id")]
    public int? SeverityId { get; init; }

    [JsonPropertyName("status_id")]
    public int? StatusId { get; init; }

    [JsonPropertyName("status_detail")]
    public string? StatusDetail { get; init; }

    /// <summary>
    /// OCSF event time in epoch milliseconds.
    /// </summary>
    [JsonPropertyName("time")]
    public long? Time { get; init; }

    /// <summary>
    /// Metadata and Evvaro are required: initializers must set them, and System.Text.Json rejects
    /// a payload missing either key.
    /// </summary>
    [JsonPropertyName("metadata")]
    public required BeaconMetadata Metadata { get; init; }

    [JsonPropertyName("actor")]
    public BeaconActor? Actor { get; init; }

    [JsonPropertyName("src_endpoint")]
    public BeaconSourceEndpoint? SourceEndpoint { get; init; }

    [JsonPropertyName("http_request")]
    public BeaconHttpRequest? HttpRequest { get; init; }

    [JsonPropertyName("raw_data")]
    public string? RawData { get; init; }

    /// <summary>
    /// EVVARO-specific extension block. Captures typed fields useful inside the platform that don't have a clean OCSF home.
    /// </summary>
    [JsonPropertyName("evvaro")]
    public required BeaconExtension Evvaro { get; init; }
}
