/*
 * Checks the link hash formula directly, then runs the command over sealed batches to see how
 * seals and purge cuts are rated against a keyring. An anchored keyring gives SCELLÉ and exit 0,
 * and no --root gives a reservation and exit 3. An untrustworthy keyring breaks every range, and
 * seals from a foreign namespace, with an unknown kid, or with altered fields each get their own
 * rating. Fixture builds the keyrings, seals and cut streams, and f.Trusted() adds the trust
 * arguments.
 */
namespace WeldaTor.Tests;

/// <summary>Link hashes, seal and purge-marker signatures, and how far the keyring is trusted.</summary>
public sealed class SealTests
{
    [Fact]
    public void LinkHashIsSha256OfPreviousBarRawInUpperHex()
    {
        // The first link takes a null previous value. The second case adds a non-ASCII character,
        // so the byte encoding of the raw text is part of what the expected uppercase hex pins.
        Assert.Equal("94582E26C4C46203F3B576EAFC8317B13F488E612D6A523A8798A4617C3E6B03", BeaconFormulas.LinkHash(null, "hello"));
        Assert.Equal("EA1C16CD382D679EC071947BB4A46C17030B1B8B04CCC1B4219FA39EED6750B7", BeaconFormulas.LinkHash("ABC", "héllo"));
    }

    [Fact]
    public void AnchoredKeyringAndPinnedSpaceSealTheChain()
    {
        using var f = new Fixture();
        var (code, text) = Fixture.Run([f.Write("batch.ndjson", f.Sealed()), .. f.Trusted()]);

        Assert.Equal(0, code);
        Assert.Matches(@"1–3 +SCELLÉ +sceau seal-3, tête 3 — signature « k1 » vérifiée", text);
        Assert.Contains("trousseau : ANCRÉ — 1 clé(s), racine « root-1 »", text);
    }

    [Fact]
    public void WithoutRootTheChainIsSealedWithReserve()
    {
        using var f = new Fixture();
        // With a keyring and namespace but no --root, the seal signature is checked but the
        // keyring is not anchored. The verdict is held back with exit 3, and the output shows the
        // root fingerprint to pass.
        var (code, text) = Fixture.Run(f.Write("batch.ndjson", f.Sealed()), "--keys", f.Keyring(), "--namespace", Fixture.Space);

        Assert.Equal(3, code);
        Assert.Contains("SCELLÉ SOUS RÉSERVE", text);
        Assert.Contains("trousseau non ancré (--root)", text);
        Assert.Contains(f.RootFingerprint, text);
    }

    [Theory]
    [InlineData("HashMismatch")]
    [InlineData("NotSealed")]
    [InlineData("NameTooLong")]
    [InlineData("LimitsExceeded")]
    public void AnUntrustworthyKeyringBreaks(string state)
    {
        using var f = new Fixture();
        // Each state builds a keyring broken one way: edited after signing, given a key name of
        // 129 characters, or given 257 keys. HashMismatch keeps a valid keyring and pairs it with
        // a different root below.
        var keyring = state switch
        {
            "NotSealed" => f.Keyring(editAfterSigning: true),
            "NameTooLong" => f.Keyring(["k1", new string('k', 129)]),
            "LimitsExceeded" => f.Keyring(Enumerable.Range(0, 257).Select(i => $"k{i}")),
            _ => f.Keyring(),
        };
        var root = state == "HashMismatch" ? new string('0', 64) : f.RootFingerprint;
        var (code, text) = Fixture.Run(f.Write("batch.ndjson", f.Sealed()), "--keys", keyring, "--root", root, "--namespace", Fixture.Space);

        Assert.Equal(1, code);
        Assert.Contains($"NON FIABLE ({state})", text);
        Assert.Contains("ROMPU     trousseau non fiable : ", text);
        // Once the keyring is untrusted, no range may be rated SCELLÉ.
        Assert.DoesNotContain(" SCELLÉ ", text);
    }

    [Fact]
    public void AnUnreadableKeyringIsAUsageError()
    {
        using var f = new Fixture();
        var (code, text) = Fixture.Run(f.Write("batch.ndjson", f.Sealed()), "--keys", f.Write("bad.json", "{\"keys\": 3}"));

        Assert.Equal(2, code);
        Assert.StartsWith("trousseau illisible", text);
    }

