using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EVVARO_SignOff_Artifact.Package;

namespace WeldaTor;

internal sealed partial class BeaconVerifier
{
    /// <summary>
    /// Checks a seal or purge-marker signature over "ns|subject|sequence|hash". The first rule that
    /// applies wins: no namespace, a foreign namespace, no keyring, an unknown algorithm, an unknown
    /// kid, then the signature itself.
    /// </summary>
    private Signature CheckSignature(string ns, string subject, long sequence, string hash, string algorithm, string kid, string signature)
    {
        if (string.IsNullOrWhiteSpace(ns))
        {
            return new Signature(SignatureState.Unverifiable, "sceau sans espace");
        }
        if (_pinned is not null && !string.Equals(_pinned, ns, StringComparison.Ordinal))
        {
            return new Signature(SignatureState.Foreign, $"espace « {ns} », épinglé « {_pinned} »");
        }
        if (_keyring is null)
        {
            return new Signature(SignatureState.Unverifiable, "pas de --keys");
        }
        if (!string.Equals(algorithm, "ES256", StringComparison.Ordinal))
        {
            return new Signature(SignatureState.Unverifiable, $"algorithme inconnu « {algorithm} »");
        }

        // Each kid is looked up in the keyring once; an absent kid is remembered as null.
        kid ??= string.Empty;
        if (!_keys.TryGetValue(kid, out var key))
        {
            key = KeyringReader.Find(_keyring, kid);
            _keys[kid] = key;
        }
        if (key is null)
        {
            return new Signature(SignatureState.Unverifiable, $"kid « {kid} » absent du trousseau");
        }

        var message = Encoding.UTF8.GetBytes(string.Join('|', ns, subject, sequence.ToString(CultureInfo.InvariantCulture), hash));
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
            return ecdsa.VerifyData(message, Convert.FromBase64String(signature ?? string.Empty), HashAlgorithmName.SHA256)
                ? new Signature(SignatureState.Verified, $"signature « {kid} » vérifiée")
                : new Signature(SignatureState.Invalid, $"la clé « {kid} » ne vérifie pas cette signature");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return new Signature(SignatureState.Invalid, $"signature ou clé « {kid} » illisible");
        }
    }
}
