using System.Text.Json;
using Tallavik.Lizenz;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Die `lizenz`-Gruppe der `config.json`. Alles andere liegt im
/// `LizenzKlient` der gemeinsamen Bibliothek.
/// </summary>
public sealed class LizenzKonfig
{
    public string Server { get; set; } = "https://lizenz.anbieter.example/";

    /// <summary>
    /// Leer bis zur Lizenzdatei, die den Schlüssel mitbringt.
    /// </summary>
    public string Kundenschluessel { get; set; } = "";
}

public interface ILizenz
{
    LizenzUrteil Urteil();

    DateTimeOffset? TestBis { get; }
}

/// <summary>
/// Liefert vom Lizenzserver ein Urteil über den Zugang des Geräts.
/// </summary>
public sealed class Lizenzierung : ILizenz
{
    public const string Produkt = "securevpn";

    /// <summary>
    /// Die zum Signieren verwendeten privaten Schlüssel liegen auf dem Signaturserver und
    /// verlassen ihn nicht. Diese Tabelle liegt dem Programm bei.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Schluessel = new Dictionary<string, string>
    {
        ["securevpn-20261105"] = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyJZ5q/NViRfYphbVTCin6awHaIp+\ngEMx9PHFbnbN2gXJjfaqBjo+3lhymjTbOPz9h5MdNnCezfhmWseoCvi0+w==\n-----END PUBLIC KEY-----",
    };

    private readonly LizenzKlient _klient;
    private readonly string _datei;
    private readonly string _geraeteId;
    private readonly Protokoll _log;
    private readonly Func<DateTimeOffset> _uhr;
    private readonly LizenzStand _stand;
    private readonly string _testDatei;
    private readonly string _schluesselDatei;

    // Das Lesen und Fortschreiben des Standes laufen aus mehreren Abläufen und teilen sich `_stand`.
    private readonly object _sperre = new();

    // Die GeräteId, unter der dieselbe Installation vorher lief. Nötig, sobald das Gerät eine
    // Maschinenkennung erhält: eine Testlizenz ist an die Kennung gebunden, die beim Anlegen galt.
    private readonly string? _fruehereId;

    private readonly IReadOnlyDictionary<string, string> _oeffentlich;

    private string? _letzterText;
    private DateTimeOffset _naechste = DateTimeOffset.MinValue;

    // Schlüssel und Server der letzten Prüfung. Ändern sie sich, ist sofort eine neue Prüfung fällig.
    private string? _geprueftMit;

    public Lizenzierung(
        HttpClient http, string datei, string maschinenKennung,
        Protokoll log, Func<DateTimeOffset> uhr,
        IReadOnlyDictionary<string, string>? schluessel = null,
        string? fruehereKennung = null)
    {
        // Only a different earlier identifier gets an id of its own; equal or absent means there
        // is nothing older to look for.
        _fruehereId = fruehereKennung is null || fruehereKennung == maschinenKennung
            ? null
            : Signatur.GeraeteId(Produkt, fruehereKennung);
        _oeffentlich = schluessel ?? Schluessel;
        _klient = new(http, _oeffentlich);
        _datei = datei;
        _geraeteId = Signatur.GeraeteId(Produkt, maschinenKennung);
        _log = log;
        _uhr = uhr;
        _stand = LizenzStand.Laden(datei);
        // Both files sit next to the state file, falling back to the working directory when the
        // path has no directory.
        _testDatei = Path.Combine(Path.GetDirectoryName(datei) ?? ".", "testlizenz.json");
        _schluesselDatei = Path.Combine(Path.GetDirectoryName(datei) ?? ".", "lizenzschluessel.json");
    }

    public sealed record TestSchluessel(string Schluessel, DateTimeOffset Angelegt);

    public static TestSchluessel? TestLaden(string datei)
    {
        try
        {
            return File.Exists(datei)
                ? JsonSerializer.Deserialize<TestSchluessel>(File.ReadAllText(datei), Json.Optionen)
                : null;
        }
        catch
        {
            return null;
        }
    }

