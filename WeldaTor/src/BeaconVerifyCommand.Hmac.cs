/*
 * Checks an HMAC-SHA256 transport signature for one file given on the command line. It parses
 * exactly one file argument and three options that take values. It collects the lower-cased hex of
 * every v1= entry in the signature and reads the secret through the injected environment lookup.
 * It then hashes "{seconds}.{subject}." followed by the raw file bytes and succeeds if any
 * candidate matches. Every usage problem returns through Fail before the file is read.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace WeldaTor;

internal static partial class BeaconVerifyCommand
{
    /// <summary>
    /// Checks the transport signature of an object as it travelled: HMAC-SHA256, keyed with the
    /// secret from <see cref="SecretVariable"/>, over "{timestamp}.{subject}." and the file's bytes.
    /// Any v1 entry of the signature may match.
    /// </summary>
    private static int Hmac(string[] args, TextWriter output, Func<string, string?> environment)
    {
        string file = null, timestamp = null, subject = null, signature = null;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg is "--timestamp" or "--subject" or "--signature")
            {
                // An option given as the last argument has no value.
                if (i + 1 == args.Length)
                {
                    return Fail(output, $"l'option {arg} attend une valeur");
                }
                // The value is taken as it is, even when it starts with dashes, so "--subject --x"
                // sets the subject to "--x".
                var value = args[++i];
                switch (arg)
                {
                    case "--timestamp": timestamp = value; break;
                    case "--subject": subject = value; break;
                    default: signature = value; break;
                }
            }
            else if (arg.StartsWith('-') || file is not null)
            {
                // A second file argument is refused as well: only one file is checked per call.
                return Fail(output, $"argument inattendu : {arg}");
            }
            else
            {
                file = arg;
            }
        }

        if (file is null || timestamp is null || subject is null || signature is null)
        {
            return Fail(output, "hmac attend <fichier>, --timestamp, --subject et --signature");
        }
        // NumberStyles.None accepts only digits: "-5", " 12" and "1,000" all fail. The parsed
        // number is written back in the prefix, so "0012" is signed as "12".
        if (!long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
        {
            return Fail(output, $"--timestamp n'est pas un nombre entier de secondes : {timestamp}");
        }
        // For example, "t=1,v1=ABC, v0=x,v1=def" yields ["abc","def"]. Entries are trimmed and
        // lower-cased so that upper-case hex still matches.
        var candidates = signature.Split(',', StringSplitOptions.TrimEntries)
            .Where(v => v.StartsWith("v1=", StringComparison.Ordinal))
            .Select(v => v[3..].ToLowerInvariant())
            .ToList();
        if (candidates.Count == 0)
        {
            return Fail(output, "--signature ne porte aucune valeur v1=");
        }
        var secret = environment(SecretVariable);
        if (string.IsNullOrEmpty(secret))
        {
            return Fail(output, $"secret absent : définissez la variable {SecretVariable}");
        }

        byte[] body;
        try
        {
            body = File.ReadAllBytes(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(output, $"fichier illisible : {file} ({ex.Message})");
        }

        var prefix = Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seconds}.{subject}."));
        // The expected value is lower-case hex turned into ASCII bytes. FixedTimeEquals returns
        // false when the lengths differ, so a truncated candidate never matches.
        var expected = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), prefix.Concat(body).ToArray())));
        if (candidates.Exists(c => CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(c))))
        {
            output.WriteLine("signature de transport valide");
            return Sealed;
        }
        output.WriteLine("signature de transport NON valide : aucune valeur v1 ne correspond");
        return Broken;
    }
}
