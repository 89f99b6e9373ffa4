namespace FenmeFen.Contracts;

/// <summary>
/// The canonical wire <c>chain_id</c> for a Beacon Link: <c>chn_</c> followed
/// by the 32 lower-case hex characters of a name-based UUID over the
/// case-folded chain key.
/// </summary>
public static class BeaconChainId
{
    public const string Prefix = "chn_";

    /// <summary>
    /// This chain's wire <c>chain_id</c> — the stable identity of the chain.
    /// </summary>
    public static string For(string chainKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(chainKey);
        // The "audit.chain|" prefix keeps chain names apart from other names hashed in this
        // namespace. Lower-casing gives "Orders" and "orders" the same id.
        var id = BeaconBatchId.NameBased(
            BeaconBatchId.EvvaRoNamespace,
            "audit.chain|" + chainKey.ToLowerInvariant())
            .ToString("N");
        return Prefix + id;
    }
}
