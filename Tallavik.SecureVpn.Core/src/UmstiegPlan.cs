namespace Tallavik.SecureVpn.Core;

public enum Modus { Standard, Auto }

/// <summary>
/// Plan für den Umzug vom WireGuard-Client (vorhandene Tunnel) auf TALLAVIK Secure VPN: ein Tunnel
/// wird übernommen, unter seinem Namen oder dem aus config.json.
/// Gibt es noch keine config.json, entsteht eine aus dem Bestand: Modus Standard, Schalten erlaubt, der
/// Tunnel behält seinen Namen und seinen Laufzustand als Startzustand. Einer config.json ohne Tunnel wird
/// er hinzugefügt; ihr Modus und ihre Benutzer-Einstellungen bleiben.
/// </summary>
public sealed record UmstiegPlan(string Quelle, string Ziel, Konfiguration? NeueKonfig, IReadOnlyList<string> Hinweise);

public static class Umstieg
{
    /// <summary>
    /// Picks one tunnel to migrate: an explicit name wins; otherwise a sole tunnel; otherwise the
    /// only running one. Throws on no tunnels, an unknown name, or several tunnels with zero or
    /// more than one running.
    /// </summary>
    public static UmstiegPlan Planen(IReadOnlyList<WgTunnel> tunnel, string? wunsch, Konfiguration? vorhanden)
    {
        if (tunnel.Count == 0)
            throw new InvalidOperationException("Kein Tunnel des WireGuard-Clients gefunden.");
        var hinweise = new List<string>();
        WgTunnel gewaehlt;
        if (wunsch is not null)
        {
            // Name match ignores case, so a requested "Buero" finds a tunnel named "buero".
            gewaehlt = tunnel.FirstOrDefault(t => t.Name.Equals(wunsch, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException(
                    $"Tunnel '{wunsch}' nicht gefunden. Vorhanden: {string.Join(", ", tunnel.Select(t => t.Name))}");
        }
        else if (tunnel.Count == 1)
        {
            gewaehlt = tunnel[0];
        }
        else
        {
            // With several tunnels, only exactly one running tunnel gives an unambiguous choice;
            // two running or none running both throw.
            var laufend = tunnel.Where(t => t.Laeuft).ToList();
            if (laufend.Count != 1)
                throw new InvalidOperationException(
                    $"Mehrere Tunnel ({string.Join(", ", tunnel.Select(t => t.Name))}), bitte mit --tunnel <name> wählen.");
            gewaehlt = laufend[0];
            hinweise.Add($"Mehrere Tunnel vorhanden, übernommen wird der laufende: {gewaehlt.Name}. Die anderen bleiben in der Sicherung.");
        }

        // An existing config.json with at least one tunnel fixes the target name to its first
        // tunnel, and no new configuration is produced.
        if (vorhanden is { Tunnel.Count: > 0 })
        {
            var ziel = vorhanden.Tunnel[0].Name;
            if (!ziel.Equals(gewaehlt.Name, StringComparison.OrdinalIgnoreCase))
                hinweise.Add($"Tunnel '{gewaehlt.Name}' wird als '{ziel}' übernommen (Name aus config.json).");
            return new UmstiegPlan(gewaehlt.Name, ziel, NeueKonfig: null, hinweise);
        }

        // The name check only matters when the tunnel keeps its own name; with config.json the
        // target name comes from there instead.
        if (!TunnelKonfig.NameGueltig(gewaehlt.Name))
            throw new InvalidOperationException(
                $"Tunnelname '{gewaehlt.Name}' ist für TALLAVIK Secure VPN ungültig; bitte zuerst eine config.json verteilen.");
        var neu = new Konfiguration
        {
            Modus = Modus.Standard,
            Tunnel = { new TunnelKonfig { Name = gewaehlt.Name } },
            Benutzer = { DarfSchalten = true, StartZustand = gewaehlt.Laeuft ? "an" : "aus" },
        };
        if (vorhanden is not null) { vorhanden.Tunnel.Add(neu.Tunnel[0]); neu = vorhanden; }
        hinweise.Add(vorhanden is null ? "Keine config.json vorhanden: Modus standard angelegt, Benutzer dürfen schalten, Port wie bisher."
            : $"config.json ohne Tunnel: Tunnel '{gewaehlt.Name}' hinzugefügt, Modus und Benutzer bleiben.");
        return new UmstiegPlan(gewaehlt.Name, gewaehlt.Name, neu, hinweise);
    }
}
