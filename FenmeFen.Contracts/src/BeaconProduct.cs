using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Logging product that captured or generated the event.
/// </summary>
public sealed record BeaconProduct
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// OCSF standard field naming the product's vendor.
    /// </summary>
    [JsonPropertyName("vendor_name")]
    public required string VendorName { get; init; }

    /// <summary>
    /// Every metadata that keeps the default shares this one instance; `with` copies it instead of
    /// changing it.
    /// </summary>
    public static BeaconProduct EvvaRo { get; } = new() { Name = "EVVARO", VendorName = "EVVARO SAS" };
}
