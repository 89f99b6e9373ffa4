using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace FenmeFen.Contracts;

/// <summary>
/// Deterministic Beacon identifiers. The same inputs always mint the same
/// UUIDv5, so a replayed batch re-binds to its earlier checkpoint instead of
/// opening a duplicate.
/// </summary>
public static class BeaconBatchId
{
    /// <summary>Name-based namespace derived from the RFC 4122 DNS namespace.</summary>
    public static readonly Guid EvvaRoNamespace =
        NameBased(new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8"), "evvaro");

    /// <summary>
    /// The Beacon batch namespace, derived from <see cref="EvvaRoNamespace"/>.
    /// </summary>
    public static readonly Guid BatchNamespace = NameBased(EvvaRoNamespace, "beacon.batch");

    /// <summary>
    /// The canonical byte string handed to SHA-1. It joins the dash-separated
    /// destination uuid, chain, decimal 64-bit ends, and the exit hash
    /// in upper-case hex with <c>|</c>. Chain is lower-cased because chain
    /// identity is case-insensitive; the hash is upper-cased as the canonical
    /// hex spelling.
    /// </summary>
    public static string CanonicalInput(
        Guid destinationId,
        string chainKey,
        long fromSequence,
        long toSequence,
        string exitHash)
    {
        // A null or blank chain key or exit hash throws instead of minting an id.
        ArgumentException.ThrowIfNullOrWhiteSpace(chainKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(exitHash);

        // Field order, separators and spelling are part of every id, so changing any of them
        // re-mints all batch ids and replays stop re-binding. Example: chain "Orders", sequences 1
        // to 250 gives "...|orders|1|250|...".
        return string.Join(
            '|',
            destinationId.ToString("D"),
            chainKey.ToLowerInvariant(),
            fromSequence.ToString(CultureInfo.InvariantCulture),
            toSequence.ToString(CultureInfo.InvariantCulture),
            exitHash.ToUpperInvariant());
    }

    /// <summary>
    /// Deterministic batch id — UUID version 5 over <see cref="CanonicalInput(Guid, string, long, long, string)"/>
    /// in the <see cref="BatchNamespace"/>.
    /// </summary>
    public static Guid For(
        Guid destinationId,
        string chainKey,
        long fromSequence,
        long toSequence,
        string exitHash)
        => NameBased(
            BatchNamespace,
            CanonicalInput(destinationId, chainKey, fromSequence, toSequence, exitHash));

    /// <summary>
    /// RFC 4122 name-based algorithm — hash the namespace octets followed by the
    /// UTF-8 name octets with SHA-1, set the version nibble to 5 and the
    /// variant bits to the RFC octets.
    /// </summary>
    internal static Guid NameBased(Guid ns, string name)
    {
        Span<byte> nsBytes = stackalloc byte[16];
        // RFC 4122 hashes the namespace in network byte order, and Guid's default layout swaps the
        // first three fields, so dropping bigEndian changes every id.
        ns.TryWriteBytes(nsBytes, bigEndian: true, out _);

        var nameBytes = Encoding.UTF8.GetBytes(name);
        var input = new byte[16 + nameBytes.Length];
        nsBytes.CopyTo(input);
        nameBytes.CopyTo(input, 16);

        var hash = SHA1.HashData(input);

        hash[6] = (byte)((hash[6] & 0x0F) | 0x50); // version 5
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80); // RFC 4122 variant
        // SHA-1 yields 20 bytes. Only the first 16 become the UUID, read back big-endian to match
        // how the namespace was written.
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }
}
