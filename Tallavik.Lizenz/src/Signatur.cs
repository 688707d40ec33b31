/*
 * Signs licence data with ECDSA over SHA-256 and checks it again. Signieren serializes the data
 * once, signs exactly those bytes and returns bytes, signature and key id, with the bytes and
 * signature base64-encoded. Pruefen picks the PEM public key by that id, verifies the same bytes
 * and only then deserializes. Any failure gives null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Tallavik.Lizenz;

public static class Signatur
{
    public static SignierteAntwort Signieren(LizenzDaten daten, ECDsa privat, string schluesselId)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(daten, Json.Optionen);
        var sig = privat.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new SignierteAntwort(
            Convert.ToBase64String(bytes),
            Convert.ToBase64String(sig),
            schluesselId);
    }

    public static LizenzDaten? Pruefen(SignierteAntwort? antwort, IReadOnlyDictionary<string, string> oeffentlicheSchluessel)
    {
        // A null key id is looked up as the empty string, and an unknown id rejects the answer.
        if (antwort is null || !oeffentlicheSchluessel.TryGetValue(antwort.Schluessel ?? "", out var pem))
            return null;
        try
        {
            var bytes = Convert.FromBase64String(antwort.Daten);
            var sig = Convert.FromBase64String(antwort.Signatur);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            if (!ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            return JsonSerializer.Deserialize<LizenzDaten>(bytes, Json.Optionen);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    public static string NeueNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// The machine id is trimmed and lowercased, so " ABC " and "abc" give the same id; the SHA-256
    /// hex is cut to 32 characters.
    /// </summary>
    public static string GeraeteId(string produkt, string maschinenKennung) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(produkt + "|" + maschinenKennung.Trim().ToLowerInvariant())))[..32].ToLowerInvariant();
}