    [Fact]
    public void AnEditedRawDataBreaksItsRank()
    {
        using var f = new Fixture();
        var lines = f.Sealed();
        // Changes the escaped n:2 to n:9 inside the raw data of lines[2], so only rank 2's
        // recomputed hash stops matching.
        lines[2] = lines[2].Replace("\\u0022n\\u0022:2", "\\u0022n\\u0022:9");
        var (code, text) = Fixture.Run([f.Write("batch.ndjson", lines), .. f.Trusted()]);

        Assert.Equal(1, code);
        Assert.Contains("ROMPU     rang 2 : empreinte recalculée", text);
    }

    [Fact]
    public void SealsAreRatedByNamespaceAndKid()
    {
        using var f = new Fixture();
        // Re-seals under namespace t-other while t-acme is pinned; a seal from a foreign space
        // breaks the chain with exit 1.
        var foreign = Fixture.Run([f.Write("a.ndjson", f.Sealed(m => m with { Seal = f.Seal(3, m.ExitHash, "t-other") })), .. f.Trusted()]);
        Assert.Equal(1, foreign.Code);
        Assert.Contains("d'un espace étranger : espace « t-other », épinglé « t-acme »", foreign.Text);

        // A seal signed with kid k7, which the keyring lacks, cannot be checked, so it gives exit
        // 3 rather than 1.
        var unknownKid = Fixture.Run([f.Write("b.ndjson", f.Sealed(m => m with { Seal = f.Seal(3, m.ExitHash, kid: "k7") })), .. f.Trusted()]);
        Assert.Equal(3, unknownKid.Code);
        Assert.Contains("NON VÉRIFIABLE", unknownKid.Text);
        Assert.Contains("kid « k7 » absent du trousseau", unknownKid.Text);

        // Changing HeadSequence after signing means the signature no longer covers the seal's
        // fields, so verification fails.
        var forged = Fixture.Run([f.Write("c.ndjson", f.Sealed(m => m with { Seal = m.Seal with { HeadSequence = 2 } })), .. f.Trusted()]);
        Assert.Equal(1, forged.Code);
        Assert.Contains("signature du sceau seal-3 invalide", forged.Text);

        // With no --keys, no seal can be checked, and the run exits 3.
        var noKeys = Fixture.Run(f.Write("d.ndjson", f.Sealed()));
        Assert.Equal(3, noKeys.Code);
        Assert.Contains("pas de --keys", noKeys.Text);
    }

    [Fact]
    public void ASignedCutExcusesItsRanksAndAnEditedOneBreaks()
    {
        using var f = new Fixture();
        // In the cut stream, the output rates ranks 1–3 as a signed cut with three purged events
        // and ranks 4–5 as ordinary sealed ranks.
        var (code, text) = Fixture.Run([f.Write("cut.ndjson", f.CutStream()), .. f.Trusted()]);
        Assert.Equal(0, code);
        Assert.Matches(@"1–3 +SCELLÉ +coupe : 3 événement\(s\) purgé\(s\)", text);
        Assert.Matches(@"4–5 +SCELLÉ", text);

        // Three changes each break range 1–3 with exit 1 and their own message: EventsRemoved
        // changed after signing, the signature removed, and PurgedAt made unparseable.
        var edited = Fixture.Run([f.Write("edited.ndjson", f.CutStream(c => c with { EventsRemoved = 2 })), .. f.Trusted()]);
        Assert.Equal(1, edited.Code);
        Assert.Matches(@"1–3 +ROMPU", edited.Text);
        Assert.Contains("un de ses champs a été modifié", edited.Text);

        var unsigned = Fixture.Run([f.Write("unsigned.ndjson", f.CutStream(c => c with { Signature = null })), .. f.Trusted()]);
        Assert.Equal(1, unsigned.Code);
        Assert.Contains("marqueur de purge non signé", unsigned.Text);

        var unreadable = Fixture.Run([f.Write("late.ndjson", f.CutStream(c => c with { PurgedAt = "hier" })), .. f.Trusted()]);
        Assert.Equal(1, unreadable.Code);
        Assert.Contains("marqueur illisible", unreadable.Text);
    }
}
