/*
 * Builds Beacon streams the way a producer would and runs the command on them. Each instance owns
 * a fresh P-256 root key, a key named k1 and a temporary folder that Dispose deletes. The static
 * Links and Hash helpers build hash chains. Seal, Manifest, Sealed and CutStream sign seals and
 * purge markers with k1, and Keyring lists k1's public key, signed by the root. A test typically
 * builds lines, saves them with Write into Dir, then calls Run with the Trusted options and checks
 * the returned code and text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenmeFen.Contracts;

namespace WeldaTor.Tests;

/// <summary>
/// Builds signed Beacon streams and keyrings in a temporary folder, as a producer would, and runs
/// the command on them. Hashes and signatures are computed here, apart from the program's code.
/// </summary>
internal sealed class Fixture : IDisposable
{
    internal const string Space = "t-acme";
    /// <summary>
    /// The key is mixed-case. The purge digest in CutStream spells it "orders" because the marker
    /// digest lower-cases the chain key, while seal messages keep "Orders".
    /// </summary>
    internal const string Key = "Orders";
    internal static readonly Guid Destination = new("3f1c2a9e-7b4d-4e21-9a0c-5d6e7f809a1b");

    internal static readonly BeaconChain Chain = new()
    {
        Key = Key, Subscription = "sub-1", Domain = "sales", RetentionClass = "standard",
        Generation = 1, Store = "primary", GenesisAt = "2026-01-01T00:00:00.000000Z",
    };

    /// <summary>
    /// The keys are new for each fixture, so the root fingerprint differs from run to run and must
    /// be read from RootFingerprint.
    /// </summary>
    private readonly ECDsa _root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _k1 = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    internal string Dir { get; } = Directory.CreateTempSubdirectory("beacon-").FullName;

    /// <summary>
    /// This is upper-case hex of SHA-256 over the root's SubjectPublicKeyInfo, the same formula the
    /// keyring reader compares with --root.
    /// </summary>
    internal string RootFingerprint => Convert.ToHexString(SHA256.HashData(_root.ExportSubjectPublicKeyInfo()));

    public void Dispose()
    {
        _root.Dispose();
        _k1.Dispose();
        Directory.Delete(Dir, true);
    }

    /// <summary>Writes seal-keyring.json: the given kids with k1's key, signed by the root.</summary>
    internal string Keyring(IEnumerable<string> kids = null, bool editAfterSigning = false)
    {
        var publicKey = Convert.ToBase64String(_k1.ExportSubjectPublicKeyInfo());
        // Every listed kid carries k1's public key, so a k1 signature verifies under any of them.
        // The default list is just "k1".
        var keys = (kids ?? ["k1"]).Select(kid => new Dictionary<string, string>
        {
            ["kid"] = kid, ["algorithm"] = "ES256", ["public_key"] = publicKey,
        }).ToList();
        // The root signs the newline-joined "kid|algorithm|public_key" lines. Renaming the first
        // kid to k0 afterwards leaves a signature that no longer covers the list.
        var signature = Sign(_root, string.Join("\n", keys.Select(k => $"{k["kid"]}|{k["algorithm"]}|{k["public_key"]}")));
        if (editAfterSigning)
        {
            keys[0]["kid"] = "k0";
        }
        // The anonymous object's lower-case member names serialize as the keyring's JSON property
        // names.
        var root = new { kid = "root-1", public_key = Convert.ToBase64String(_root.ExportSubjectPublicKeyInfo()), signature };
        return Write("seal-keyring.json", JsonSerializer.Serialize(new { keys, root }));
    }

    /// <summary>
    /// A null previous hash concatenates as an empty string, so the first link hashes "|raw".
    /// </summary>
    internal static string Hash(string previous, string raw)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(previous + "|" + raw)));

    /// <summary>Full links of ranks from..to, chained from <paramref name="previous"/>.</summary>
    internal static List<BeaconLink> Links(long from, long to, string previous = null)
    {
        var links = new List<BeaconLink>();
        for (var seq = from; seq <= to; seq++)
        {
            // The raw data includes the rank, so every link hash differs. Links(4, 5, hash)
            // continues the chain from rank 3's hash.
            var raw = $"{{\"action\":\"login\",\"n\":{seq}}}";
            var hash = Hash(previous, raw);
            links.Add(new BeaconLink
            {
                Metadata = new BeaconMetadata { Uid = $"evt-{seq}" },
                RawData = raw,
                Evvaro = new BeaconExtension
                {
                    Chain = Chain,
                    Integrity = new BeaconIntegrity
                    {
                        Sequence = seq, EventId = $"evt-{seq}", PreviousHash = previous, Hash = hash,
                        IntegrityVersion = 1, HashAlgorithm = "SHA-256",
                    },
                },
            });
            previous = hash;
        }
        return links;
    }

    /// <summary>
    /// The message "namespace|Key|head|hash" is always signed with k1, whatever space or kid is
    /// passed. A different space is still signed correctly but declared under that space, and an
    /// unlisted kid is never found.
    /// </summary>
    internal BeaconSealRef Seal(long head, string hash, string space = Space, string kid = "k1") => new()
    {
        SealId = $"seal-{head}", SealedAt = "2026-01-02T00:00:00Z", HeadSequence = head, HeadHash = hash,
        Algorithm = "ES256", SigningKeyId = kid, Namespace = space,
        Signature = Sign(_k1, $"{space}|{Key}|{head}|{hash}"),
    };

    /// <summary>The manifest of a batch of links, sealed at its last one.</summary>
    internal BeaconManifest Manifest(IReadOnlyList<BeaconLink> links, BeaconSealRef seal = null)
    {
        var first = links[0].Evvaro.Integrity;
        var last = links[^1].Evvaro.Integrity;
        // The default seal sits on the last link, giving EventsBeyondSeal 0. A seal at head 2 over
        // links 1..3 gives 1.
        seal ??= Seal(last.Sequence, last.Hash);
        return new BeaconManifest
        {
            BatchId = BeaconBatchId.For(Destination, Key, first.Sequence, last.Sequence, last.Hash).ToString(),
            DestinationId = Destination.ToString(), Chain = Chain,
            FromSequence = first.Sequence, ToSequence = last.Sequence, DeliveredCount = links.Count, StubCount = 0,
            EntryHash = first.PreviousHash, ExitHash = last.Hash, IntegrityVersion = 1, HashAlgorithm = "SHA-256",
            Seal = seal, EventsBeyondSeal = Math.Max(0, last.Sequence - seal.HeadSequence),
        };
    }

    /// <summary>A sealed batch of ranks 1..3: the manifest line first, then the links.</summary>
    internal List<string> Sealed(Func<BeaconManifest, BeaconManifest> edit = null)
    {
        var links = Links(1, 3);
        var manifest = Manifest(links);
        // The edit sees the finished manifest; BatchId was already derived from the unedited ranks
        // and exit hash.
        return [BeaconJson.Serialize(edit is null ? manifest : edit(manifest)), .. links.Select(BeaconJson.Serialize)];
    }

    /// <summary>
    /// A retention cut of ranks 1..3 with its signed purge marker, then ranks 4..5 sealed; the
    /// digest is spelled out here field by field.
    /// </summary>
    internal List<string> CutStream(Func<BeaconCut, BeaconCut> edit = null)
    {
        var purged = Links(1, 3);
        var hash = purged[^1].Evvaro.Integrity.Hash;
        // Timestamps appear here with six fractional digits, while the cut below spells them with
        // "Z" or "+00:00", so the verifier must normalize them to match.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"orders|1|3|{hash}|seal-3|3|2026-01-01T00:00:00.000000Z|2026-01-01T01:00:00.000000Z|login|r1|c1|2026-02-01T00:00:00.000000Z|2026-02-01T00:05:00.000000Z")));
        var cut = new BeaconCut
        {
            FirstSequence = 1, ThroughSequence = 3, ThroughHeadHash = hash, ThroughSealId = "seal-3", EventsRemoved = 3,
            OldestOccurredAt = "2026-01-01T00:00:00Z", NewestOccurredAt = "2026-01-01T01:00:00+00:00",
            CategoryKey = "login", RuleVersion = "r1", CycleId = "c1",
            CutoffAt = "2026-02-01T00:00:00Z", PurgedAt = "2026-02-01T00:05:00Z",
            SignedPayloadHash = digest, Signature = Sign(_k1, $"{Space}|PURGE:{Key}|3|{digest}"),
            SigningKeyId = "k1", Algorithm = "ES256", Seal = Seal(3, hash),
        };
        var marker = new BeaconLink
        {
            Metadata = new BeaconMetadata { Uid = "cut-1" },
            Evvaro = new BeaconExtension { Chain = Chain, RetentionCut = true, Cut = edit is null ? cut : edit(cut) },
        };
        var kept = Links(4, 5, hash);
        // The stream is the marker, then the manifest of ranks 4..5, then those two links.
        return [BeaconJson.Serialize(marker), BeaconJson.Serialize(Manifest(kept)), .. kept.Select(BeaconJson.Serialize)];
    }

    internal string Write(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        // This creates any subfolders in the name, so names such as "a/b.json" work.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Lines are joined with LF and end with a final newline.
    /// </summary>
    internal string Write(string name, IEnumerable<string> lines) => Write(name, string.Join("\n", lines) + "\n");

    /// <summary>The options of a sealed, anchored and pinned check.</summary>
    internal string[] Trusted() => ["--keys", Keyring(), "--root", RootFingerprint, "--namespace", Space];

    /// <summary>
    /// This environment returns null for every variable, so an hmac run through this overload finds
    /// no secret.
    /// </summary>
    internal static (int Code, string Text) Run(params string[] args) => Run(_ => null, args);

    internal static (int Code, string Text) Run(Func<string, string> environment, params string[] args)
    {
        var output = new StringWriter();
        var code = BeaconVerifyCommand.Run(args, output, environment);
        return (code, output.ToString());
    }

    /// <summary>
    /// ECDsa.SignData produces the same IEEE P1363 (r||s) format that VerifyData expects by
    /// default.
    /// </summary>
    private static string Sign(ECDsa key, string message)
        => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256));
}
