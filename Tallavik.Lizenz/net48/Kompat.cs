// Nur net48: was .NET Framework 4.8 gegenueber net10.0 fehlt und kein Paket liefert.
namespace System.Security.Cryptography;

public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

public static class EcdsaKompat
{
    // .NET Framework signiert und prueft ECDsa immer im festen Format nach IEEE P1363.
    public static byte[] SignData(this ECDsa ecdsa, byte[] daten, HashAlgorithmName hash, DSASignatureFormat format)
        => format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
            ? ecdsa.SignData(daten, hash)
            : throw new NotSupportedException(format.ToString());

    public static bool VerifyData(this ECDsa ecdsa, byte[] daten, byte[] signatur, HashAlgorithmName hash, DSASignatureFormat format)
        => format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
            ? ecdsa.VerifyData(daten, signatur, hash)
            : throw new NotSupportedException(format.ToString());

    /// <summary>
    /// Liest einen oeffentlichen Schluessel (PEM "PUBLIC KEY", SubjectPublicKeyInfo) der Kurven
    /// P-256, P-384 und P-521: der unkomprimierte Punkt steht am Ende der DER-Bytes.
    /// </summary>
    public static void ImportFromPem(this ECDsa ecdsa, string pem)
    {
        const string Anfang = "-----BEGIN PUBLIC KEY-----", Ende = "-----END PUBLIC KEY-----";
        var a = pem.IndexOf(Anfang, StringComparison.Ordinal);
        var e = pem.IndexOf(Ende, StringComparison.Ordinal);
        if (a < 0 || e < a) throw new ArgumentException("kein PEM-Schluessel (PUBLIC KEY)");
        var der = Convert.FromBase64String(pem.Substring(a + Anfang.Length, e - a - Anfang.Length));
        var (kurve, laenge) = der.Length switch
        {
            91 => (ECCurve.NamedCurves.nistP256, 32),
            120 => (ECCurve.NamedCurves.nistP384, 48),
            158 => (ECCurve.NamedCurves.nistP521, 66),
            _ => throw new CryptographicException("Schluessel nicht unterstuetzt"),
        };
        var punkt = der.Length - 2 * laenge - 1;
        if (der[punkt] != 4) throw new CryptographicException("Punkt nicht unkomprimiert");
        ecdsa.ImportParameters(new ECParameters
        {
            Curve = kurve,
            Q = new ECPoint
            {
                X = der.Skip(punkt + 1).Take(laenge).ToArray(),
                Y = der.Skip(punkt + 1 + laenge).ToArray(),
            },
        });
    }
}
