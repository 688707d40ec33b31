using System.Linq;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Der Fingerabdruck des eigenen Leuchtturms wird einmal im Büro genommen. Im Ausstattungspaket steht
/// er als Hexfolge, die der Anwender abtippt: fehleranfällig. Dazu kommt: ein Gerät, das in den freien
/// Leitungen hängt, weist sich mit einem eigenen selbst signierten Zertifikat aus, das von fernab nicht
/// zu unterscheiden ist. Also: nicht entlarven, sondern den angetroffenen Fingerabdruck betrachten und
/// immer dieselben Zeugenaussagen verlangen.
/// </summary>
public static class LeuchtturmBewertung
{
    /// <summary>Passt dieses Zertifikat zum gespeicherten Leuchtturm?</summary>
    public static bool Passt(Leuchtturm l, ZertInfo z)
    {
        // A stored key matches in any notation, since both sides reduce to uppercase hex; blank
        // entries normalise to "" and never equal a hash.
        bool schluessel = l.Schluessel.Any(s => Hex.Normal(s) == z.Schluessel);
        if (!schluessel && !string.IsNullOrWhiteSpace(l.ZertifikatSha256))
            schluessel = Hex.Normal(l.ZertifikatSha256) == z.Fingerabdruck;
        // Matching by name alone needs a certificate the system trusts; for an untrusted one only
        // the key or the full fingerprint counts.
        return schluessel || (z.Vertrauenswuerdig && !string.IsNullOrWhiteSpace(l.Name) && NameDeckt(z.Namen, l.Name.Trim()));
    }

    /// <summary>
    /// A wildcard covers exactly one label: "*.kunde.de" covers "fw.kunde.de" but neither
    /// "kunde.de" nor "a.fw.kunde.de".
    /// </summary>
    public static bool NameDeckt(IEnumerable<string> namen, string name) => namen.Any(n =>
    {
        if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true;
        if (n.StartsWith("*."))
        {
            // k > 0 rejects a name that starts with a dot, which would otherwise leave an empty
            // first label that still matches.
            int k = name.IndexOf('.');
            return k > 0 && string.Equals(n[2..], name[(k + 1)..], StringComparison.OrdinalIgnoreCase);
        }
        return false;
    });

    /// <summary>
    /// Ein Leuchtturm. Die Adresse bleibt, wie sie der Anwender eingegeben hat (neu geprüft wird sie bei
    /// jeder Verbindung). Zum Bestätigen gehört der öffentliche Schlüssel, der bleibt, wenn der Anbieter
    /// das Zertifikat erneuert. Der ganze Fingerabdruck wird nicht geführt.
    /// </summary>
    public static Leuchtturm Vorschlag(string eingabe, ZertInfo z)
    {
        var l = new Leuchtturm
        {
            Adresse = eingabe.Trim(),
            Schluessel = { z.Schluessel },
        };
        // A name is suggested only for a trusted certificate, because Passt honours a name only in
        // that case.
        if (z.Vertrauenswuerdig && z.Namen.Count > 0)
        {
            string? host = LeuchtturmAdresse.Zerlegen(eingabe)?.Host;
            // The typed host is preferred when the certificate covers it; otherwise the first
            // non-wildcard name is used, and a wildcard only if nothing else exists.
            l.Name = host != null && !System.Net.IPAddress.TryParse(host, out _) && NameDeckt(z.Namen, host)
                ? host
                : z.Namen.FirstOrDefault(n => !n.StartsWith("*.")) ?? z.Namen[0];
        }
        return l;
    }

    public static string Gespeichert(Leuchtturm l)
    {
        if (!l.HatMerkmal)
            return "Noch kein Fingerabdruck. Adresse eintragen und „Fingerabdruck holen“ klicken.";
        var teile = new List<string>();
        if (!string.IsNullOrWhiteSpace(l.Name))
            teile.Add($"gültiges Zertifikat für {l.Name} (Erneuerungen werden automatisch erkannt)");
        // Blank key entries are left out so they are not counted or shown.
        var schluessel = l.Schluessel.Where(x => x.Trim().Length > 0).ToList();
        if (schluessel.Count > 0)
            teile.Add(schluessel.Count == 1 ? $"Schlüssel {Hex.Kurz(schluessel[0])}" : $"{schluessel.Count} Schlüssel");
        if (!string.IsNullOrWhiteSpace(l.ZertifikatSha256))
            teile.Add($"altes Zertifikat {Hex.Kurz(l.ZertifikatSha256)} (bitte neu holen)");
        return "Erkannt an: " + string.Join(" oder ", teile) + ".";
    }
}
