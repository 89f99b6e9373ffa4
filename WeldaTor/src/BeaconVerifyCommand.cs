/*
 * Entry point of the beacon-verify command: it prints the help text when asked for or when given
 * no arguments, sends arguments led by "hmac" (with that word stripped) to Hmac and all others to
 * Verify. Its results are the four exit codes below, as listed under "Codes" in Help. Fail is the
 * common way to reject bad usage. The writer and environment lookup are passed in, so the caller
 * picks where output goes and where the secret is read.
 */
using System;
using System.IO;

namespace WeldaTor;

internal static partial class BeaconVerifyCommand
{
    /// <summary>
    /// Exit codes 0 to 3, matching the Codes section of Help.
    /// </summary>
    internal const int Sealed = 0;
    internal const int Broken = 1;
    internal const int Usage = 2;
    internal const int Incomplete = 3;
    /// <summary>
    /// The HMAC secret is read from this variable through the environment delegate, never from an
    /// argument.
    /// </summary>
    internal const string SecretVariable = "BEACON_HMAC_SECRET";

    internal const string Help = """
        usage : beacon-verify <fichier|dossier>... [--keys <trousseau.json>] [--root <empreinte-racine-hex>]
                              [--namespace <t-...>] [--json]
                beacon-verify hmac <fichier> --timestamp <secondes-unix> --subject <BatchId|heartbeat>
                              --signature "v1=...[,v1=...]"

          Entrées     NDJSON en clair ou gzip (1F 8B) : corps HTTP capturé, objets S3 (.ndjson.gz, .manifest.json,
                      heartbeat.json), export Splunk « Raw events » ou JSON, pages du pull {data, manifest},
                      export Sentinel — CSV du portail (Exporter → CSV, toutes les colonnes) ou tables JSON de
                      l'API de requête ; la colonne Event porte l'objet du contrat. Elasticsearch : réponse
                      _search (hits.hits[]._source) ou NDJSON des documents ; le champ event porte le contrat.
                      Un dossier est lu en entier. Splunk : exporter par fenêtre d'indexation
                      (earliest=0 _index_earliest=...), jamais par _time, qui couperait les lots. Sentinel :
                      TimeGenerated est l'heure de l'événement — élargir la fenêtre, jamais filtrer un lot.
          --keys      le trousseau publié (seal-keyring.json) ; sans lui, aucun sceau n'est vérifié.
          --root      l'empreinte de la clé racine que porte votre annexe ; sans elle, le trousseau n'est pas ancré.
          --namespace votre espace de scellement ; sans lui, un sceau valide ne prouve pas que la chaîne est la vôtre.
          --json      le rapport en JSON.
          hmac        la signature de transport d'un objet tel qu'il a voyagé (S3, corps HTTP capturé) ; le secret
                      est lu dans la variable BEACON_HMAC_SECRET, jamais en argument.

        Verdicts par plage : SCELLÉ, SCELLÉ SOUS RÉSERVE (trousseau non ancré ou espace non épinglé), CHAÎNAGE SEUL
        (au-delà du dernier sceau ou derrière un jalon), NON VÉRIFIABLE (sceau sans espace, algorithme inconnu, kid
        absent, pas de --keys), ROMPU (cause et rang).

        Codes : 0 rien de rompu et tout ce qui précède le dernier sceau est SCELLÉ ; 1 rupture ou espace étranger ;
                2 usage incorrect ou entrée illisible ; 3 rien de rompu, mais preuve incomplète.
        """;

    internal static int Run(string[] args, TextWriter output, Func<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(environment);

        // A help flag anywhere, even after "hmac", wins over everything else and returns 0 rather
        // than Usage.
        if (Array.Exists(args, static a => a is "--help" or "-h" or "/?"))
        {
            output.WriteLine(Help);
            return Sealed;
        }

        // With no arguments the help is still printed, but the run counts as misuse and returns 2.
        if (args.Length == 0)
        {
            output.WriteLine(Help);
            return Usage;
        }

        // The match is ordinal and case-sensitive, so "HMAC" goes to Verify; a bare "hmac" passes
        // an empty array to Hmac.
        return string.Equals(args[0], "hmac", StringComparison.Ordinal)
            ? Hmac(args[1..], output, environment)
            : Verify(args, output);
    }
    /// <summary>
    /// Prints the message, a blank line and the full help, then returns Usage (2).
    /// </summary>
    private static int Fail(TextWriter output, string message)
    {
        output.WriteLine(message);
        output.WriteLine();
        output.WriteLine(Help);
        return Usage;
    }
}
