// Stand-in: a small working replacement for the maker's keyring-reader package, which cannot be
// had here. It holds only the members that beacon-verify calls: it reads the published
// seal-keyring.json, rates the root's attestation of the key list and hands out one key by kid.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVVARO_SignOff_Artifact.Package;

/// <summary>How far the keyring can be trusted, worst states last.</summary>
public enum KeyringTrust
{
    Anchored,
    Attested,
    Unattested,
    HashMismatch,
    NotSealed,
    NameTooLong,
    LimitsExceeded,
}

/// <summary>What an inspection found; Detail says why a failed state failed.</summary>
public sealed record KeyringInspection(KeyringTrust Trust, int Count, string? RootKid, string? RootFingerprint, string Detail);

/// <summary>What the keyring holds for one kid: its base64 SubjectPublicKeyInfo DER.</summary>
public sealed record KeyringLookup(string PublicKey);

public static class KeyringReader
{
    private const int MaxBytes = 1024 * 1024;
    private const int MaxKeys = 256;
    private const int MaxKid = 128;

    private static readonly JsonSerializerOptions Options = new()
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>
    /// Rates the keyring; <paramref name="root"/> is the expected root fingerprint, or null.
    /// A file that is not a keyring throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static KeyringInspection Inspect(byte[] keyring, string? root)
    {
        if (keyring.Length > MaxBytes)
        {
            return new(KeyringTrust.LimitsExceeded, 0, null, null, "fichier de plus de 1 Mio");
        }

        var file = Read(keyring);
        var count = file.Keys.Count;
        if (count > MaxKeys)
        {
            return new(KeyringTrust.LimitsExceeded, count, file.Root?.Kid, null, $"{count} clés, plus que les {MaxKeys} admises");
        }

        if (file.Keys.Select(k => k.Kid).Append(file.Root?.Kid ?? "").Any(kid => kid.Length > MaxKid))
        {
            return new(KeyringTrust.NameTooLong, count, file.Root?.Kid, null, $"un kid dépasse {MaxKid} caractères");
        }

        if (file.Root is not { } signer)
        {
            var trust = root is null ? KeyringTrust.Unattested : KeyringTrust.NotSealed;
            return new(trust, count, null, null, "aucune racine ne signe la liste des clés");
        }

        // The root signs one line "kid|algorithm|public_key" per key, in file order.
        var list = Encoding.UTF8.GetBytes(string.Join("\n", file.Keys.Select(k => $"{k.Kid}|{k.Algorithm}|{k.PublicKey}")));
        byte[] rootKey;
        bool signed;
        try
        {
            rootKey = Convert.FromBase64String(signer.PublicKey);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(rootKey, out _);
            signed = ecdsa.VerifyData(list, Convert.FromBase64String(signer.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return new(KeyringTrust.NotSealed, count, signer.Kid, null, "clé ou signature de la racine illisible");
        }

        var fingerprint = Convert.ToHexString(SHA256.HashData(rootKey));
        if (!signed)
        {
            return new(KeyringTrust.NotSealed, count, signer.Kid, fingerprint, "la signature de la racine ne couvre pas la liste des clés");
        }

        if (root is not null && !string.Equals(root, fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return new(KeyringTrust.HashMismatch, count, signer.Kid, fingerprint, $"empreinte de la racine {fingerprint} ≠ --root {root}");
        }

        return root is null
            ? new(KeyringTrust.Attested, count, signer.Kid, fingerprint, "empreinte de la racine non fournie")
            : new(KeyringTrust.Anchored, count, signer.Kid, fingerprint, "racine conforme à l'empreinte fournie");
    }

    /// <summary>The key that the keyring holds under <paramref name="kid"/>, or null.</summary>
    public static KeyringLookup? Find(byte[] keyring, string kid)
        => Read(keyring).Keys.Where(k => string.Equals(k.Kid, kid, StringComparison.Ordinal))
            .Select(k => new KeyringLookup(k.PublicKey))
            .FirstOrDefault();

    private static KeyringFile Read(byte[] keyring)
    {
        try
        {
            return JsonSerializer.Deserialize<KeyringFile>(keyring, Options)
                ?? throw new InvalidDataException("trousseau vide");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    private sealed record KeyringFile(
        [property: JsonPropertyName("keys")] List<KeyEntry> Keys,
        [property: JsonPropertyName("root")] RootEntry? Root = null);

    private sealed record KeyEntry(
        [property: JsonPropertyName("kid")] string Kid,
        [property: JsonPropertyName("algorithm")] string Algorithm,
        [property: JsonPropertyName("public_key")] string PublicKey);

    private sealed record RootEntry(
        [property: JsonPropertyName("kid")] string Kid,
        [property: JsonPropertyName("public_key")] string PublicKey,
        [property: JsonPropertyName("signature")] string Signature);
}
