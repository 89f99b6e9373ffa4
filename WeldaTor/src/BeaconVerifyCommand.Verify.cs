/*
 * Runs the verify command. It parses the options and paths, reads the optional keyring file,
 * expands folders into files and feeds every file to one shared BeaconVerifier. It then asks the
 * verifier to finish and writes a text or JSON report, whose exit code is returned. Read turns a
 * file's bytes, which may be gzipped or start with a byte-order mark, into either CSV rows whose
 * Event column holds JSON text or a run of JSON values. Walk descends through the known envelopes
 * and passes each manifest, heartbeat or link to verifier.Add, and counts every other value in
 * Stats.Ignored.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using FenmeFen.Contracts;

namespace WeldaTor;

internal static partial class BeaconVerifyCommand
{
    /// <summary>
    /// Reads every input the help names, hands each contract object to a verifier and writes its
    /// report. Usage errors and unreadable inputs go through Fail.
    /// </summary>
    private static int Verify(string[] args, TextWriter output)
    {
        var paths = new List<string>();
        string keys = null, root = null, space = null;
        var json = false;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg is "--keys" or "--root" or "--namespace")
            {
                // A following argument that starts with "--" is not taken as a value, so "--keys
                // --json" is a usage error rather than a keyring named --json. A value such as
                // "-k" is still accepted.
                if (i + 1 == args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    return Fail(output, $"l'option {arg} attend une valeur");
                }
                var value = args[++i];
                switch (arg)
                {
                    case "--keys": keys = value; break;
                    case "--root": root = value; break;
                    default: space = value; break;
                }
            }
            else if (arg == "--json")
            {
                json = true;
            }
            else if (arg.StartsWith('-'))
            {
                // Any other dash argument is unknown, including a lone "-".
                return Fail(output, $"option inconnue : {arg}");
            }
            else
            {
                paths.Add(arg);
            }
        }

        if (paths.Count == 0)
        {
            return Fail(output, "aucun fichier ni dossier à vérifier");
        }

        byte[] keyring = null;
        try
        {
            // The bytes are handed to the verifier without being parsed. A file that is not a
            // keyring shows up only later, as the InvalidDataException caught around Finish.
            keyring = keys is null ? null : File.ReadAllBytes(keys);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(output, $"trousseau illisible : {keys} ({ex.Message})");
        }

        // A folder is read whole, in ordinal path order.
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                // Files in subfolders are included. Ordinal order puts "B.json" before "a.json".
                // Paths given on the command line keep their given order, and a file named twice
                // is read twice.
                files.AddRange(Directory.GetFiles(path, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal));
            }
            else if (File.Exists(path))
            {
                files.Add(path);
            }
            else
            {
                // A missing path stops the command before any file is read or counted.
                return Fail(output, $"introuvable : {path}");
            }
        }

        var verifier = new BeaconVerifier(keyring, root, space);
        foreach (var file in files)
        {
            try
            {
                // The file is counted before it is read, so a file that then fails is still
                // counted.
                verifier.Stats.Files++;
                Read(verifier, File.ReadAllBytes(file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                           or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                // The first unreadable file ends the whole run and no report is written. The
                // filter covers bad gzip (InvalidDataException), bad JSON, and a missing property
                // or wrong value kind met by GetProperty, EnumerateArray or GetString in Walk.
                return Fail(output, $"entrée illisible : {file} ({ex.Message})");
            }
        }

        BeaconReport report;
        try
        {
            // This is the command's only reading of the clock. An InvalidDataException from Finish
            // is reported as an unreadable keyring.
            report = verifier.Finish(DateTimeOffset.UtcNow);
        }
        catch (InvalidDataException ex)
        {
            return Fail(output, $"trousseau illisible : {keys} ({ex.Message})");
        }

        if (json)
        {
            BeaconReportWriter.WriteJson(report, output);
        }
        else
        {
            BeaconReportWriter.WriteText(report, output);
        }
        return report.ExitCode;
    }

    /// <summary>
    /// One file: gunzipped when it starts with 1F 8B, then a CSV with an Event column, or one or
    /// more JSON values (a document, or NDJSON).
    /// </summary>
    private static void Read(BeaconVerifier verifier, byte[] bytes)
    {
        // 1F 8B is the gzip magic number. Exactly one layer is decompressed, fully in memory.
        if (bytes is [0x1F, 0x8B, ..])
        {
            using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var plain = new MemoryStream();
            gzip.CopyTo(plain);
            bytes = plain.ToArray();
        }
        ReadOnlySpan<byte> data = bytes;
        // The UTF-8 byte-order mark is dropped so that the first-character test and the CSV header
        // see the real first character.
        if (data.StartsWith(Encoding.UTF8.Preamble))
        {
            data = data[Encoding.UTF8.Preamble.Length..];
        }

        // Only text that does not open a JSON object or array is tried as CSV.
        if (data.TrimStart(" \t\r\n"u8) is not [(byte)'{' or (byte)'[', ..]
            && Csv(Encoding.UTF8.GetString(data)) is [var header, ..] rows && header.IndexOf("Event") is var column and >= 0)
        {
            // Reaching this loop needs a header field exactly equal to "Event" (ordinal and
            // case-sensitive); any other text falls through to the JSON reader below. Skip(1)
            // drops the header, and the filter drops blank lines, which Csv returns as a single
            // empty field.
            foreach (var row in rows.Skip(1).Where(r => r is not [""]))
            {
                if (column < row.Count)
                {
                    WalkText(verifier, row[column]);
                }
                else
                {
                    // A row too short to reach the Event column is counted as ignored, not as an
                    // error.
                    verifier.Stats.Ignored++;
                }
            }
            return;
        }

        // AllowMultipleValues lets one file hold NDJSON or several concatenated JSON documents
        // separated by whitespace.
        var json = new Utf8JsonReader(data, new JsonReaderOptions { AllowMultipleValues = true });
        while (json.Read())
        {
            // ParseValue consumes exactly one value and leaves the reader after it, so the next
            // Read starts on the following value.
            using var document = JsonDocument.ParseValue(ref json);
            Walk(verifier, document.RootElement);
        }
    }

    private static void WalkText(BeaconVerifier verifier, string text)
    {
        // Text that is not JSON throws JsonException, which ends the run in Verify.
        using var document = JsonDocument.Parse(text);
        Walk(verifier, document.RootElement);
    }

    /// <summary>
    /// Finds the contract objects in a JSON value: bare, or inside the envelopes of the pull API,
    /// Elasticsearch, Sentinel and Splunk. A value of no known shape counts as ignored.
    /// </summary>
    private static void Walk(BeaconVerifier verifier, JsonElement value)
    {
        // Arrays are flattened at any depth, each item walked on its own.
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                Walk(verifier, item);
            }
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            // A string is parsed again as JSON, which unwraps events stored as escaped text.
            WalkText(verifier, value.GetString());
        }
        else if (value.ValueKind != JsonValueKind.Object)
        {
            // Numbers, booleans and null count as ignored.
            verifier.Stats.Ignored++;
        }
        else if (value.TryGetProperty("evvaro_manifest/v1", out _))
        {
            // The checks run in this order and the first match wins, so an object carrying both
            // "evvaro" and "data" is read as a link.
            verifier.Add(value.Deserialize<BeaconManifestLine>(BeaconJson.Options).Manifest);
        }
        else if (value.TryGetProperty("evvaro_heartbeat/v1", out _))
        {
            verifier.Add(value.Deserialize<BeaconHeartbeatLine>(BeaconJson.Options).Heartbeat);
        }
        else if (value.TryGetProperty("evvaro", out _))
        {
            verifier.Add(value.Deserialize<BeaconLink>(BeaconJson.Options));
        }
        else if (value.TryGetProperty("data", out var data) | value.TryGetProperty("manifest", out var manifest))
        {
            // A pull page: its links, then the bare manifest body of the batch.
            if (data.ValueKind == JsonValueKind.Array)
            {
                // The non-short-circuit | in the condition runs both lookups, so data and manifest
                // are both assigned. An absent one has ValueKind Undefined and is skipped.
                Walk(verifier, data);
            }
            if (manifest.ValueKind == JsonValueKind.Object)
            {
                verifier.Add(manifest.Deserialize<BeaconManifest>(BeaconJson.Options));
            }
        }
        else if (value.TryGetProperty("hits", out var hits) && hits.ValueKind == JsonValueKind.Object
                 && hits.TryGetProperty("hits", out var documents))
        {
            // A hit without _source throws KeyNotFoundException, and a non-array inner hits throws
            // InvalidOperationException. Verify catches both.
            foreach (var hit in documents.EnumerateArray())
            {
                Walk(verifier, hit.GetProperty("_source"));
            }
        }
        else if (value.TryGetProperty("event", out var contract))
        {
            // The value under "event" is walked whatever its kind, so a string there is parsed as
            // JSON.
            Walk(verifier, contract);
        }
        else if (value.TryGetProperty("tables", out var tables))
        {
            // The query API: the Event column of every row of every table.
            foreach (var table in tables.EnumerateArray())
            {
                // The column is found by exact name. When it is missing the index is -1, and every
                // row of that table is counted as ignored.
                var column = table.GetProperty("columns").EnumerateArray()
                    .Select(c => c.GetProperty("name").GetString()).ToList().IndexOf("Event");
                foreach (var row in table.GetProperty("rows").EnumerateArray())
                {
                    if (column >= 0 && column < row.GetArrayLength())
                    {
                        // The cell may be an object or a JSON string; Walk handles either.
                        Walk(verifier, row[column]);
                    }
                    else
                    {
                        verifier.Stats.Ignored++;
                    }
                }
            }
        }
        else if (value.TryGetProperty("result", out var result))
        {
            Walk(verifier, result);
        }
        else if (value.TryGetProperty("_raw", out var raw) && raw.ValueKind == JsonValueKind.String)
        {
            // The _raw string goes back through the string branch and is parsed as JSON.
            Walk(verifier, raw);
        }
        else
        {
            verifier.Stats.Ignored++;
        }
    }

    /// <summary>RFC 4180 records: quoted fields, doubled quotes, line breaks inside quotes.</summary>
    private static List<List<string>> Csv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        // This is a two-state scan: inside quotes, everything but a quote is literal, including
        // commas and line breaks.
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch != '"')
                {
                    field.Append(ch);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                }
            }
            else if (ch == '"')
            {
                // A quote starts quoting anywhere in a field, not only at its start: x"y,z"w gives
                // the single field xy,zw.
                quoted = true;
            }
            else if (ch == ',')
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (ch is '\r' or '\n')
            {
                // CRLF counts as one break. A lone CR or a lone LF also ends a record.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                // An empty line becomes the row [""], which Read filters out.
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else
            {
                field.Append(ch);
            }
        }
        // A last record without a final newline is kept, and a final newline adds no empty row. An
        // unclosed quote keeps the rest of the text as one field.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
