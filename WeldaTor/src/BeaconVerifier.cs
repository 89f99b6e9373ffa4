/*
 * Verifies a stream of chain links, batch manifests and heartbeats, and produces a report with a
 * status for the whole stream. The Add overloads file each item under a ChainState keyed by chain
 * key and genesis string. At that point divergent duplicates are rejected and each full link's
 * hash is recomputed. Finish must run after every Add: it inspects the keyring to fix the proof
 * level a verified signature can reach, checks stream-wide namespaces, re-genesis and heartbeats,
 * then runs Check on each chain in key and genesis order. Check links ranks, verifies seals and
 * purge cuts, spreads seal marks down from sealed heads, groups ranks into verdict ranges and
 * checks manifests and flow ends. Every problem becomes a Broken, Incomplete or Note finding
 * through ChainState, and those findings decide the final status.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenmeFen.Contracts;
using EVVARO_SignOff_Artifact.Package;

namespace WeldaTor;

internal sealed partial class BeaconVerifier
{
    /// <summary>Preuve la plus forte : chaîne + clé attestée par la racine + épinglée.</summary>
    internal const string Sealed = "SCELLÉ";

    /// <summary>Signée, mais un ancrage amont manque : --root ou --namespace.</summary>
    internal const string SealedWithReserve = "SCELLÉ SOUS RÉSERVE";

    /// <summary>Aucun sceau n'engage cette plage : l'empreinte n'est prouvée que par le chaînage.</summary>
    internal const string ChainOnly = "CHAÎNAGE SEUL";

    /// <summary>La signature ne peut pas être vérifiée : rien n'est établi.</summary>
    internal const string Unverifiable = "NON VÉRIFIABLE";

    /// <summary>
    /// Status used for a range, a cut or the whole report as soon as a Broken finding applies to
    /// it.
    /// </summary>
    internal const string Broken = "ROMPU";

    /// <summary>
    /// Invariant culture for parsing instants and GUIDs and for formatting messages through Str, so
    /// numbers and dates read the same on any machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Raw keyring bytes; when null, Finish skips inspection, so _anchored stays false and the
    /// keyring label reports that no keys were given.
    /// </summary>
    private readonly byte[] _keyring;
    /// <summary>
    /// Passed with the keyring bytes to KeyringReader.Inspect, whose trust result decides whether
    /// the keyring counts as anchored.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Trimmed namespace, or null when the argument is blank. When non-null it lets verified seals
    /// reach Sealed and suppresses the mixed-namespace finding in Finish.
    /// </summary>
    private readonly string _pinned;

    /// <summary>
    /// Set by Finish from the keyring trust; Reserve uses it to explain which anchor is missing.
    /// </summary>
    private bool _anchored;
    /// <summary>
    /// Proof level given to any signature that CheckSignature reports as verified. Finish sets it
    /// to Sealed only when the keyring is anchored and a namespace is pinned, to Unverifiable when
    /// the keyring is untrustworthy, and to Reserved otherwise.
    /// </summary>
    private Proof _verified = Proof.Reserved;

    private readonly Dictionary<string, KeyringLookup> _keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Each genesis string of a key gets its own instance, so a re-created chain is verified
    /// separately from the earlier one.
    /// </summary>
    private readonly Dictionary<(string Key, string Genesis), ChainState> _chains = new();
    /// <summary>
    /// Serialized forms of manifests already accepted, across all chains, used to drop exact
    /// repeats.
    /// </summary>
    private readonly HashSet<string> _manifests = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept raw until Finish; repeats do no harm because Heartbeats keeps only the highest
    /// acknowledged rank per key.
    /// </summary>
    private readonly List<BeaconHeartbeat> _heartbeats = new();

    /// <summary>
    /// Counters bumped on every Add and on each duplicate, then handed to the report as they are.
    /// </summary>
    internal InputStats Stats { get; } = new();

    internal BeaconVerifier(byte[] keyring, string root, string pinnedNamespace)
    {
        _keyring = keyring;
        _root = root;
        // A blank or whitespace-only namespace means "not pinned", not an empty namespace.
        _pinned = string.IsNullOrWhiteSpace(pinnedNamespace) ? null : pinnedNamespace.Trim();
    }

    // ------------------------------------------------------------------ ingestion

    internal void Add(BeaconLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        Stats.Links++;

        // The chain instance is created on first sight of its key and genesis pair, so any link
        // can open a chain.
        var chain = ChainOf(link.Evvaro.Chain);
        var uid = link.Metadata.Uid;
        var evvaro = link.Evvaro;

        // A stub that fills any content field breaks the chain at its sequence, or with no rank if
        // it has no integrity. It is then dropped entirely: no uid record and no node.
        if (evvaro.Stub && CarriesContent(link))
        {
            chain.Break(evvaro.Integrity?.Sequence,
                $"jalon porteur de contenu : {uid} est marqué jalon mais décrit un acte, invérifiable");
            return;
        }

        // The probative fingerprint covers integrity, cut and flow-end data; the content hash
        // covers raw_data only and is null without it. A stub and the full form of the same link
        // therefore share a fingerprint and differ only in content.
        var probative = Fingerprint(link);
        var content = link.RawData is null ? null : SHA256.HashData(Encoding.UTF8.GetBytes(link.RawData));

        // Doublon exact bénin : même maillon reçu plusieurs fois. Un même UID peut
        // revenir en jalon puis en plein : le jalon cède alors la place au plein.
        var recovering = false;
        // A uid already seen is either an exact repeat, a stub later replaced by its full form, or
        // a divergence.
        if (chain.Uids.TryGetValue(uid, out var seen))
        {
            // Content is compared only when both copies carry it. A stub arriving before or after
            // its full form is not divergent as long as the fingerprints agree.
            if (!probative.AsSpan().SequenceEqual(seen.Probative)
                || (seen.Content is not null && content is not null && !content.AsSpan().SequenceEqual(seen.Content)))
            {
                chain.Break(evvaro.Integrity?.Sequence,
                    $"doublon divergent : l'identifiant {uid} est arrivé sous deux contenus différents");
                return;
            }

            // Recovery: the uid was first seen without content and now arrives full with
            // integrity. For example, uid X as a stub at rank 5 and then full at rank 5: the stub
            // node is removed and the full node is stored with SeenBoth set.
            recovering = seen.Content is null && content is not null && evvaro.Integrity is not null;
            if (!recovering)
            {
                Stats.Duplicates++;
                // A stub arriving after its full form marks that full node as SeenBoth. Manifest
                // then lets the rank be declared as either a stub or a delivered link.
                if (evvaro.Stub
                    && evvaro.Integrity is { } dupIntegrity
                    && chain.Nodes.TryGetValue(dupIntegrity.Sequence, out var dupNode)
                    && !dupNode.IsStub)
                {
                    chain.Nodes[dupIntegrity.Sequence] = dupNode with { SeenBoth = true };
                }
                return;
            }

            // Recovery still counts as a duplicate for statistics, but processing continues so the
            // full link replaces the stub.
            Stats.Duplicates++;
            // The stub node is removed only when it sits at this rank under the same uid. A
            // different uid at that rank stays, and the rank-collision check below breaks the
            // chain.
            if (chain.Nodes.TryGetValue(evvaro.Integrity!.Sequence, out var stubNode)
                && string.Equals(stubNode.Uid, uid, StringComparison.Ordinal))
            {
                chain.Nodes.Remove(evvaro.Integrity!.Sequence);
            }
        }

        // Overwritten on recovery so the stored content is now the full one, and any later full
        // copy with other raw_data is caught as divergent.
        chain.Uids[uid] = new Seen(probative, content);

        // Retention cuts and flow ends create no node; their ranks are accounted for only through
        // cut coverage and the flow-end checks in Check.
        if (evvaro.RetentionCut)
        {
            if (evvaro.Cut is null)
            {
                // A cut without its marker is a rankless break, so it affects findings and the
                // report status but no range.
                chain.Break(null, $"coupe {uid} sans marqueur");
                return;
            }
            chain.Cuts.Add(evvaro.Cut);
            return;
        }

        if (evvaro.FlowEnd)
        {
            if (evvaro.End is null)
            {
                chain.Break(null, $"fin de flux {uid} sans contenu");
                return;
            }
            chain.Ends.Add(evvaro.End);
            return;
        }

        // Every other link must carry integrity, since its sequence is the rank it occupies.
        var integrity = evvaro.Integrity;
        if (integrity is null)
        {
            chain.Break(null, $"maillon {uid} sans intégrité");
            return;
        }

        var rank = integrity.Sequence;
        var committed = false;

        // Only full links are recomputed; a stub's node keeps Committed false, which stops Anchor
        // from descending past it.
        if (!evvaro.Stub)
        {
            // A failed check still lets the node be stored below, so the rank shows as broken
            // rather than missing.
            if (link.RawData is null)
            {
                chain.Break(rank, "maillon plein sans raw_data");
            }
            else if (!string.Equals(integrity.HashAlgorithm, "SHA-256", StringComparison.Ordinal))
            {
                chain.Break(rank, $"algorithme d'empreinte inconnu : « {integrity.HashAlgorithm} »");
            }
            else
            {
                var hash = BeaconFormulas.LinkHash(integrity.PreviousHash, link.RawData);
                // Ordinal comparison: a declared hash that differs only in letter case counts as a
                // mismatch.
                committed = string.Equals(hash, integrity.Hash, StringComparison.Ordinal);
                if (!committed)
                {
                    chain.Break(rank, $"empreinte recalculée {Short(hash)} ≠ déclarée {Short(integrity.Hash)} : raw_data ou previous_hash modifié");
                }
            }
        }

        // When two different links claim the same rank, the first one stays and the later one is
        // only reported. Exact repeats returned earlier, and a recovered stub was already removed.
        if (chain.Nodes.TryGetValue(rank, out var existing))
        {
            chain.Break(rank, $"deux maillons différents au même rang ({existing.Uid}, {uid})");
            return;
        }

        chain.Nodes[rank] = new Node(uid, evvaro.Stub, integrity.Hash, integrity.PreviousHash, committed, recovering);
    }

    /// <summary>
    /// Absent parts hash as empty strings, and the three parts are joined by newlines before
    /// SHA-256, so one link always yields one fixed fingerprint.
    /// </summary>
    private static byte[] Fingerprint(BeaconLink link)
    {
        var evvaro = link.Evvaro;
        string[] parts =
        [
            evvaro.Integrity is null ? "" : JsonSerializer.Serialize(evvaro.Integrity, BeaconJson.Options),
            evvaro.Cut is null ? "" : JsonSerializer.Serialize(evvaro.Cut, BeaconJson.Options),
            // At est exclu : deux émissions d'une même fin de flux restent des doublons.
            evvaro.End is null ? "" : JsonSerializer.Serialize(evvaro.End with { At = "" }, BeaconJson.Options),
        ];
        return SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', parts)));
    }

    // Un jalon ne doit porter aucun champ de contenu : le moindre champ présent
    // en fait un maillon déguisé.
    private static bool CarriesContent(BeaconLink link)
    {
        var evvaro = link.Evvaro;
        return link.RawData is not null
            || link.Time is not null
            || link.ClassUid is not null
            || link.Actor is not null
            || link.SourceEndpoint is not null
            || link.HttpRequest is not null
            || evvaro.ActionCode is not null
            || evvaro.Result is not null
            || evvaro.OccurredTime is not null
            || evvaro.Scope is not null
            || evvaro.OnBehalfOf is not null
            || evvaro.Cut is not null
            || evvaro.End is not null;
    }

    /// <summary>
    /// Exact repeats are detected by the manifest's full serialized form. Two different manifests
    /// for the same range are both kept, and each is checked by Manifest.
    /// </summary>
    internal void Add(BeaconManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Stats.Manifests++;
        // The set spans all chains, so an identical manifest counts once even if it is fed twice.
        if (!_manifests.Add(BeaconJson.Serialize(manifest)))
        {
            Stats.Duplicates++;
            return;
        }
        ChainOf(manifest.Chain).Manifests.Add(manifest);
    }

    internal void Add(BeaconHeartbeat heartbeat)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);
        Stats.Heartbeats++;
        _heartbeats.Add(heartbeat);
    }

    // ------------------------------------------------------------------ verdict

    internal BeaconReport Finish(DateTimeOffset at)
    {
        // Findings that belong to no single chain: keyring trust, namespaces, re-genesis,
        // heartbeats for absent chains, empty input.
        var global = new List<Finding>();

        var keyring = _keyring is null ? null : KeyringReader.Inspect(_keyring, _root);
        _anchored = keyring?.Trust == KeyringTrust.Anchored;
        _verified = _anchored && _pinned is not null ? Proof.Sealed : Proof.Reserved;

        // These trust states lower every verified signature to Unverifiable and add a global
        // break, which alone makes the whole report Broken. Attested and Unattested keyrings keep
        // Reserved.
        if (keyring?.Trust is KeyringTrust.HashMismatch or KeyringTrust.NotSealed or KeyringTrust.NameTooLong or KeyringTrust.LimitsExceeded)
        {
            _verified = Proof.Unverifiable;
            global.Add(new Finding(FindingKind.Broken, null, $"trousseau non fiable : {keyring.Detail}"));
        }

        // Namespaces are read from manifest seals and cut seals of every chain, deduplicated and
        // sorted ordinally so the message is stable.
        var spaces = _chains.Values
            .SelectMany(c => c.Manifests.Select(m => m.Seal?.Namespace).Concat(c.Cuts.Select(x => x.Seal.Namespace)))
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // Mixing namespaces is flagged here only when none is pinned.
        if (_pinned is null && spaces.Count > 1)
        {
            global.Add(new Finding(FindingKind.Broken, null, "espace de scellement non constant sur le flux : " + string.Join(", ", spaces)));
        }

        // A key with several genesis instances only earns a note, because each instance is checked
        // on its own.
        foreach (var g in _chains.Values.GroupBy(c => c.Key, StringComparer.Ordinal).Where(g => g.Count() > 1))
        {
            global.Add(new Finding(FindingKind.Note, null, $"re-genèse : la clé « {g.Key} » porte {g.Count()} instances ({string.Join(", ", g.Select(c => c.GenesisAt).Order(StringComparer.Ordinal))}) — chacune est vérifiée seule"));
        }

        // Runs before Check so heartbeat findings already sit in each chain's Findings list when
        // its ChainReport is built and when the statuses are tallied.
        Heartbeats(global);

        // Sorting by key, then genesis string, keeps the report order independent of input order.
        var chains = _chains.Values
            .OrderBy(c => c.Key, StringComparer.Ordinal)
            .ThenBy(c => c.GenesisAt, StringComparer.Ordinal)
            .Select(Check)
            .ToList();

        if (chains.Count == 0)
        {
            global.Add(new Finding(FindingKind.Incomplete, null, "aucune chaîne dans l'entrée"));
        }

        // A Broken finding, global or in any chain, makes the stream hostile whatever else holds.
        var hostile = global.Any(f => f.Kind == FindingKind.Broken) || chains.SelectMany(c => c.Findings).Any(f => f.Kind == FindingKind.Broken);
        // Incomplete if any chain is not complete, or if any Incomplete finding exists anywhere.
        var incomplete = !chains.TrueForAll(c => c.Complete) || global.Any(f => f.Kind == FindingKind.Incomplete) || chains.SelectMany(c => c.Findings).Any(f => f.Kind == FindingKind.Incomplete);

        // Broken outranks incomplete, which outranks sealed. A chain is complete only when its
        // ranks carry Proof.Sealed, which needs an anchored keyring and a pinned namespace, so
        // without both the best outcome is the incomplete status.
        var (code, status) = hostile ? (BeaconVerifyCommand.Broken, Broken)
            : !incomplete ? (BeaconVerifyCommand.Sealed, Sealed)
            : (BeaconVerifyCommand.Incomplete, "PREUVE INCOMPLÈTE");

        return new BeaconReport(
            at,
            code,
            status,
            Stats,
            KeyringLabel(keyring),
            NamespaceLabel(spaces),
            global,
            chains);
    }

    // ---------------------------------------------------------------- one chain

    private ChainReport Check(ChainState c)
    {
        // Node ranks are distinct dictionary keys, so the sorted array has no repeats; Linkage,
        // Ranges and Manifest's binary search rely on this order.
        var ranks = c.Nodes.Keys.Order().ToArray();
        // Cuts sorted by first sequence, as the sweep in Uncovered requires.
        var cuts = c.Cuts.OrderBy(x => x.FirstSequence).ToList();

        // When genesis_at cannot be read, the chain breaks without a rank and Seals no longer
        // discards seals dated before genesis.
        var genesis = Instant(c.GenesisAt);
        if (genesis is null)
        {
            c.Break(null, $"genesis_at illisible : « {c.GenesisAt} »");
        }

        // Order matters: Ranges reads BrokenRanks, so Linkage, Seals, Cut and Anchor run first.
        // Breaks later raised by Manifest and FlowEnds still reach the findings and the
        // completeness test below.
        Linkage(c, ranks, cuts);

        var seals = Seals(c, genesis);
        var cutVerdict = cuts.Select(cut => Cut(c, cut, seals)).ToList();
        var marks = Anchor(c, seals, cuts);
        var ranges = cutVerdict.Concat(Ranges(c, ranks, marks, seals)).ToList();

        foreach (var manifest in c.Manifests)
        {
            Manifest(c, manifest, ranks);
        }
        FlowEnds(c, ranks);

        // Seals dated before genesis are the only ones left out here.
        var considered = seals.Values.Where(s => s.Considered).ToList();
        bool complete;
        if (considered.Count == 0)
        {
            // Sans sceau, rien ne borne l'empreinte finale : la chaîne n'est prouvée
            // que par son chaînage.
            c.Incomplete(null, "aucun sceau pour cette chaîne : elle n'est prouvée que par son chaînage");
            complete = false;
        }
        else
        {
            // Seuls les rangs jusqu'à la dernière tête scellée comptent : ceux au-delà
            // n'affaiblissent pas la chaîne.
            var lastHead = considered.Max(s => s.Ref.HeadSequence);
            // Example: considered heads 10 and 20 give lastHead 20. With ranks 1–25, ranks 1–20
            // must each carry a Sealed mark and be unbroken, ranks 21–25 are ignored, and every
            // cut verdict must also be Sealed.
            complete = ranks.Where(r => r <= lastHead)
                           .All(r => marks.TryGetValue(r, out var mark) && mark.Proof == Proof.Sealed && !c.BrokenRanks.Contains(r))
                && cutVerdict.TrueForAll(g => g.Status == Sealed);
        }

        // Cut verdicts and rank ranges are merged into one list sorted by start, then end.
        return new ChainReport(c.Key, c.GenesisAt, complete, seals.Count, c.Manifests.Count, [.. ranges.OrderBy(r => r.From).ThenBy(r => r.To)], c.Findings);
    }

    /// <summary>Chaînage : maillon par maillon, trous et ruptures.</summary>
    private static void Linkage(ChainState c, long[] ranks, List<BeaconCut> cuts)
    {
        // A chain with no nodes, for example only cuts or flow ends, has no linkage to check.
        if (ranks.Length == 0)
        {
            return;
        }

        // Rank 1 is genesis and must have no previous hash; if the first rank received is higher,
        // ranks 1 onward are treated as a gap from 0.
        if (ranks[0] == 1)
        {
            if (!string.IsNullOrEmpty(c.Nodes[1].PreviousHash))
            {
                c.Break(1, "genèse : le rang 1 porte une empreinte précédente");
            }
        }
        else
        {
            Gap(c, 0, ranks[0], cuts);
        }

        // Example ranks [1, 2, 5]: rank 2's previous_hash is compared with rank 1's hash, and 2 to
        // 5 is handed to Gap with lo 3 and hi 4.
        for (int i = 1; i < ranks.Length; i++)
        {
            var before = ranks[i - 1];
            var after = ranks[i];

            if (after != before + 1)
            {
                Gap(c, before, after, cuts);
                continue;
            }

            if (!Same(c.Nodes[after].PreviousHash, c.Nodes[before].Hash))
            {
                c.Break(after, Str($"previous_hash ≠ empreinte du rang {before} : la chaîne ne s'emboîte pas"));
            }
        }
    }

    /// <summary>
    /// Called only with after being a received rank, so the node lookup below always finds it.
    /// </summary>
    private static void Gap(ChainState c, long before, long after, List<BeaconCut> cuts)
    {
        var lo = before + 1;
        var hi = after - 1;

        // Une coupe qui s'achève juste avant le maillon suivant donne l'empreinte de
        // sa tête : la jointure se vérifie sans prouver ce qu'il y a dedans.
        var cut = cuts.Find(x => x.ThroughSequence == hi);
        // Only a cut ending exactly at hi is joined to the next node; that node's previous_hash
        // must equal the cut's head hash.
        if (cut is not null && !Same(c.Nodes[after].PreviousHash, cut.ThroughHeadHash))
        {
            c.Break(after, Str($"previous_hash ≠ empreinte de tête de la coupe au rang {hi}"));
        }

        // Chaque sous-plage qu'aucune coupe ne couvre est signalée : incomplète avant
        // le premier maillon reçu, rompue ailleurs.
        foreach (var (gap, gapEnd) in Uncovered(lo, hi, cuts))
        {
            // Before the first received rank, a missing range only leaves the chain incomplete;
            // between received ranks it breaks the chain.
            if (before == 0)
            {
                c.Incomplete(gap, Str($"rangs {gap}–{gapEnd} absents de l'entrée, sans coupe : la genèse n'est pas vérifiée"));
            }
            else
            {
                c.Break(gap, Str($"trou : rangs {gap}–{gapEnd} absents, sans coupe qui les couvre"));
            }
        }
    }

    /// <summary>
    /// Sous-plages de [lo, hi] non couvertes par une coupe.
    /// </summary>
    private static List<(long From, long To)> Uncovered(long lo, long hi, List<BeaconCut> cuts)
    {
        // Sweeps the sorted cuts with next as the first rank not yet covered, recording each
        // stretch a cut skips.
        var list = new List<(long, long)>();
        long next = lo;

        foreach (var cut in cuts)
        {
            if (next > hi)
            {
                break;
            }
            // Cuts are sorted by first sequence, so once one starts past hi none of the rest can
            // cover anything.
            if (cut.FirstSequence > hi)
            {
                break;
            }
            // A cut ending before next adds nothing; Math.Max below keeps next from moving
            // backwards when cuts overlap.
            if (cut.ThroughSequence < next)
            {
                continue;
            }
            if (cut.FirstSequence > next)
            {
                list.Add((next, cut.FirstSequence - 1));
            }
            next = Math.Max(next, cut.ThroughSequence + 1);
        }

        // Example lo 3, hi 10, cuts 4–5 and 7–12: the sweep yields (3,3) and (6,6), and next ends
        // at 13, so no tail is added.
        if (next <= hi)
        {
            list.Add((next, hi));
        }
        return list;
    }

    /// <summary>Sceaux de la chaîne, dédoublonnés par identifiant, avec leur niveau de preuve.</summary>
    private Dictionary<string, SealInfo> Seals(ChainState c, DateTimeOffset? genesis)
    {
        // Par SealId, pas par tête : deux sceaux peuvent passer par la même tête.
        var byId = new Dictionary<string, BeaconSealRef>(StringComparer.OrdinalIgnoreCase);
        // Manifests without a seal are dropped by OfType; cut seals are included with them.
        foreach (var seal in c.Manifests.Select(m => m.Seal).Concat(c.Cuts.Select(x => x.Seal)).OfType<BeaconSealRef>())
        {
            // Seal ids compare case-insensitively. The first seal seen for an id is kept, and a
            // later one that compares unequal breaks the chain at its head and is otherwise
            // dropped.
            if (!byId.TryGetValue(seal.SealId, out var known))
            {
                byId[seal.SealId] = seal;
            }
            else if (known != seal)
            {
                c.Break(seal.HeadSequence, $"sceau {Short(seal.SealId)} présent sous deux contenus différents");
            }
        }

        var result = new Dictionary<string, SealInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var seal in byId.Values)
        {
            var id = Short(seal.SealId);
            var sealedAt = Instant(seal.SealedAt);
            if (sealedAt is null)
            {
                c.Break(seal.HeadSequence, $"sceau {id} : sealed_at illisible");
                // An unreadable seal still counts as considered, so it moves lastHead and counts
                // as a seal, but at ChainOnly Anchor ignores it.
                result[seal.SealId] = new SealInfo(seal, Proof.ChainOnly, true, "sealed_at illisible");
                continue;
            }

            // Only a seal dated strictly before genesis is treated as belonging to an earlier
            // instance of the key and excluded.
            if (genesis is not null && sealedAt < genesis)
            {
                c.Note(seal.HeadSequence, $"sceau {id} scellé le {seal.SealedAt}, avant la genèse : instance précédente de la clé, écarté");
                result[seal.SealId] = new SealInfo(seal, Proof.ChainOnly, false, "antérieur à la genèse");
                continue;
            }

            // The signature is checked over the chain key, head rank and head hash in the seal's
            // namespace; only the result state and detail are used here.
            var sig = CheckSignature(seal.Namespace, c.Key, seal.HeadSequence, seal.HeadHash, seal.Algorithm, seal.SigningKeyId, seal.Signature);
            switch (sig.State)
            {
                case SignatureState.Verified:
                    // A verified signature earns _verified, the ceiling Finish set from the
                    // keyring and namespace, not automatically Sealed.
                    result[seal.SealId] = new SealInfo(seal, _verified, true, VerifiedDetail(sig.Detail));
                    break;
                case SignatureState.Unverifiable:
                    result[seal.SealId] = new SealInfo(seal, Proof.Unverifiable, true, sig.Detail);
                    break;
                case SignatureState.Foreign:
                    c.Break(seal.HeadSequence, $"sceau {id} d'un espace étranger : {sig.Detail}");
                    result[seal.SealId] = new SealInfo(seal, Proof.ChainOnly, true, sig.Detail);
                    break;
                default:
                    c.Break(seal.HeadSequence, $"signature du sceau {id} invalide : {sig.Detail}");
                    result[seal.SealId] = new SealInfo(seal, Proof.ChainOnly, true, sig.Detail);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Produces the verdict range for a cut, first sequence to through sequence, and adds breaks to
    /// the chain for anything inconsistent.
    /// </summary>
    private RangeVerdict Cut(ChainState c, BeaconCut cut, Dictionary<string, SealInfo> seals)
    {
        var through = cut.ThroughSequence;
        // Snapshot so the status below reflects only breaks raised while checking this cut,
        // including those from Marker.
        var broken = c.BrokenCount;

        // The cut's seal must point at the cut's through rank, head hash and seal id.
        if (cut.Seal.HeadSequence != through || !Same(cut.Seal.HeadHash, cut.ThroughHeadHash)
            || !string.Equals(cut.Seal.SealId, cut.ThroughSealId, StringComparison.OrdinalIgnoreCase))
        {
            c.Break(through, "coupe : le sceau de coupe n'est pas adossé au rang et à l'empreinte coupés");
        }

        // When the through rank is also present as a node, its hash must match the cut's head
        // hash.
        if (c.Nodes.TryGetValue(through, out var tail) && !Same(tail.Hash, cut.ThroughHeadHash))
        {
            c.Break(through, Str($"coupe : l'empreinte du rang {through} n'est pas celle de la coupe"));
        }

        var (proof, detail) = Marker(c, cut);
        seals.TryGetValue(cut.Seal.SealId, out var seal);

        // Proof values are ordered, so Math.Min takes the weaker of marker and seal. Example:
        // marker Sealed (3) with seal Reserved (2) gives Reserved, labelled as sealed with
        // reserve. A seal missing from the map gives ChainOnly.
        var cutProof = seal is null ? Proof.ChainOnly : (Proof)Math.Min((int)proof, (int)seal.Proof);
        var reason = Str($"coupe : {cut.EventsRemoved} événement(s) purgé(s) ({cut.CategoryKey} {cut.RuleVersion}) — marqueur : {detail} ; sceau de coupe {Short(cut.Seal.SealId)} : {seal?.Detail ?? "absent"}");
        var status = c.BrokenCount > broken ? Broken : Label(cutProof);
        return new RangeVerdict(cut.FirstSequence, through, status, reason);
    }

    /// <summary>
    /// Checks the cut's signed purge marker and returns its proof level with a detail for the
    /// verdict; every failure also breaks the chain at the cut's through rank.
    /// </summary>
    private (Proof Proof, string Detail) Marker(ChainState c, BeaconCut cut)
    {
        var through = cut.ThroughSequence;

        // All four signing fields must be present; an unsigned marker cannot excuse the ranks it
        // covers.
        if (string.IsNullOrEmpty(cut.SignedPayloadHash) || string.IsNullOrEmpty(cut.Signature)
            || string.IsNullOrEmpty(cut.SigningKeyId) || string.IsNullOrEmpty(cut.Algorithm))
        {
            c.Break(through, "coupe : marqueur de purge non signé — il n'excuse pas l'absence des rangs qu'il couvre");
            return (Proof.ChainOnly, "non signé");
        }

        string payload;
        try
        {
            // MarkerDigest can throw FormatException on malformed marker fields; that is reported
            // as an unreadable marker rather than propagated.
            payload = BeaconFormulas.MarkerDigest(c.Key, cut);
        }
        catch (FormatException ex)
        {
            c.Break(through, $"coupe : marqueur illisible ({ex.Message})");
            return (Proof.ChainOnly, "illisible");
        }

        // The recomputed digest is compared case-insensitively with the digest the marker claims
        // was signed, so any edited field shows up here.
        if (!string.Equals(payload, cut.SignedPayloadHash, StringComparison.OrdinalIgnoreCase))
        {
            c.Break(through, "coupe : le marqueur ne correspond plus à ce qui a été signé — un de ses champs a été modifié");
            return (Proof.ChainOnly, "modifié après signature");
        }

        // The signature is checked with the key prefixed by "PURGE:", the through rank, and the
        // digest in the place a seal's head hash would take.
        var sig = CheckSignature(cut.Seal.Namespace, "PURGE:" + c.Key, through, payload,
            cut.Algorithm, cut.SigningKeyId, cut.Signature);
        switch (sig.State)
        {
            case SignatureState.Verified:
                return (_verified, VerifiedDetail(sig.Detail));
            case SignatureState.Unverifiable:
                return (Proof.Unverifiable, sig.Detail);
            case SignatureState.Foreign:
                c.Break(through, "coupe : marqueur d'un espace étranger : " + sig.Detail);
                return (Proof.ChainOnly, sig.Detail);
            default:
                c.Break(through, "coupe : signature du marqueur invalide : " + sig.Detail);
                return (Proof.ChainOnly, sig.Detail);
        }
    }

    /// <summary>
    /// De chaque tête scellée, on descend les rangs tant que chaque maillon est
    /// recalculé et s'emboîte dans le précédent. Le sceau le plus fort l'emporte,
    /// puis la tête la plus haute.
    /// </summary>
    private static Dictionary<long, Mark> Anchor(ChainState c, Dictionary<string, SealInfo> seals, List<BeaconCut> cuts)
    {
        var marks = new Dictionary<long, Mark>();

        // Seals at ChainOnly never anchor. Stronger seals go first, then higher heads, so the best
        // seal claims each rank before weaker ones reach it.
        foreach (var seal in seals.Values.Where(s => s.Considered && s.Proof > Proof.ChainOnly)
                                         .OrderByDescending(s => s.Proof)
                                         .ThenByDescending(s => s.Ref.HeadSequence))
        {
            var head = seal.Ref.HeadSequence;

            // A head held only by a cut ending at that rank is expected and passes silently; any
            // other missing head gets a note.
            if (!c.Nodes.TryGetValue(head, out var tip))
            {
                // Tête absente : légitime si une coupe s'arrête à ce rang, sinon elle
                // est signalée.
                if (!cuts.Exists(x => x.ThroughSequence == head))
                {
                    c.Note(head, Str($"sceau {Short(seal.Ref.SealId)} : tête {head} absente de l'entrée — il ne rattache rien ici"));
                }
                continue;
            }

            if (!Same(tip.Hash, seal.Ref.HeadHash))
            {
                c.Break(head, Str($"le rang {head} ne porte pas l'empreinte que le sceau {Short(seal.Ref.SealId)} a scellée"));
                continue;
            }

            // Example: head 10 sealed, nodes 7–10 committed and linked, node 6 missing. Ranks 10,
            // 9, 8 and 7 are marked, then the walk stops at 7.
            var seq = head;
            // The walk stops at a rank that is missing, recomputed with a mismatch, or already
            // marked at equal or higher proof, so a weaker or lower seal never overwrites a
            // stronger mark.
            while (c.Nodes.TryGetValue(seq, out var node)
                   && (node.IsStub || node.Committed)
                   && !(marks.TryGetValue(seq, out var existing) && existing.Proof >= seal.Proof))
            {
                marks[seq] = new Mark(seal.Proof, seal.Ref.SealId);

                // A stub is marked but ends the walk, as does a previous_hash that does not match
                // the node below.
                if (node.IsStub || !c.Nodes.TryGetValue(seq - 1, out var prev) || !Same(node.PreviousHash, prev.Hash))
                {
                    break;
                }
                seq--;
            }
        }

        return marks;
    }

    /// <summary>
    /// Turns received ranks into contiguous verdict ranges, each rank judged by its break state,
    /// mark and position against the last considered head.
    /// </summary>
    private List<RangeVerdict> Ranges(ChainState c, long[] ranks, Dictionary<long, Mark> marks, Dictionary<string, SealInfo> seals)
    {
        // Au-delà de la dernière tête scellée, un rang n'est rattaché à aucun sceau.
        var lastHead = seals.Values.Where(s => s.Considered).Select(s => s.Ref.HeadSequence).DefaultIfEmpty(0).Max();
        var ranges = new List<RangeVerdict>();
        int i = 0;

        while (i < ranks.Length)
        {
            int start = i;
            var state = State(ranks[i]);
            int stubs = 0;

            // A range extends while ranks stay consecutive and their state tuple is identical, so
            // a missing rank or a change of seal, proof or break state starts a new range.
            do
            {
                if (c.Nodes[ranks[i]].IsStub) stubs++;
                i++;
            }
            while (i < ranks.Length && ranks[i] == ranks[i - 1] + 1 && State(ranks[i]) == state);

            string status; string reason;
            if (state.Broken)
            {
                status = Broken;
                reason = "voir les ruptures";
            }
            else if (state.SealId is not null && seals.TryGetValue(state.SealId, out var seal))
            {
                status = Label(state.Proof);
                // A range at Reserved explains which anchor is missing; at other proofs it shows
                // the seal's own detail.
                reason = Str($"sceau {Short(seal.Ref.SealId)}, tête {seal.Ref.HeadSequence} — {(state.Proof == Proof.Reserved ? Reserve() : seal.Detail)}");
            }
            else
            {
                // Un rang peut être structurellement enchaîné sans sceau qui le
                // lie : derrière un jalon, derrière un trou ou une rupture, ou
                // sous une tête scellée absente de l'entrée.
                status = ChainOnly;
                reason = state.Beyond ? "au-delà du dernier sceau" : "non rattaché à un sceau : derrière un jalon, un trou ou une rupture, ou tête scellée absente";
            }

            if (stubs > 0)
            {
                reason += Str($" ; dont {stubs} jalon(s)");
            }

            ranges.Add(new RangeVerdict(ranks[start], ranks[i - 1], status, reason));
        }

        return ranges;

        (bool Broken, Proof Proof, string SealId, bool Beyond) State(long rank)
        {
            // Ranks without a mark default to ChainOnly with no seal id.
            var mark = marks.GetValueOrDefault(rank, new Mark(Proof.ChainOnly, null));
            return (c.BrokenRanks.Contains(rank), mark.Proof, mark.SealId, rank > lastHead);
        }
    }

    /// <summary>
    /// Checks one manifest against the chain: range sanity, batch id, algorithm, then either the
    /// purge form, the flow-end form or the ordinary counts and hashes.
    /// </summary>
    private static void Manifest(ChainState c, BeaconManifest m, long[] ranks)
    {
        var from = m.FromSequence;
        var to = m.ToSequence;
        // Messages fall back to the range as label when the manifest has no batch id.
        var batch = m.BatchId ?? Str($"{from}–{to}");

        if (from < 1 || to < from)
        {
            c.Break(from, Str($"manifeste {batch} : plage {from}–{to} impossible"));
            return;
        }

        // The batch id is recomputed only when both the batch id and the destination id are
        // present; an unparsable id counts as a mismatch.
        if (m.BatchId is not null && m.DestinationId is not null
            && (!Guid.TryParse(m.DestinationId, Inv, out var destination)
                || !Guid.TryParse(m.BatchId, Inv, out var declaredBatch)
                || BeaconBatchId.For(destination, m.Chain.Key, from, to, m.ExitHash) != declaredBatch))
        {
            c.Break(from, $"manifeste {batch} : le BatchId ne se recalcule pas depuis sa destination, sa chaîne, sa plage et son empreinte de sortie");
        }

        if (!string.Equals(m.HashAlgorithm, "SHA-256", StringComparison.Ordinal))
        {
            c.Break(from, $"manifeste {batch} : algorithme d'empreinte inconnu « {m.HashAlgorithm} »");
        }

        // A manifest announcing a purge is checked only against the cut ending at its last rank:
        // no delivered links, one stub, nothing beyond the seal, and an exit hash equal to the cut
        // seal's head hash.
        if (m.PurgeMarkerRef is not null)
        {
            var cut = c.Cuts.Find(x => x.ThroughSequence == to);
            if (cut is null)
            {
                c.Break(to, Str($"manifeste {batch} : coupe annoncée au rang {to}, absente de l'entrée"));
            }
            else if (m.DeliveredCount != 0 || m.StubCount != 1 || m.EventsBeyondSeal != 0 || !Same(m.ExitHash, cut.Seal.HeadHash))
            {
                c.Break(to, $"manifeste {batch} : décomptes ou empreinte de sortie étrangers à la coupe qu'il annonce");
            }
            return;
        }

        // Example: a flow end with last sequence 40 and a manifest for 41–41 delivering nothing.
        // It must declare one stub, and both its entry and exit hashes must equal the flow end's
        // exit hash.
        var end = c.Ends.Find(e => e.LastSequence + 1 == from);
        if (end is not null && from == to && m.DeliveredCount == 0)
        {
            if (m.StubCount != 1 || !Same(m.ExitHash, end.ExitHash) || !Same(m.EntryHash, end.ExitHash))
            {
                c.Break(from, $"manifeste {batch} : incohérent avec la fin de flux qu'il porte");
            }
            return;
        }

        // Comptage, pas un `Any` sur chaque rang : la vérification des manifestes est
        // ainsi O(plage) et plus O(plage × rangs de la chaîne).
        var present = UpperBound(ranks, to) - UpperBound(ranks, from - 1);
        if (present != to - from + 1)
        {
            long missing = from;
            while (c.Nodes.ContainsKey(missing)) missing++;
            c.Break(missing, Str($"manifeste {batch} : {(to - from + 1) - present} maillon(s) de sa plage {from}–{to} absent(s) de l'entrée (premier : {missing})"));
            return;
        }

        int stubs = 0, seenBoth = 0;
        for (long r = from; r <= to; r++)
        {
            var node = c.Nodes[r];
            stubs += node.IsStub ? 1 : 0;
            seenBoth += node.SeenBoth ? 1 : 0;
        }

        // Declared counts must add up to the ranks present, and a rank received in both forms may
        // be declared either way. Example: three ranks, one stub and one seen both ways allows
        // StubCount 1 or 2.
        if (m.DeliveredCount + m.StubCount != present || m.StubCount < stubs || m.StubCount > stubs + seenBoth)
        {
            c.Break(from, Str($"manifeste {batch} : {m.DeliveredCount} plein(s) et {m.StubCount} jalon(s) déclarés, {present - stubs} et {stubs} reçus"));
        }

        if (!Same(c.Nodes[to].Hash, m.ExitHash))
        {
            c.Break(to, Str($"manifeste {batch} : empreinte de sortie ≠ celle du rang {to}"));
        }

        if (!Same(c.Nodes[from].PreviousHash, m.EntryHash))
        {
            c.Break(from, Str($"manifeste {batch} : empreinte d'entrée ≠ previous_hash du rang {from}"));
        }

        // With no seal the expected value is the manifest's last rank itself; otherwise it is how
        // far that rank lies past the seal head, floored at 0. Example: to 50, head 45 gives 5.
        var beyond = m.Seal is null ? to : Math.Max(0, to - m.Seal.HeadSequence);
        if (m.EventsBeyondSeal != beyond)
        {
            c.Break(to, Str($"manifeste {batch} : events_beyond_seal {m.EventsBeyondSeal}, attendu {beyond}"));
        }
    }

    private static void FlowEnds(ChainState c, long[] ranks)
    {
        // The highest received rank, or 0 when the chain has no nodes.
        var last = ranks.Length > 0 ? ranks[^1] : 0;

        foreach (var end in c.Ends)
        {
            var seq = end.LastSequence;
            // Any node received after a flow end's last rank breaks the chain at the highest rank.
            if (last > seq)
            {
                c.Break(last, Str($"maillon au rang {last} après la fin de flux (dernier rang {seq})"));
            }
            else if (c.Nodes.TryGetValue(seq, out var tail))
            {
                if (!Same(tail.Hash, end.ExitHash))
                {
                    c.Break(seq, "fin de flux : empreinte de sortie ≠ celle du dernier rang");
                }
            }
            else if (c.Cuts.Find(x => x.ThroughSequence == seq) is { } cut && Same(cut.ThroughHeadHash, end.ExitHash))
            {
                // rang purgé par une coupe : l'empreinte est la sienne, déjà vérifiée
            }
            else
            {
                // Example: highest node 8, flow end at 10, no node or matching cut at 10, so ranks
                // 9–10 are reported absent.
                c.Break(last + 1, Str($"fin de flux au rang {seq} : rangs {last + 1}–{seq} absents de l'entrée"));
            }
        }
    }

    /// <summary>
    /// Battement : une chaîne qu'il nomme mais dont les rangs manquent ne peut pas
    /// être prouvée silencieuse — c'est exactement l'écran où un drop hors coupe se
    /// loge. Il borne ce que l'entrée doit contenir, jamais l'acquittement exact.
    /// </summary>
    private void Heartbeats(List<Finding> global)
    {
        // Entries are grouped by key across all heartbeats and only the highest acknowledged rank
        // is kept, so order and repeats do not matter.
        foreach (var key in _heartbeats.SelectMany(h => h.Chains).GroupBy(x => x.Key, StringComparer.Ordinal))
        {
            var acked = key.Max(x => x.Acked);
            if (acked <= 0)
            {
                continue;
            }

            // L'instance la plus récente de la clé, selon sa genèse.
            var chain = _chains.Values.Where(c => string.Equals(c.Key, key.Key, StringComparison.Ordinal))
                .MaxBy(c => c.GenesisAt, StringComparer.Ordinal);

            if (chain is null)
            {
                global.Add(new Finding(FindingKind.Incomplete, null, Str($"battement : la chaîne « {key.Key} » est acquittée jusqu'au rang {acked}, et absente de l'entrée")));
                continue;
            }

            // The highest rank the input accounts for, from nodes and cut ends, or 0 when there
            // are none.
            var max = chain.Nodes.Keys.Concat(chain.Cuts.Select(x => x.ThroughSequence)).DefaultIfEmpty(0).Max();
            // A flow end at that rank allows one extra acknowledged rank. Example: input through
            // 30 with a flow end at 30 accepts acked 31, while 32 marks the chain incomplete from
            // rank 31.
            if (acked > max + (chain.Ends.Exists(e => e.LastSequence == max) ? 1 : 0))
            {
                chain.Incomplete(max + 1, Str($"battement : acquitté jusqu'au rang {acked}, entrée jusqu'au rang {max}"));
            }
        }
    }

    // ----------------------------------------------------------------- helpers

    private ChainState ChainOf(BeaconChain chain)
    {
        var id = (chain.Key, chain.GenesisAt);
        if (!_chains.TryGetValue(id, out var c))
        {
            c = new ChainState(chain.Key, chain.GenesisAt);
            _chains[id] = c;
        }
        return c;
    }

    /// <summary>
    /// When the keyring is untrustworthy, a verified signature's detail is rewritten to say it
    /// commits to nothing, matching the Unverifiable proof it was given.
    /// </summary>
    private string VerifiedDetail(string detail) => _verified == Proof.Unverifiable
        ? $"trousseau non fiable : la {detail} n'engage rien"
        : detail;

    /// <summary>
    /// Names whichever of the keyring root and the namespace pin is missing for a range stuck at
    /// Reserved.
    /// </summary>
    private string Reserve() => _anchored
        ? "espace non épinglé (--namespace)"
        : _pinned is null ? "trousseau non ancré (--root) et espace non épinglé (--namespace)" : "trousseau non ancré (--root)";

    /// <summary>
    /// A null inspection means no keyring was supplied; any trust state other than the three named
    /// ones is reported as untrustworthy with its detail.
    /// </summary>
    private static string KeyringLabel(KeyringInspection keyring) => keyring?.Trust switch
    {
        KeyringTrust.Anchored => Str($"ANCRÉ — {keyring.Count} clé(s), racine « {keyring.RootKid} » conforme à l'empreinte fournie"),
        KeyringTrust.Attested => Str($"signé par la racine « {keyring.RootKid} » ({keyring.RootFingerprint}) — empreinte NON fournie (--root) : provenance non établie"),
        KeyringTrust.Unattested => Str($"NON ANCRÉ — {keyring.Count} clé(s), aucune attestation de racine"),
        null => "aucun (--keys absent) : aucun sceau n'est vérifié",
        _ => $"NON FIABLE ({keyring.Trust}) — {keyring.Detail}",
    };

    /// <summary>
    /// A pinned namespace is always reported as pinned, whatever namespaces the stream carries.
    /// </summary>
    private string NamespaceLabel(List<string> spaces) => _pinned switch
    {
        not null => $"épinglé « {_pinned} »",
        _ when spaces.Count == 0 => "aucun espace dans le flux : aucun sceau n'est lié à un tenant",
        _ when spaces.Count == 1 => $"NON épinglé (lu dans le flux : « {spaces[0]} ») — passez --namespace",
        _ => "NON épinglé, et non constant : " + string.Join(", ", spaces),
    };

    /// <summary>
    /// Any proof without its own label, ChainOnly included, reads as chain-only.
    /// </summary>
    private static string Label(Proof proof) => proof switch
    {
        Proof.Sealed => Sealed,
        Proof.Reserved => SealedWithReserve,
        Proof.Unverifiable => Unverifiable,
        _ => ChainOnly,
    };

    /// <summary>
    /// A time without an offset is taken as UTC and the result is normalized to UTC; an unreadable
    /// or null value gives null.
    /// </summary>
    private static DateTimeOffset? Instant(string value)
        => DateTimeOffset.TryParse(value, Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result) ? result : null;

    /// <summary>
    /// Empty and null hashes count as equal, so a genesis link's missing previous hash matches an
    /// empty one; otherwise the comparison is ordinal and case-sensitive.
    /// </summary>
    private static bool Same(string a, string b)
        => string.Equals(string.IsNullOrEmpty(a) ? null : a, string.IsNullOrEmpty(b) ? null : b, StringComparison.Ordinal);

    /// <summary>
    /// Keeps the first 12 characters and adds an ellipsis, for readable ids and hashes in messages.
    /// </summary>
    private static string Short(string value) => value.Length <= 12 ? value : value[..12] + "…";

    /// <summary>
    /// Returns how many elements are less than or equal to value. Example on [1, 2, 3, 5]: value 4
    /// is not found, so ~i gives 3; value 3 sits at index 2, so 3 as well.
    /// </summary>
    private static int UpperBound(long[] sorted, long value)
    {
        var i = Array.BinarySearch(sorted, value);
        return i < 0 ? ~i : i + 1;
    }

    /// <summary>
    /// Formats interpolated messages with the invariant culture.
    /// </summary>
    private static string Str(FormattableString text) => text.ToString(Inv);

    /// <summary>
    /// Committed is true only for a full link whose recomputed hash matched; SeenBoth marks a rank
    /// received both as stub and as full link.
    /// </summary>
    private sealed record Node(string Uid, bool IsStub, string Hash, string PreviousHash, bool Committed, bool SeenBoth);
    /// <summary>
    /// Content is null for links without raw_data, which is what lets a stub later give way to its
    /// full form.
    /// </summary>
    private sealed record Seen(byte[] Probative, byte[] Content);
    /// <summary>
    /// Considered is false only for seals dated before genesis; Detail is the text shown in cut and
    /// range verdicts.
    /// </summary>
    private sealed record SealInfo(BeaconSealRef Ref, Proof Proof, bool Considered, string Detail);
    private sealed record Signature(SignatureState State, string Detail);
    /// <summary>
    /// Proof and seal id assigned to a rank by Anchor.
    /// </summary>
    private readonly record struct Mark(Proof Proof, string SealId);

    /// <summary>
    /// Numeric order is meaningful: Anchor compares and sorts these values and Cut takes their
    /// minimum, so new members must keep weaker proofs lower.
    /// </summary>
    private enum Proof
    {
        ChainOnly = 0,
        Unverifiable = 1,
        Reserved = 2,
        Sealed = 3,
    }

    /// <summary>
    /// Invalid has no case of its own; the default branches treat it, like any unlisted state, as
    /// an invalid signature.
    /// </summary>
    private enum SignatureState
    {
        Verified = 0,
        Unverifiable = 1,
        Invalid = 2,
        Foreign = 3,
    }

    /// <summary>
    /// State of one key and genesis instance: inputs gathered during Add, then findings and broken
    /// ranks gathered during Finish.
    /// </summary>
    private sealed class ChainState
    {
        public ChainState(string key, string genesisAt)
        {
            Key = key;
            GenesisAt = genesisAt;
        }

        public string Key { get; }
        public string GenesisAt { get; }
        public Dictionary<long, Node> Nodes { get; } = new();
        public Dictionary<string, Seen> Uids { get; } = new(StringComparer.Ordinal);
        public List<BeaconCut> Cuts { get; } = new();
        public List<BeaconFlowEnd> Ends { get; } = new();
        public List<BeaconManifest> Manifests { get; } = new();
        public List<Finding> Findings { get; } = new();
        public HashSet<long> BrokenRanks { get; } = new();
        /// <summary>
        /// Counts every break, rankless ones included, unlike BrokenRanks; Cut compares it before
        /// and after to tell whether the cut broke anything.
        /// </summary>
        public int BrokenCount { get; private set; }

        /// <summary>
        /// A break with no rank changes only the findings and the final status, never a range
        /// verdict or the completeness test.
        /// </summary>
        public void Break(long? rank, string cause)
        {
            BrokenCount++;
            if (rank is not null)
            {
                BrokenRanks.Add(rank.Value);
            }
            Findings.Add(new Finding(FindingKind.Broken, rank, cause));
        }

        /// <summary>
        /// Incomplete and Note add findings only; they never mark a rank as broken.
        /// </summary>
        public void Incomplete(long? rank, string cause) => Findings.Add(new Finding(FindingKind.Incomplete, rank, cause));
        public void Note(long? rank, string cause) => Findings.Add(new Finding(FindingKind.Note, rank, cause));
    }
}
