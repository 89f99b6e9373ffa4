// The library's example: mints the ids of one chain and batch, writes a link, a heartbeat and a
// manifest as wire lines, and prints what each call returns.
using FenmeFen.Contracts;

var at = new DateTimeOffset(2026, 12, 14, 9, 30, 0, TimeSpan.Zero).AddTicks(1234567);
var destination = new Guid("3f1c2a9e-7b4d-4e21-9a0c-5d6e7f809a1b");
var chain = new BeaconChain
{
    Key = "orders", Subscription = "sub-1", Domain = "sales", RetentionClass = "standard",
    Generation = 1, Store = "primary", GenesisAt = BeaconJson.Instant(at),
};
// A sample hash in the canonical upper-case hex spelling; the library itself hashes nothing.
const string exitHash = "5E884898DA28047151D0E56F8DC6292773603D0D6AABBDD62A11EF721D1542D8";

Console.WriteLine("BeaconChainId.For       : " + BeaconChainId.For(chain.Key));
Console.WriteLine("BeaconBatchId.For       : " + BeaconBatchId.For(destination, chain.Key, 1, 1, exitHash));
Console.WriteLine("BeaconJson.Instant      : " + BeaconJson.Instant(at));
Console.WriteLine("BeaconJson.EpochMillis  : " + BeaconJson.EpochMilliseconds(at));

var link = new BeaconLink
{
    Time = BeaconJson.EpochMilliseconds(at),
    Metadata = new BeaconMetadata { Uid = "evt-1" },
    RawData = "{\"action\":\"login\"}",
    Evvaro = new BeaconExtension
    {
        Chain = chain,
        Integrity = new BeaconIntegrity
        {
            Sequence = 1, EventId = "evt-1", Hash = exitHash, IntegrityVersion = 1, HashAlgorithm = "SHA-256",
        },
    },
};
Console.WriteLine("link      : " + BeaconJson.Serialize(link));

var heartbeat = new BeaconHeartbeat
{
    DestinationId = destination.ToString(), At = BeaconJson.Instant(at), Status = "ok",
    Chains = [new BeaconHeartbeatChain { Key = chain.Key, Head = 1, Acked = 1 }],
};
Console.WriteLine("heartbeat : " + BeaconJson.Serialize(heartbeat));

var manifest = new BeaconManifest
{
    BatchId = BeaconBatchId.For(destination, chain.Key, 1, 1, exitHash).ToString(),
    DestinationId = destination.ToString(), Chain = chain, FromSequence = 1, ToSequence = 1,
    DeliveredCount = 1, StubCount = 0, ExitHash = exitHash, IntegrityVersion = 1,
    HashAlgorithm = "SHA-256", EventsBeyondSeal = 1,
};
Console.WriteLine("manifest  : " + BeaconJson.Serialize(manifest));
