/*
 * Feeds the same sealed batch through every input layout the command reads and expects identical
 * counts and verdict, then covers values of unknown shape, the --json report, usage errors and
 * help. Each test writes files into a Fixture directory and runs the command with Fixture.Run,
 * which returns the exit code and the printed text. f.Sealed() yields the manifest line first and
 * then three link lines, which is how the pull-page and folder layouts split it.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace WeldaTor.Tests;

/// <summary>Every input form the help names, the report's forms and the usage errors.</summary>
public sealed class InputTests
{
    [Theory]
    [InlineData("s3-gzip")]
    [InlineData("folder")]
    [InlineData("pull-page")]
    [InlineData("elastic-search")]
    [InlineData("elastic-ndjson")]
    [InlineData("sentinel-csv")]
    [InlineData("sentinel-api")]
    [InlineData("splunk-json")]
    public void EveryInputFormIsRead(string form)
    {
        using var f = new Fixture();
        var lines = f.Sealed();
        var quoted = lines.Select(l => JsonSerializer.Serialize(l)).ToList();
        // Every form wraps the same lines in a different envelope, so any difference in the result
        // comes from reading, not from content.
        var path = form switch
        {
            "s3-gzip" => Gzip(f.Write("b1.ndjson.gz", ""), lines),
            "folder" => Folder(f, lines),
            "pull-page" => f.Write("page.json", $"{{\"data\":[{string.Join(",", lines.Skip(1))}],\"manifest\":{lines[0][22..^1]},\"next\":null}}"),
            "elastic-search" => f.Write("search.json", $"{{\"took\":2,\"hits\":{{\"hits\":[{string.Join(",", lines.Select(l => $"{{\"_id\":\"x\",\"_source\":{{\"event\":{l}}}}}"))}]}}}}"),
            "elastic-ndjson" => f.Write("docs.ndjson", lines.Select(l => $"{{\"@timestamp\":\"2026-01-01\",\"event\":{l}}}")),
            "sentinel-csv" => f.Write("export.csv", "\uFEFFTimeGenerated [UTC],Event\r\n"
                + string.Concat(lines.Select(l => $"2026-01-01,\"{l.Replace("\"", "\"\"").Replace(",\"", ",\r\n\"")}\"\r\n"))),
            "sentinel-api" => f.Write("query.json", $"{{\"tables\":[{{\"name\":\"PrimaryResult\",\"columns\":[{{\"name\":\"TimeGenerated\"}},{{\"name\":\"Event\"}}],\"rows\":[{string.Join(",", quoted.Select(q => $"[\"2026-01-01\",{q}]"))}]}}]}}"),
            _ => f.Write("splunk.json", quoted.Select(q => $"{{\"preview\":false,\"result\":{{\"_raw\":{q}}}}}")),
        };
        // The trust arguments from f.Trusted() follow the input path unchanged in every case.
        var (code, text) = Fixture.Run([path, .. f.Trusted()]);

        Assert.Equal(0, code);
        Assert.Contains("3 maillon(s), 1 manifeste(s)", text);
        Assert.Contains("0 valeur(s) non reconnue(s)", text);
        Assert.Contains("VERDICT : SCELLÉ (code 0)", text);
    }

    /// <summary>
    /// Overwrites the empty file just written with a gzip stream of the lines joined by \n. The
    /// using declaration closes the stream when the method exits, so the file is complete before
    /// the command reads it.
    /// </summary>
    private static string Gzip(string path, IEnumerable<string> lines)
    {
        using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
        gzip.Write(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        return path;
    }

    /// <summary>
    /// Splits the batch into a manifest file and a links file under bucket/orders, adds a heartbeat
    /// at the bucket root, checks that a scan finds all three files, and returns the bucket folder
    /// as the input path.
    /// </summary>
    private static string Folder(Fixture f, List<string> lines)
    {
        f.Write("bucket/orders/b1.manifest.json", lines[0]);
        f.Write("bucket/orders/b1.ndjson", lines.Skip(1));
        f.Write("bucket/heartbeat.json", "{\"evvaro_heartbeat/v1\":{\"destination_id\":\"d\",\"at\":\"2026-01-03T00:00:00Z\",\"status\":\"ok\",\"chains\":[{\"key\":\"Orders\",\"head\":3,\"acked\":3}]}}");
        var (_, text) = Fixture.Run(Path.Combine(f.Dir, "bucket"));
        Assert.Contains("3 fichier(s) — 3 maillon(s), 1 manifeste(s), 1 battement(s)", text);
        return Path.Combine(f.Dir, "bucket");
    }

    [Fact]
    public void ValuesOfNoKnownShapeAreCountedAsIgnored()
    {
        using var f = new Fixture();
        // An object with an unrelated key and a bare number sit beside one real link. The run
        // exits 3, not 2, so values of unknown shape are counted rather than rejected.
        var (code, text) = Fixture.Run(f.Write("odd.ndjson", ["{\"hello\":1}", "42", f.Sealed()[1]]));

        Assert.Equal(3, code);
        Assert.Contains("1 maillon(s)", text);
        Assert.Contains("2 valeur(s) non reconnue(s)", text);
    }

    [Fact]
    public void JsonReportCarriesTheExitCode()
    {
        using var f = new Fixture();
        var (code, text) = Fixture.Run([f.Write("batch.ndjson", f.Sealed()), "--json", .. f.Trusted()]);

        using var report = JsonDocument.Parse(text);
        Assert.Equal(0, code);
        Assert.Equal(0, report.RootElement.GetProperty("exit_code").GetInt32());
        Assert.Equal("SCELLÉ", report.RootElement.GetProperty("chains")[0].GetProperty("ranges")[0].GetProperty("status").GetString());
    }

    [Fact]
    public void UsageErrorsAndUnreadableInputsExitTwo()
    {
        using var f = new Fixture();
        var batch = f.Write("batch.ndjson", f.Sealed());
        // Each case must exit 2 and print the usage text: an unknown flag, --keys with no value,
        // no input path, a missing file, truncated JSON, an evvaro object with no fields, and a
        // corrupt .gz.
        string[][] cases =
        [
            [batch, "--frob"],
            [batch, "--keys"],
            ["--json"],
            [Path.Combine(f.Dir, "absent.ndjson")],
            [f.Write("broken.ndjson", "{\"evvaro\":")],
            [f.Write("incomplete.ndjson", "{\"evvaro\":{}}")],
            [f.Write("bad.gz", "")],
        ];
        // Replaces the empty content of bad.gz with four bytes before the loop runs, so that case
        // is a non-empty file that still cannot be read.
        File.WriteAllBytes(cases[^1][0], [0x1F, 0x8B, 0x78, 0x78]);
        foreach (var args in cases)
        {
            var (code, text) = Fixture.Run(args);
            Assert.Equal(2, code);
            Assert.Contains("usage : beacon-verify", text);
        }
    }

    [Fact]
    public void HelpAnywhereSucceedsAndNoArgumentIsAUsageError()
    {
        // -h after other arguments still gives help and exit 0, even though this test never writes
        // a.ndjson.
        Assert.Equal(0, Fixture.Run("a.ndjson", "--json", "-h").Code);
        var (code, text) = Fixture.Run();
        Assert.Equal(2, code);
        Assert.StartsWith("usage : beacon-verify", text);
    }
}
