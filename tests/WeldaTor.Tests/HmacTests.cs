/*
 * Runs the hmac subcommand through Fixture.Run and checks its exit code: 0 when a v1 value
 * matches, 1 when the body has changed, and 2 for a missing secret or malformed arguments.
 */
namespace WeldaTor.Tests;

/// <summary>The transport signature: HMAC-SHA256 over "{timestamp}.{subject}." and the body.</summary>
public sealed class HmacTests
{
    // HMAC-SHA256("secret", "1700000000.heartbeat.body"), computed outside the program.
    private const string Expected = "b75406327250a64efab5d8bdaa3a6c39dba17c96473947ec84f410a4cd5bfdfb";

    /// <summary>
    /// Writes the body to heartbeat.json and runs hmac on it; the lookup returns the given secret
    /// for BEACON_HMAC_SECRET (null when secret is null) and null for every other name.
    /// </summary>
    private static (int Code, string Text) Hmac(Fixture f, string body, string signature, string secret = "secret")
        => Fixture.Run(name => name == "BEACON_HMAC_SECRET" ? secret : null,
            "hmac", f.Write("heartbeat.json", body), "--timestamp", "1700000000", "--subject", "heartbeat", "--signature", signature);

    [Fact]
    public void AnyV1ValueMayMatch()
    {
        using var f = new Fixture();
        // A v1 of 64 zeros fails, and the uppercase copy of Expected must still match, so one
        // matching v1 entry is enough and hex case is ignored.
        var (code, text) = Hmac(f, "body", $"v1={new string('0', 64)},v0={Expected},v1={Expected.ToUpperInvariant()}");

        Assert.Equal(0, code);
        Assert.Equal("signature de transport valide", text.Trim());
    }

    [Fact]
    public void AChangedBodyDoesNotMatch()
    {
        using var f = new Fixture();
        Assert.Equal(1, Hmac(f, "bodz", $"v1={Expected}").Code);
    }

    [Fact]
    public void MissingSecretOrMalformedArgumentsAreUsageErrors()
    {
        using var f = new Fixture();
        Assert.Equal(2, Hmac(f, "body", $"v1={Expected}", secret: null).Code);
        // A header whose only entry is v0 has no v1 value to check, and this is a usage error
        // rather than a mismatch.
        Assert.Equal(2, Hmac(f, "body", $"v0={Expected}").Code);
        Assert.Equal(2, Fixture.Run(_ => "secret", "hmac", f.Write("b", "body"), "--timestamp", "soon", "--subject", "heartbeat", "--signature", $"v1={Expected}").Code);
    }
}
