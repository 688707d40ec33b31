namespace Tallavik.SecureVpn.Core;

/// <summary>Das Ergebnis der Büroerkennung.</summary>
public sealed record OrtErgebnis(Ort Ort, string Begruendung, string? Warnung = null);

/// <summary>
/// Entscheidet anhand der Merkmale der Netzwerkkarten und der Leuchttürme, ob
/// das Gerät im Büro oder unterwegs ist. Die erste Regel, deren Merkmale an
/// einem Adapter alle zutreffen und deren Leuchttürme alle passen, gewinnt.
/// </summary>
public static class BueroErkennung
{
    /// <summary>
    /// Prüft die Regeln der Reihe nach. Die Leuchttürme einer Regel werden nur
    /// angefragt, wenn ein Adapter ihre übrigen Merkmale erfüllt. Der erste
    /// Fehlschlag wird als Begründung gemeldet.
    /// </summary>
    public static async Task<OrtErgebnis> BestimmenAsync(Konfiguration k, NetzBild netz,
        ILeuchtturmPruefer leuchtturm, CancellationToken ct)
    {
        // Without a card that has a gateway, no rule is checked and no beacon is asked.
        if (!netz.HatNetz)
        {
            return new OrtErgebnis(Ort.KeinNetz, "keine Netzwerkkarte mit Gateway");
        }
        string? grund = null;
        string? warnung = null;
        foreach (var regel in k.Buero.Regeln)
        {
            // Every condition of the rule must hold on one and the same adapter; conditions met
            // spread over several adapters do not count.
            var adapter = netz.Adapter.FirstOrDefault(a => regel.Alle.All(b => AdapterPasst(b, a)));
            if (adapter is null)
            {
                continue;
            }
            var alleDa = true;
            // Only conditions carrying a beacon are queried here; the adapter check above already
            // covered their other features.
            foreach (var l in regel.Alle.Where(b => b.Leuchtturm is not null).Select(b => b.Leuchtturm!))
            {
                LeuchtturmAntwort antwort;
                try
                {
                    antwort = await leuchtturm.PruefenAsync(l, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // A failing query counts as an unreachable beacon, so one broken beacon makes
                    // the rule fail instead of ending the whole check. A cancellation from outside
                    // is passed on.
                    antwort = new LeuchtturmAntwort(LeuchtturmStand.KeinGeraet, ex.Message, null, null);
                }
                if (antwort.Stand == LeuchtturmStand.Passt)
                {
                    continue;
                }
                alleDa = false;
                // Only the first failure across all rules is kept as the reason, so later rules do
                // not overwrite it.
                grund ??= $"Regel '{regel.Name}': Leuchtturm {l.AnzeigeAdresse()} {Kurz(antwort)}";
                // Passt das Netz sonst und zeigt nur der Leuchtturm ein fremdes
                // Zertifikat, wird der Benutzer gewarnt.
                if (antwort.Stand == LeuchtturmStand.FremdesZertifikat &&
                    regel.Alle.Any(b => b.Leuchtturm is null) && warnung is null)
                {
                    warnung = $"Büro-Netz erkannt (Regel '{regel.Name}'), aber der Leuchtturm {l.AnzeigeAdresse()} zeigt ein unbekanntes Zertifikat. {antwort.Text}. Bitte in den Einstellungen den Fingerabdruck neu holen. Bis dahin bleibt das VPN im Büro an.";
                }
                // After the first beacon that does not match, the rule has failed, so the
                // remaining beacons are not asked.
                break;
            }
            if (alleDa)
            {
                return new OrtErgebnis(Ort.Buero,
                    $"Regel '{regel.Name}' ueber {adapter.Name}");
            }
        }
        return new OrtErgebnis(Ort.Unterwegs, grund ?? "keine Buero-Regel trifft zu", warnung);
    }

    /// <summary>Eine kurze Beschreibung des Leuchtturmstands für die Begründung.</summary>
    static string Kurz(LeuchtturmAntwort a) => a.Stand switch
    {
        LeuchtturmStand.FremdesZertifikat => "zeigt ein unbekanntes Zertifikat",
        LeuchtturmStand.KeinGeraet => "nicht erreichbar",
        LeuchtturmStand.UeberTunnel => "nur ueber den Tunnel erreichbar",
        LeuchtturmStand.OeffentlicheAdresse => "zeigt auf eine oeffentliche Adresse",
        LeuchtturmStand.NameUnbekannt => "Name nicht aufloesbar",
        LeuchtturmStand.PortZu => "kein HTTPS (Port zu)",
        LeuchtturmStand.KeinHttps => "kein HTTPS",
        _ => a.Stand.ToString()
    };

    /// <summary>Prüft eine einzelne Bedingung gegen einen Adapter.</summary>
    public static bool AdapterPasst(Bedingung b, Adapter a)
    {
        if (b.Ipv4Netz is not null)
        {
            var netze = b.Ipv4Netz;
            // Entries that cannot be parsed as a network are skipped; if every entry is invalid,
            // the condition fails.
            if (!a.Ipv4.Any(ip => netze.Any(n => Ipv4Netz.TryParse(n, out var p) && p.Enthaelt(ip.Adresse))))
            {
                return false;
            }
        }
        if (b.DnsSuffix is not null &&
            !b.DnsSuffix.Any(s => string.Equals(s.Trim().TrimStart('.'),
                                                a.DnsSuffix?.Trim().TrimStart('.'),
                                                StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (b.GatewayMac is not null &&
            !b.GatewayMac.Any(m => a.GatewayMac is not null && MacNormal(m) == MacNormal(a.GatewayMac)))
        {
            return false;
        }
        if (b.Ssid is not null &&
            !b.Ssid.Any(s => string.Equals(s, a.Ssid, StringComparison.Ordinal)))
        {
            return false;
        }
        return true;
    }

    /// <summary>Nur Hex-Zeichen, Großbuchstaben, ohne Trenner.</summary>
    public static string MacNormal(string mac) =>
        new([.. mac.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant)]);
}
