namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Prüft die gespeicherten Netzlaufwerke des Benutzers: verlorene werden wiederhergestellt,
/// gestörte (Fehler 85: der Buchstabe ist noch belegt) getrennt, entfernt und neu angelegt.
/// Jedes Ergebnis geht ins Protokoll.
/// </summary>
public sealed class LaufwerkPruefung
{
    private const int BereitsBelegt = 85;
    /// <summary>Zugriff verweigert, falsches Kennwort, Anmeldung fehlgeschlagen.</summary>
    private static readonly int[] OhneBerechtigung = [5, 86, 1326];

    private readonly ILaufwerkSystem _system;
    private readonly Action<string> _log;
    private readonly TimeSpan _limit;
    private readonly TimeSpan _pause;
    /// <summary>Laufwerke, deren Wiederherstellung fehlschlug, mit dem Ende ihrer Pause.</summary>
    private readonly Dictionary<string, DateTime> _pausiertBis = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Laufwerke, die die Reparatur entfernt und nicht wieder angelegt hat; ihre Sicherung bleibt.</summary>
    private readonly HashSet<string> _entfernt = new(StringComparer.OrdinalIgnoreCase);

    public LaufwerkPruefung(ILaufwerkSystem system, Action<string> log, TimeSpan? zeitlimit = null, TimeSpan? pause = null)
    {
        _system = system;
        _log = log;
        // Ein hängender Server darf die Prüfung nicht aufhalten.
        _limit = zeitlimit ?? TimeSpan.FromSeconds(5);
        // Nach einem Fehlschlag nicht alle 15 Minuten neu versuchen – falsche Anmeldedaten
        // sperren sonst das Konto.
        _pause = pause ?? TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Prüft alle gespeicherten Laufwerke. <paramref name="pauseAufheben"/>: nach einem Anlass
    /// (Verbindung, Netzwechsel, Entsperren) werden auch pausierte Laufwerke versucht; die
    /// regelmäßige Prüfung lässt sie in Ruhe.
    /// </summary>
    public async Task PruefenAsync(string anlass, CancellationToken ct, bool pauseAufheben)
    {
        var gespeichert = _system.Gespeicherte();
        foreach (var l in gespeichert)
        {
            var (e, grund) = await EinesAsync(l, ct, pauseAufheben);
            _log($"Laufwerke ({anlass}): {l.Buchstabe} {l.Pfad} {e}{grund}");
        }
        // Vom Benutzer entfernte Laufwerke brauchen keine Sicherung mehr.
        foreach (var s in _system.Sicherungen())
        {
            if (gespeichert.Any(l => string.Equals(l.Buchstabe, s.Buchstabe, StringComparison.OrdinalIgnoreCase))) continue;
            if (_entfernt.Contains(s.Buchstabe))
            {
                var (e, grund) = Anlegen(s, pauseAufheben);
                _log($"Laufwerke ({anlass}): {s.Buchstabe} {s.Pfad} {e}{grund}");
                continue;
            }
            _system.SicherungLoeschen(s);
            _log($"Laufwerke ({anlass}): {s.Buchstabe} {s.Pfad} {LaufwerkErgebnis.Entfallen}");
        }
    }

    private async Task<(LaufwerkErgebnis, string)> EinesAsync(Laufwerk l, CancellationToken ct, bool pauseAufheben)
    {
        if (Server(l) is not { } server) return (LaufwerkErgebnis.Ungueltig, "");
        _system.SicherungSchreiben(l);
        if (await _system.ZugriffAsync(l, _limit, ct)) return Gelungen(l, LaufwerkErgebnis.Ok);
        // Ohne Server ist nichts zu reparieren: das Laufwerk bleibt, wie es ist.
        if (!await _system.ServerErreichbarAsync(server, _limit, ct))
        {
            var ips = await _system.AufloesenAsync(server, ct);
            return (LaufwerkErgebnis.ServerNichtErreichbar, ips.Count == 0 ? " (Name unbekannt)" : $" ({string.Join(", ", ips)})");
        }
        if (Pause(l, pauseAufheben) is { } pause) return pause;

        int code = _system.Wiederherstellen(l);
        if (code == 0) return Gelungen(l, LaufwerkErgebnis.Wiederhergestellt);
        if (code != BereitsBelegt) return Fehlschlag(l, LaufwerkErgebnis.NichtWiederhergestellt, code);
        // Fehler 85: eine tote Verbindung hält den Buchstaben. Sitzung beenden, entfernen, neu anlegen;
        // die Sicherung oben bewahrt die Angaben, bis das Anlegen gelingt.
        _system.SitzungTrennen(l);
        _system.Entfernen(l);
        _entfernt.Add(l.Buchstabe);
        return Anlegen(l, true);
    }

    /// <summary>Legt ein von der Reparatur entferntes Laufwerk (neu) an.</summary>
    private (LaufwerkErgebnis, string) Anlegen(Laufwerk l, bool pauseAufheben)
    {
        if (Pause(l, pauseAufheben) is { } pause) return pause;
        int code = _system.Anlegen(l);
        return code == 0 ? Gelungen(l, LaufwerkErgebnis.Repariert) : Fehlschlag(l, LaufwerkErgebnis.NichtRepariert, code);
    }

    private (LaufwerkErgebnis, string)? Pause(Laufwerk l, bool pauseAufheben) =>
        !pauseAufheben && _pausiertBis.TryGetValue(l.Buchstabe, out var bis) && DateTime.Now < bis
            ? (LaufwerkErgebnis.Pausiert, $" bis {bis:HH:mm}") : null;

    private (LaufwerkErgebnis, string) Gelungen(Laufwerk l, LaufwerkErgebnis e)
    {
        _pausiertBis.Remove(l.Buchstabe);
        _entfernt.Remove(l.Buchstabe);
        return (e, "");
    }

    private (LaufwerkErgebnis, string) Fehlschlag(Laufwerk l, LaufwerkErgebnis e, int code)
    {
        _pausiertBis[l.Buchstabe] = DateTime.Now + _pause;
        return (OhneBerechtigung.Contains(code) ? LaufwerkErgebnis.KeineBerechtigung : e, $" (Fehler {code})");
    }

    /// <summary>Der Server aus \\server\freigabe; null, wenn Buchstabe oder Pfad nicht taugen.</summary>
    private static string? Server(Laufwerk l)
    {
        if (l.Buchstabe.Length != 2 || !char.IsLetter(l.Buchstabe[0]) || l.Buchstabe[1] != ':' || !l.Pfad.StartsWith(@"\\"))
            return null;
        var teile = l.Pfad.Substring(2).Split('\\');
        return teile.Length >= 2 && teile[0].Length > 0 && teile[1].Length > 0 ? teile[0] : null;
    }
}
