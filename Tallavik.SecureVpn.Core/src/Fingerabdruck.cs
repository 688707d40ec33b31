using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Tallavik.Lizenz;

namespace Tallavik.SecureVpn.Core;

/// <summary>Fingerabdrücke sind in der Oberfläche grosse Hexzeichenfloskeln.</summary>
public static class Hex
{
    /// <summary>Bytes als Hexzeichen in Grossbuchstaben.</summary>
    public static string Von(ReadOnlySpan<byte> b) => Convert.ToHexString(b);

    /// <summary>Lässt alles weg, was kein Hexzeichen ist.</summary>
    public static string Normal(string s) =>
        new((s ?? "").Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Shortens a fingerprint for display: up to 16 hex digits stay whole, longer ones keep the
    /// first and last 8, e.g. 64 digits become "ABCDEF01…89ABCDEF".
    /// </summary>
    public static string Kurz(string s)
    {
        string h = Normal(s);
        // Input that is not hex is dropped first, so the cut counts hex digits only; separators
        // such as colons never shift it.
        return h.Length <= 16 ? h : h[..8] + "…" + h[^8..];
    }
}

/// <summary>
/// Was aus einer Antwort geworden ist. Die Hilfe braucht nur diese Felder.
/// <para>
/// <see cref="Schluessel"/> ist der öffentliche Schlüssel (SPKI SHA 256). Er ist es, dem der Anwender
/// vertraut. Rotiert der Anbieter das Zertifikat, bleibt er gleich, und die Einrichtung muss nicht neu
/// bestätigt werden. <see cref="Fingerabdruck"/> ist das ganze Zertifikat (SHA 256 des DER).
/// </para>
/// </summary>
public sealed record ZertInfo(
    string Schluessel,
    string Fingerabdruck,
    IReadOnlyList<string> Namen,
    bool Vertrauenswuerdig,
    bool SelbstSigniert,
    string Aussteller,
    DateTime GueltigBis)
{
    public static ZertInfo Aus(X509Certificate2 c, bool vertrauenswuerdig)
    {
        var namen = new List<string>();
        // The DNS names come from the subject alternative name extension; the subject name is used
        // only when that yields none.
        foreach (var e in c.Extensions)
            if (e.Oid?.Value == "2.5.29.17") // 'subject alternative name'
                namen.AddRange(new X509SubjectAlternativeNameExtension(e.RawData, e.Critical).EnumerateDnsNames());
        if (namen.Count == 0 && c.GetNameInfo(X509NameType.DnsName, false) is { Length: > 0 } n) namen.Add(n);
        // Both hashes come out as uppercase hex without separators, so a stored value needs only
        // Hex.Normal to be compared with ==.
        return new ZertInfo(
            Schluessel: Hex.Von(System.Security.Cryptography.SHA256.HashData(c.PublicKey.ExportSubjectPublicKeyInfo())),
            Fingerabdruck: Hex.Von(System.Security.Cryptography.SHA256.HashData(c.RawData)),
            Namen: namen.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Vertrauenswuerdig: vertrauenswuerdig,
            SelbstSigniert: c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData),
            Aussteller: c.GetNameInfo(X509NameType.SimpleName, true),
            GueltigBis: c.NotAfter);
    }

    /// <summary>
    /// heute is passed in so the expiry wording can be tested; only untrusted certificates say
    /// "abgelaufen".
    /// </summary>
    public string Beschreibung(DateTime heute)
    {
        if (Vertrauenswuerdig)
            return $"Gültiges Zertifikat für {Namen.FirstOrDefault() ?? "?"} ({Aussteller}, bis {GueltigBis:dd.MM.yyyy}).";
        string art = SelbstSigniert ? "Selbst signiertes Zertifikat" : $"Zertifikat von {Aussteller} (hier nicht vertrauenswürdig)";
        string bis = GueltigBis < heute ? $"abgelaufen am {GueltigBis:dd.MM.yyyy}" : $"bis {GueltigBis:dd.MM.yyyy}";
        return $"{art}{(Namen.Count > 0 ? " für " + Namen[0] : "")}, {bis}.";
    }
}
