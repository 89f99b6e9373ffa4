/*
 * Runs the verifier on streams built from Fixture links with one rule broken at a time and checks
 * the exit codes and messages. The broken rules are a missing rank, manifest counts or a BatchId
 * that do not match, a heartbeat acknowledging past the input, and flow-end markers with the wrong
 * exit hash or position. Heartbeat and End build the extra records that are appended to a stream.
 */
using FenmeFen.Contracts;

namespace WeldaTor.Tests;

/// <summary>The verifier's rules on gaps, manifests, heartbeats and flow ends, through the command.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Acknowledges the fixture chain up to acked, with head equal to acked, so the heartbeat
    /// claims that many ranks were delivered.
    /// </summary>
    private static BeaconHeartbeat Heartbeat(long acked) => new()
    {
        DestinationId = Fixture.Destination.ToString(), At = "2026-01-03T00:00:00Z", Status = "ok",
        Chains = [new BeaconHeartbeatChain { Key = Fixture.Key, Head = acked, Acked = acked }],
    };

    /// <summary>
    /// A flow-end link on the fixture chain that declares last sequence 3; callers pass rank 3's
    /// hash to make it match, or another rank's hash to make it fail.
    /// </summary>
    private static BeaconLink End(string exitHash) => new()
    {
        Metadata = new BeaconMetadata { Uid = "end-1" },
        Evvaro = new BeaconExtension
        {
            Chain = Fixture.Chain, FlowEnd = true,
            End = new BeaconFlowEnd { LastSequence = 3, ExitHash = exitHash, Reason = "closed", At = "2026-01-03T00:00:00Z" },
        },
    };

    [Fact]
    public void GapsWrongManifestsHeartbeatsAndFlowEndsAreReported()
    {
        using var f = new Fixture();
        var links = Fixture.Links(1, 5);
        var hash3 = links[2].Evvaro.Integrity.Hash;
        List<string> sealedLines = f.Sealed();

        // A manifest over links 1–5 followed by every link except sequence 3 leaves rank 3 as a
        // gap that no cut covers, and this gives exit 1.
        var gap = Fixture.Run([f.Write("gap.ndjson", [BeaconJson.Serialize(f.Manifest(links)), .. links.Where(l => l.Evvaro.Integrity.Sequence != 3).Select(BeaconJson.Serialize)]), .. f.Trusted()]);
        Assert.Equal(1, gap.Code);
        Assert.Contains("rang 3 : trou : rangs 3–3 absents, sans coupe qui les couvre", gap.Text);
        Assert.Contains("1 maillon(s) de sa plage 1–5 absent(s) de l'entrée (premier : 3)", gap.Text);

        var counts = Fixture.Run([f.Write("counts.ndjson", f.Sealed(m => m with { DeliveredCount = 2, EventsBeyondSeal = 1 })), .. f.Trusted()]);
        Assert.Equal(1, counts.Code);
        Assert.Contains("2 plein(s) et 0 jalon(s) déclarés, 3 et 0 reçus", counts.Text);
        Assert.Contains("events_beyond_seal 1, attendu 0", counts.Text);

        var batch = f.Sealed(m => m with { BatchId = Guid.Empty.ToString() });
        Assert.Contains("le BatchId ne se recalcule pas", Fixture.Run([f.Write("batch.ndjson", batch), .. f.Trusted()]).Text);

        // A heartbeat acknowledged to 5 over an input that stops at 3 makes the result incomplete
        // (exit 3), reported from rank 4.
        var acked = Fixture.Run([f.Write("acked.ndjson", [.. sealedLines, BeaconJson.Serialize(Heartbeat(5))]), .. f.Trusted()]);
        Assert.Equal(3, acked.Code);
        Assert.Contains("INCOMPLET rang 4 : battement : acquitté jusqu'au rang 5, entrée jusqu'au rang 3", acked.Text);

        // A matching flow end at rank 3 is followed by a heartbeat acknowledged to 4, and this
        // stream exits 0, unlike the heartbeat case above.
        var ended = Fixture.Run([f.Write("ended.ndjson", [.. sealedLines, BeaconJson.Serialize(End(hash3)), BeaconJson.Serialize(Heartbeat(4))]), .. f.Trusted()]);
        Assert.Equal(0, ended.Code);

        var wrongEnd = Fixture.Run([f.Write("wrong-end.ndjson", [.. sealedLines, BeaconJson.Serialize(End(links[1].Evvaro.Integrity.Hash))]), .. f.Trusted()]);
        Assert.Equal(1, wrongEnd.Code);
        Assert.Contains("fin de flux : empreinte de sortie ≠ celle du dernier rang", wrongEnd.Text);

        // Link 4 placed after a valid flow end breaks the chain.
        var afterEnd = Fixture.Run([f.Write("after-end.ndjson", [.. sealedLines, BeaconJson.Serialize(End(hash3)), BeaconJson.Serialize(links[3])]), .. f.Trusted()]);
        Assert.Equal(1, afterEnd.Code);
        Assert.Contains("maillon au rang 4 après la fin de flux (dernier rang 3)", afterEnd.Text);
    }
}