    // Reihenfolge: ein vom Kunden eingetragener Schlüssel, dann der von der Lizenzdatei
    // übernommene und erst am Ende der eigene Testschlüssel.
    public string? WirksamerSchluessel(Konfiguration k)
    {
        // Whitespace-only entries count as empty, so the next source in line is used.
        var vomKunden = k.Lizenz.Kundenschluessel?.Trim();
        if (string.IsNullOrEmpty(vomKunden))
        {
            var gespeichert = GespeicherterSchluessel.Laden(_schluesselDatei)?.Schluessel.Trim();
            if (string.IsNullOrEmpty(gespeichert)) return TestLaden(_testDatei)?.Schluessel;
            return gespeichert;
        }
        return vomKunden;
    }

    /// <summary>
    /// Fällig, wenn die Wartezeit um ist oder sich Schlüssel oder Server seit der letzten
    /// Prüfung geändert haben.
    /// </summary>
    public bool Faellig(Konfiguration k) => _uhr() >= _naechste || Kennung(k) != _geprueftMit;

    /// <summary>
    /// The stored key file is read on every call, so a newly taken-over key makes a check due at
    /// once.
    /// </summary>
    private string Kennung(Konfiguration k)
        => $"{k.Lizenz.Kundenschluessel.Trim()}|{GespeicherterSchluessel.Laden(_schluesselDatei)?.Schluessel}|{k.Lizenz.Server.Trim()}";

    /// <summary>
    /// Die GeräteId, mit der beim Lizenzserver geprüft wird.
    /// </summary>
    public string GeraeteId => _geraeteId;

    /// <summary>
    /// Wie lange es bis zur nächsten Prüfung noch dauert, zur Anzeige.
    /// </summary>
    public TimeSpan BisZurNaechsten
    {
        get
        {
            var bleibt = _naechste - _uhr();
            return bleibt <= TimeSpan.Zero ? TimeSpan.Zero : bleibt;
        }
    }

    public async Task PruefenAsync(Konfiguration k, string geraetename, CancellationToken ct)
    {
        // Recorded before the request, so a failed check is not repeated immediately just because
        // the key is unchanged.
        _geprueftMit = Kennung(k);
        // Eine Anfrage an den Lizenzserver, die nie antwortet, darf den Dienst nicht auf
        // unbestimmte Zeit anhalten.
        using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20 seconds also apply to a trial-key request, which uses the same linked token.
        zeit.CancelAfter(TimeSpan.FromSeconds(20));
        // Without the trailing slash, relative paths of the client would replace the last path
        // segment of the server address.
        var server = new Uri(k.Lizenz.Server.EndsWith('/') ? k.Lizenz.Server : k.Lizenz.Server + "/");

        var schluessel = WirksamerSchluessel(k);
        if (schluessel is null)
        {
            await TestAnfordernAsync(server, geraetename, zeit.Token, ct);
            return;
        }

        var anfrage = new PruefAnfrage(Produkt, schluessel, _geraeteId, geraetename,
            "0.3.12", Signatur.NeueNonce());

        PruefErgebnis erg;
        LizenzUrteil urteil;
        try
        {
            (urteil, erg) = await _klient.PruefenUndSpeichernAsync(server, anfrage, _stand, _datei, _uhr(), zeit.Token);
            // When the server is not reached, the verdict comes from the state stored on disk.
            if (!erg.Erreicht) urteil = Urteil();
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            erg = new PruefErgebnis(false, null, "nicht erreichbar: " + e.Message, null);
            urteil = Urteil();
        }

        // Ohne Antwort des Servers früher erneut versuchen.
        var alle = erg.Daten?.PruefMinuten ?? 60;
        // The 0 to 9 minute spread keeps many devices from checking at the same moment; e.g. 60
        // gives 60 to 69 minutes.
        _naechste = _uhr().AddMinutes(erg.Erreicht ? alle + Random.Shared.Next(0, 10) : 15);

        Merken($"Server {erg.Text}; {urteil.Text}{(urteil.Erlaubt ? "" : " - VPN aus")}");
    }

