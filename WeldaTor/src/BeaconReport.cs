/*
 * Records that hold the result of a beacon verification (input counts, keyring, namespace,
 * findings and per-chain range verdicts) and a static writer that renders them either as indented
 * JSON or as a French plain-text report. WriteJson uses snake_case property names and snake_case
 * enum strings. WriteText prints the header and input counts, then the report-level findings, then
 * each chain's range lines and findings, and closes with the verdict and exit code. Every
 * interpolated line goes through Inv, so numbers and dates do not depend on the machine's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldaTor;

/// <summary>Protocole de vérification d'une chaîne.</summary>
internal sealed record ChainReport(string Key, string GenesisAt, bool Complete,
    int Seals, int Manifests, IReadOnlyList<RangeVerdict> Ranges,
    IReadOnlyList<Finding> Findings);

/// <summary>Statistiques des entrées utilisées pour une vérification.</summary>
internal sealed class InputStats
{
    public int Files { get; set; }
    public int Links { get; set; }
    public int Manifests { get; set; }
    public int Heartbeats { get; set; }
    public int Duplicates { get; set; }
    public int Ignored { get; set; }
}

/// <summary>Protocole local d'une vérification du témoin de cohérence.</summary>
internal sealed record BeaconReport(DateTimeOffset GeneratedAt, int ExitCode, string Verdict,
    InputStats Input, string Keyring, string Namespace,
    IReadOnlyList<Finding> Findings, IReadOnlyList<ChainReport> Chains);

/// <summary>Sérialisations du protocole local de cohérence.</summary>
internal static class BeaconReportWriter
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    internal static void WriteJson(BeaconReport report, TextWriter output) =>
        output.WriteLine(JsonSerializer.Serialize(report, Json));

    internal static void WriteText(BeaconReport report, TextWriter output)
    {
        var input = report.Input;
        // GeneratedAt is converted to UTC and printed with a literal Z, so two reports made at the
        // same instant print the same time whatever their offset.
        output.WriteLine(Inv($"beacon-verify — rapport du {report.GeneratedAt.UtcDateTime:yyyy-MM-dd'T'HH:mm:ss'Z'}"));
        output.WriteLine(Inv($"entrée    : {input.Files} fichier(s) — {input.Links} maillon(s), {input.Manifests} manifeste(s), {input.Heartbeats} battement(s) ; ")
                        + Inv($"{input.Duplicates} doublon(s) écarté(s), {input.Ignored} valeur(s) non reconnue(s)"));
        output.WriteLine("trousseau : " + report.Keyring);
        output.WriteLine("espace    : " + report.Namespace);

        foreach (var finding in report.Findings)
            output.WriteLine(Line(finding, string.Empty));

        foreach (var chain in report.Chains)
        {
            output.WriteLine();
            output.WriteLine("chaîne « " + chain.Key + " » — genèse " + chain.GenesisAt);
            foreach (var range in chain.Ranges)
            {
                // A single-rank range prints as one number, so From 5 and To 5 give "5", while
                // From 3 and To 7 give "3–7" joined by an en dash.
                var label = range.From == range.To ? Inv($"{range.From}") : Inv($"{range.From}–{range.To}");
                // Widths of 17 and 21 left-align the label and status columns, and longer values
                // push the detail to the right instead of being cut.
                output.WriteLine(Inv($"  {label,-17} {range.Status,-21} {range.Detail}"));
            }

            foreach (var finding in chain.Findings)
                output.WriteLine(Line(finding, "  "));
        }

        output.WriteLine();
        output.WriteLine(Inv($"VERDICT : {report.Verdict} (code {report.ExitCode})"));
    }

    private static string Line(Finding f, string indent)
    {
        // Any kind other than Broken or Incomplete gets the label "note".
        var prefix = f.Kind switch
        {
            FindingKind.Broken => "ROMPU",
            FindingKind.Incomplete => "INCOMPLET",
            _ => "note",
        };
        // The "rang" part appears only when Rank has a value, and a null rank prints just the
        // cause.
        return f.Rank is { } rank
            ? Inv($"{indent}{prefix,-9} rang {rank} : {f.Cause}")
            : Inv($"{indent}{prefix,-9} {f.Cause}");
    }

    /// <summary>
    /// Formatting with the invariant culture keeps digits and date parts the same under any locale.
    /// </summary>
    private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
