/*
 * Holds a office rule's conditions as flat, editable lists for the rule view. Aus merges the
 * entries of every condition in a BueroRegel into these lists. AlsRegel rebuilds a rule with one
 * condition for each list that is non-empty after cleaning, plus one for the beacon. Hinweise
 * checks the same lists for combinations that warn the user.
 */
namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Die Felder der Regelansicht.
/// </summary>
public sealed class RegelFelder
{
    public string Name { get; set; } = "";

    public List<string> Ipv4Netze { get; set; } = new();

    public List<string> DnsSuffixe { get; set; } = new();

    public List<string> GatewayMacs { get; set; } = new();

    public List<string> Ssids { get; set; } = new();

    /// <summary>Leuchtturm; <c>null</c>, wenn er im Netz nicht gefunden werden soll.</summary>
    public Leuchtturm? Leuchtturm { get; set; }

    public string LeuchtturmAdresse => Leuchtturm?.AnzeigeAdresse() ?? "";

    /// <summary>Übernimmt die Felder einer Regel.</summary>
    public static RegelFelder Aus(BueroRegel r)
    {
        var f = new RegelFelder { Name = r.Name };
        // Eine Regel kann die Bedingung mehrfach tragen - die Einträge werden zusammengeführt.
        foreach (Bedingung b in r.Alle)
        {
            f.Ipv4Netze.AddRange(b.Ipv4Netz ?? new List<string>());
            f.DnsSuffixe.AddRange(b.DnsSuffix ?? new List<string>());
            f.GatewayMacs.AddRange(b.GatewayMac ?? new List<string>());
            f.Ssids.AddRange(b.Ssid ?? new List<string>());
            // When several conditions carry a beacon, the last one wins; each is copied, so edits
            // here do not reach the source rule.
            if (b.Leuchtturm != null) f.Leuchtturm = Kopie(b.Leuchtturm);
        }
        return f;
    }

    public BueroRegel AlsRegel()
    {
        var r = new BueroRegel { Name = Name.Trim() };

        // Each list gets its own Bedingung, so a list emptied by cleaning adds no condition at
        // all.
        List<string>? netze = Bereinigt(Ipv4Netze);
        if (netze != null) r.Alle.Add(new Bedingung { Ipv4Netz = netze });

        List<string>? suffixe = Bereinigt(DnsSuffixe);
        if (suffixe != null) r.Alle.Add(new Bedingung { DnsSuffix = suffixe });

        List<string>? macs = Bereinigt(GatewayMacs);
        if (macs != null) r.Alle.Add(new Bedingung { GatewayMac = macs });

        List<string>? ssids = Bereinigt(Ssids);
        if (ssids != null) r.Alle.Add(new Bedingung { Ssid = ssids });

        // A beacon with neither an address nor HatMerkmal is dropped rather than saved as an empty
        // condition.
        if (Leuchtturm is { } l && (l.AnzeigeAdresse().Length > 0 || l.HatMerkmal))
            r.Alle.Add(new Bedingung { Leuchtturm = Kopie(l) });

        return r;
    }

    /// <summary>Setzt die Adresse - Namen und Merkmale enthält die Ansicht nicht.</summary>
    public void LeuchtturmAdresseSetzen(string adresse)
    {
        adresse = adresse.Trim();
        // An unchanged address returns early, so the existing beacon keeps its name, keys and
        // certificate hash. A new address builds a beacon that has only the address.
        if (adresse == LeuchtturmAdresse) return;
        Leuchtturm = adresse.Length == 0 ? null : new Leuchtturm { Adresse = adresse };
    }

    private static Leuchtturm Kopie(Leuchtturm l)
    {
        return new Leuchtturm
        {
            Adresse = l.AnzeigeAdresse(),
            Name = string.IsNullOrWhiteSpace(l.Name) ? null : l.Name.Trim(),
            Schluessel = l.Schluessel.Select(Hex.Normal).Where(x => x.Length > 0).Distinct().ToList(),
            ZertifikatSha256 = string.IsNullOrWhiteSpace(l.ZertifikatSha256) ? null : l.ZertifikatSha256
        };
    }

    /// <summary>Liste aus der Ansicht bereinigen; <c>null</c>, wenn nichts bleibt.</summary>
    internal static List<string>? Bereinigt(List<string> l)
    {
        // Example: [" a", "a", ""] becomes ["a"]. Distinct uses the default comparer, so "A" and
        // "a" both stay.
        var erg = l.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        return erg.Count > 0 ? erg : null;
    }

    /// <summary>Warnungen für Eingaben, die in die Irre führen.</summary>
    public List<string> Hinweise()
    {
        var h = new List<string>();
        // Warns only when IP networks are the sole condition, beacon included.
        if (Ipv4Netze.Count > 0 && DnsSuffixe.Count == 0 && GatewayMacs.Count == 0 && Ssids.Count == 0
            && Leuchtturm == null)
            h.Add("Nur IP-Netz: Ein Heimnetz mit demselben Bereich würde als Büro gelten. "
                + "DNS-Suffix oder Leuchtturm ergänzen.");
        // This is a plain text prefix check on the entered network string, not a parsed address
        // comparison.
        if (Ipv4Netze.Any(n => n.StartsWith("192.168.0.") || n.StartsWith("192.168.1.") || n.StartsWith("192.168.178.")))
            h.Add("Das Netz ist in Heimnetzen sehr verbreitet (Fritzbox, Speedport). Unbedingt eine zweite Bedingung setzen.");
        if (Ssids.Count > 0 && DnsSuffixe.Count == 0 && Leuchtturm == null)
            h.Add("WLAN-Namen lassen sich leicht nachahmen. Nicht als einzige Bedingung verwenden.");
        return h;
    }
}