    /// <summary>
    /// Ohne Schlüssel fordert das Gerät beim Server einen Testschlüssel an.
    /// </summary>
    private async Task TestAnfordernAsync(Uri server, string geraetename, CancellationToken zeit, CancellationToken ct)
    {
        var anfrage = new TestAnfrage(Produkt, _geraeteId, geraetename,
            "0.3.12", Signatur.NeueNonce());

        string? schluessel;
        PruefErgebnis erg;
        try
        {
            (schluessel, erg) = await _klient.TestAnfordernAsync(server, anfrage, zeit);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            erg = new PruefErgebnis(false, null, "nicht erreichbar: " + e.Message, null);
            schluessel = null;
        }

        // Unreachable and refused both wait 15 minutes, but a reply starting with "abgelehnt"
        // waits 6 hours.
        if (schluessel is null || !erg.Erreicht)
        {
            // Nach einer Ablehnung nicht alle paar Minuten erneut beim Server anfragen.
            _naechste = _uhr().AddMinutes(erg.Text.StartsWith("abgelehnt", StringComparison.Ordinal) ? 6 * 60 : 15);
            Merken("Testzeitraum: " + erg.Text);
            return;
        }

        // 1. Erst in eine Zwischendatei schreiben, damit nie eine halbe Datei entsteht.
        var neu = _testDatei + ".neu";
        File.WriteAllText(neu,
            JsonSerializer.Serialize(new TestSchluessel(schluessel, _uhr()), Json.Optionen));
        // The move replaces the old file in one step, so readers see either the old or the new
        // key.
        File.Move(neu, _testDatei, overwrite: true);

        // 2. Die Antwort kommt in denselben Stand wie jede Prüfung.
        LizenzUrteil urteil;
        // The state is written under the lock because Urteil and TestBis read it from other flows.
        lock (_sperre)
        {
            // Written as in a normal check, so the trial key also works offline later.
            _stand.Antwort = erg.Roh;
            _stand.HoechsteZeit = erg.Daten!.ServerZeit;
            urteil = _klient.Fortschreiben(_stand, Produkt, _geraeteId, _uhr(), erg.Daten);
            _stand.Speichern(_datei);
        }
        _naechste = _uhr().AddMinutes(erg.Daten!.PruefMinuten + Random.Shared.Next(0, 10));
        _log.Schreiben("Lizenz: Testschlüssel vom Server erhalten (" + urteil.Text + ")");

        // Zurücksetzen, damit die folgende Meldung in jedem Fall ins Protokoll kommt.
        _letzterText = null;
        Merken("Server " + erg.Text + "; " + urteil.Text);
    }

    /// <summary>
    /// Bis wann ein Testschlüssel dieses Geräts gilt, zur Anzeige.
    /// </summary>
    public DateTimeOffset? TestBis
    {
        get
        {
            lock (_sperre)
            {
                // Only a signed trial reply for the id in use gives a date; anything else shows
                // nothing.
                var daten = Signatur.Pruefen(_stand.Antwort, _oeffentlich);
                return daten?.Art == "test" && daten.GueltigBis is { } f && daten.GeraeteId == StandId()
                    ? f
                    : null;
            }
        }
    }

    public LizenzUrteil Urteil()
    {
        // Uses StandId so a state still stored under the earlier device id keeps its validity.
        lock (_sperre) return _klient.Fortschreiben(_stand, Produkt, StandId(), _uhr());
    }

    // Nach einer Umstellung der GeräteId kann der Stand noch unter der alten Kennung stehen.
    private string StandId()
        => _fruehereId is not null && Signatur.Pruefen(_stand.Antwort, _oeffentlich)?.GeraeteId == _fruehereId
            ? _fruehereId
            : _geraeteId;

    private void Merken(string text)
    {
        // Repeated identical messages are logged only once, so regular checks do not flood the
        // log.
        if (text == _letzterText) return;
        _letzterText = text;
        _log.Schreiben("Lizenz: " + text);
    }

}
