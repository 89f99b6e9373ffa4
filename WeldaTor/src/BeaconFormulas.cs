using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FenmeFen.Contracts;

namespace WeldaTor;

/// <summary>The hashes that the stream declares and the verifier recomputes.</summary>
internal static class BeaconFormulas
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// SHA-256 over "previous_hash|raw_data" (an empty previous hash at the genesis), in upper-case
    /// hex.
    /// </summary>
    internal static string LinkHash(string previousHash, string rawData)
        => Hex((previousHash ?? string.Empty) + "|" + rawData);

    /// <summary>
    /// The digest that a purge marker's signed_payload_hash declares. Timestamps are read as
    /// instants (UTC without an offset) and written back with <see cref="BeaconJson.Instant"/>; one
    /// that cannot be read throws <see cref="FormatException"/>.
    /// </summary>
    internal static string MarkerDigest(string chainKey, BeaconCut cut) => Hex(string.Join('|',
        chainKey.ToLowerInvariant(),
        cut.FirstSequence.ToString(Inv),
        cut.ThroughSequence.ToString(Inv),
        cut.ThroughHeadHash.ToUpperInvariant(),
        cut.ThroughSealId,
        cut.EventsRemoved.ToString(Inv),
        Instant(cut.OldestOccurredAt),
        Instant(cut.NewestOccurredAt),
        cut.CategoryKey,
        cut.RuleVersion,
        cut.CycleId,
        Instant(cut.CutoffAt),
        Instant(cut.PurgedAt)));

    private static string Instant(string value) => value is null
        ? string.Empty
        : BeaconJson.Instant(DateTimeOffset.Parse(value, Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));

    private static string Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
