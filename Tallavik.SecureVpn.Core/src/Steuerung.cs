namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Die Steuerung: was die Tunnel tun sollen, in Reihenfolge.
/// 1. Ort bestimmen.
/// 2. Benutzerwunsch bzw. Modus.
/// 3. Internet pruefen. Ist keines da: kein Neustart, keine Meldung,
///    der Dienst wartet ab. So kommt der Tunnel von selbst wieder, wenn
///    der Kunde das WLAN anmeldet.
/// 4. Nur wenn Internet da ist, darf der Tunnel neu starten.
///
/// Die Entscheidung ist reine Logik (DurchlaufAsync arbeitet gegen die
/// Abhaengigkeiten), damit alles ohne Windows und ohne Netz getestet
/// werden kann.
/// </summary>
public sealed class Steuerung
{
    /// <summary>So lange nach dem Start gilt Aufbau, nicht Ausfall.</summary>
    public static readonly TimeSpan Anlaufzeit = TimeSpan.FromSeconds(30);

    private SteuerAbhaengigkeiten _abh;

    private readonly Dictionary<string, DateTime> _letzterNeustart = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _gestartetUm = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _letzteMeldung = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _nrptAktiv = new(StringComparer.OrdinalIgnoreCase);
    private string? _letzterOrt;
    private string? _letzteLeuchtturmWarnung;
    private string? _letzteLizenz;
    private string _ausGrund = "";
    private volatile bool _neuVerbinden;

    public Steuerung(SteuerAbhaengigkeiten d)
    {
        _abh = d;
    }

    /// <summary>
    /// Der Kunde will neu verbinden: der naechste Durchlauf startet einen
    /// laufenden Tunnel sofort neu, die Neustart-Sperre zaehlt dabei nicht.
    /// </summary>
    public void NeuVerbindenAnfordern() => _neuVerbinden = true;

    /// <summary>
    /// One pass over all tunnels; the returned status also carries the interval until the next
    /// pass, which is shorter while Eilig holds.
    /// </summary>
    public async Task<StatusDatei> DurchlaufAsync(
        Konfiguration k, bool? benutzerWunschAn, CancellationToken ct)
    {
        var jetzt = _abh.Jetzt();
        var neuVerbinden = _neuVerbinden;
        var netz = _abh.Netz.Erfassen();
        OrtErgebnis ort = await BueroErkennung.BestimmenAsync(k, netz, _abh.Leuchtturm, ct);

        // An explicit user wish wins over the configured start state; in customer mode without
        // switching rights the start state is forced back.
        var wunschAn = benutzerWunschAn ?? k.Benutzer.StartZustand.Equals("an", StringComparison.OrdinalIgnoreCase);
        if (k.Modus == Modus.Standard && !k.Benutzer.DarfSchalten) wunschAn = k.Benutzer.StartZustand.Equals("an", StringComparison.OrdinalIgnoreCase);
        // In Auto mode the wish is ignored and only the location counts: tunnels run everywhere
        // except in the office, including with no network.
        bool soll = k.Modus == Modus.Auto ? !(ort.Ort == Ort.Buero) : wunschAn;

        // Lizenz zuerst: ist sie nicht erlaubt, bleibt der Tunnel aus.
        var lizenz = _abh.Lizenz.Urteil();
        // Logging and notifying happen only when the licence text changes, so an unchanged verdict
        // is not reported again on every pass.
        if (lizenz.Text != _letzteLizenz)
        {
            _letzteLizenz = lizenz.Text;
            if (!lizenz.Erlaubt) { _abh.Log.Schreiben("Lizenz: " + lizenz.Text + " - Tunnel aus"); _abh.Melder.MeldenAsync("lizenz", lizenz.Text + ", Tunnel aus"); }
            else if (lizenz.Warnen) _abh.Melder.MeldenAsync("lizenz", lizenz.Text);
        }
        if (!lizenz.Erlaubt) soll = false;
        // The reason is fixed here and read later by the stop log line; it is set even when soll
        // is true.
        _ausGrund = !lizenz.Erlaubt ? "Lizenz" : k.Modus == Modus.Auto ? "im Buero" : "Benutzer hat ausgeschaltet";

        var ortZeile = $"{ort.Ort} ({netz.Kurz()})";
        // The key includes the short network form, so a network change at the same location is
        // logged too.
        if (ortZeile != _letzterOrt)
        {
            _abh.Log.Schreiben($"Ort: {ort.Ort} - {ort.Begruendung}. Netz: {netz.Kurz()}");
            _letzterOrt = ortZeile;
        }
        if (ort.Warnung != _letzteLeuchtturmWarnung)
        {
            _letzteLeuchtturmWarnung = ort.Warnung;
            if (ort.Warnung != null) { _abh.Log.Schreiben("Leuchtturm: " + ort.Warnung); _abh.Melder.MeldenAsync("leuchtturm", ort.Warnung); }
        }

        // The internet check runs at most once per pass and only when a tunnel needs it; a null
        // result means "ungeprueft" in the status.
        InternetErgebnis? internet = null;
        async Task<InternetErgebnis> InternetAsync()
        {
            internet ??= await _abh.Internet(k).PruefenAsync(ct);
            return internet;
        }

        var ergebnis = new StatusDatei
        {
            Zeit = DateTimeOffset.Now, Kunde = k.Kunde,
            Modus = k.Modus.ToString().ToLowerInvariant(),
            Ort = ort.Ort.ToString().ToLowerInvariant(),
            OrtGrund = ort.Begruendung, Netz = netz.Kurz(),
            BenutzerWunsch = k.Modus == Modus.Standard ? (wunschAn ? "an" : "aus") : null,
            Lizenz = lizenz.Text, LizenzGesperrt = !lizenz.Erlaubt, LizenzWarnung = lizenz.Warnen,
            TestBis = lizenz.Erlaubt ? _abh.Lizenz.TestBis : null
        };
        foreach (var tk in k.Tunnel)
        {
            var ts = new TunnelStatus { Name = tk.Name, Soll = soll ? "an" : "aus" };
            ergebnis.Tunnel.Add(ts);
            try
            {
                await TunnelDurchlaufAsync(k, tk, ts, soll, ort.Ort, InternetAsync, jetzt, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                ts.Hinweis = "Fehler: " + ex.Message;
                Einmal(tk.Name, "fehler:" + ex.Message, $"{tk.Name}: FEHLER {ex.Message}");
            }

            // The actual state is read after the tunnel pass so the status shows the result of any
            // start or stop.
            var ist = _abh.Tunnel.Zustand(tk.Name);
            ts.Ist = !ist.Eingerichtet ? "fehlt" : ist.Laeuft ? "laeuft" : "aus";
            ts.HandshakeAlterSek = ist.HandshakeAlterSek;
            ts.Endpunkt = ist.Endpunkt;
            ts.RxBytes = ist.RxBytes;
            ts.TxBytes = ist.TxBytes;
            ts.LetzterNeustart = _letzterNeustart.TryGetValue(tk.Name, out var ln) ? ln : null;
        }
        // Reset only after all tunnels, so one request restarts every running tunnel in this pass;
        // a request made during the pass stays for the next one.
        if (neuVerbinden) _neuVerbinden = false;
        ergebnis.Internet = internet?.Zustand.ToString().ToLowerInvariant() ?? "ungeprueft";
        ergebnis.AnmeldeUrl = internet?.Zustand == InternetZustand.Anmeldeseite ? internet.AnmeldeUrl : null;
        ergebnis.Anzeige = lizenz.Erlaubt ? AnzeigeText(k, ort.Ort, soll, internet, ergebnis.Tunnel) : lizenz.Text;
        // Urgent means the tunnel should run but is held back by a missing network or internet, so
        // checking speeds up.
        ergebnis.Eilig = soll && lizenz.Erlaubt && ort.Ort != Ort.Buero
            && (ort.Ort == Ort.KeinNetz || internet?.Zustand is InternetZustand.KeinInternet or InternetZustand.Anmeldeseite);
        ergebnis.NaechstePruefungSek = ergebnis.Eilig ? k.InternetPruefung.IntervallSek : k.PruefIntervallSek;
        return ergebnis;
    }

    private async Task TunnelDurchlaufAsync(
        Konfiguration k, TunnelKonfig t, TunnelStatus ts, bool soll, Ort ort,
        Func<Task<InternetErgebnis>> internetAsync, DateTime jetzt, CancellationToken ct)
    {
        // Setup happens on every pass; a missing tunnel is reported once per distinct error text.
        var ist = _abh.Tunnel.Einrichten(t);
        if (!ist.Eingerichtet)
        {
            ts.Hinweis = ist.Fehler ?? "Tunnel nicht eingerichtet";
            Einmal(t.Name, "fehlt:" + ts.Hinweis, $"{t.Name}: {ts.Hinweis}", melden: true);
            return;
        }
        if (!soll)
        {
            if (ist.Laeuft)
            {
                await StoppenAsync(t, ct);
                _abh.Log.Schreiben($"{t.Name}: gestoppt ({_ausGrund})");
            }
            return;
        }
        if (ort == Ort.KeinNetz)
        {
            ts.Hinweis = "kein Netz";
            return; // da muss keiner etwas tun
        }

        // Darf der Tunnel starten oder laufen?
        if (!ist.Laeuft)
        {
            if (_abh.Tunnel.Volltunnel(t.Name))
            {
                // Volltunnel ins Ungewisse waere glatt verloren.
                var inet = await internetAsync();
                // A full tunnel started without free internet would also capture the traffic
                // needed to reach the login page, so it waits.
                if (inet.Zustand != InternetZustand.Frei) { Warten(t, ts, inet, "nicht gestartet"); return; }
                await StartenAsync(t, ct);
            }
            else
            {
                // Split-Tunnel: Pruefung und Start gleichzeitig. Ist kein
                // freies Internet da, wird der Start wieder gestoppt.
                var pruefung = internetAsync();
                await StartenAsync(t, ct);
                var inet = await pruefung;
                if (inet.Zustand != InternetZustand.Frei)
                {
                    await StoppenAsync(t, ct);
                    Warten(t, ts, inet, "wieder gestoppt");
                    return;
                }
            }
            _abh.Log.Schreiben($"{t.Name}: gestartet, {_abh.Tunnel.Zustand(t.Name).Endpunkt ?? "Endpunkt noch offen"}");
            // After a successful start, the next wait or error message is logged again.
            _letzteMeldung.Remove(t.Name);
            return;
        }

        // Der Tunnel laeuft: falls der NRPT-Eintrag fehlt, wieder setzen -
        // ohne Neustart.
        if (!_nrptAktiv.Contains(t.Name))
        {
            NrptSetzen(t);
        }

        // "Neu verbinden": der Kunde will JETZT einen neuen Versuch.
        if (_neuVerbinden)
        {
            // Clearing the last restart time lifts the lock, so NeustartAsync goes ahead at once.
            _letzterNeustart.Remove(t.Name); // die Sperre zaehlt hier nicht
            await NeustartAsync(t, ts, "Benutzer: Neu verbinden", internetAsync, jetzt, ct);
            return;
        }

        // Der Tunnel laeuft.
        if (_gestartetUm.TryGetValue(t.Name, out var g) && jetzt - g < Anlaufzeit)
            return; // gerade erst gestartet, kein Urteil

        // Endpunkt neu aufloesen, wenn der DNS-Name sich geaendert hat.
        var w = t.Waechter;
        if (w.EndpunktNeuAufloesen && ist.EndpunktIp != null)
        {
            var host = _abh.Tunnel.EndpunktHost(t.Name);
            // A literal IP needs no resolving; only host names are checked.
            if (host != null && !System.Net.IPAddress.TryParse(host, out _))
            {
                var ips = await _abh.Dns.AAsync(host, k.EndpunktDns, ct);
                // An empty result is not a change; only a non-empty answer without the current IP
                // triggers a restart.
                if (ips.Count > 0 && !ips.Contains(ist.EndpunktIp))
                {
                    await NeustartAsync(t, ts,
                        $"IP-Wechsel: Endpunkt {ist.EndpunktIp}, {host} = {string.Join(",", ips)}",
                        internetAsync, jetzt, ct);
                    return;
                }
            }
        }

        // Handshake frisch?
        if (ist.HandshakeAlterSek is int hs && hs <= w.HandshakeMaxSek)
            return;

        // Handshake alt: erst eine echte Sonde.
        var pruefziel = w.Pruefziel;
        // Without a probe target only the handshake after the wait can clear the tunnel.
        bool erreichbar = pruefziel != null && await _abh.Netz.PruefzielAsync(pruefziel.Host, pruefziel.Port, ct);

        // The six-second wait gives the tunnel time for a fresh handshake before the state is read
        // again.
        await _abh.Warten(TimeSpan.FromSeconds(6), ct);
        var nach = _abh.Tunnel.Zustand(t.Name);
        bool okNachAnstoss = erreichbar
                             || (nach.HandshakeAlterSek is int hs2 && hs2 <= w.HandshakeMaxSek);
        if (okNachAnstoss)
        {
            _abh.Log.Schreiben($"{t.Name}: ok nach Anstoss (Pruefziel {(erreichbar ? "erreichbar" : "-")}, " +
                             $"Handshake vor {nach.HandshakeAlterSek?.ToString() ?? "nie"} s)");
            return;
        }

        string grund = ist.HandshakeAlterSek is int alt
            ? $"kein Handshake seit {alt} s"
            : "noch nie ein Handshake";
        await NeustartAsync(t, ts, grund + ", Pruefziel nicht erreichbar", internetAsync, jetzt, ct);
    }

    /// <summary>
    /// Der Neustart, wenn Internet da ist, sonst wartet der Dienst. So
    /// kommt der Tunnel selbst wieder, wenn der Kunde das WLAN anmeldet.
    /// </summary>
    private async Task NeustartAsync(
        TunnelKonfig t, TunnelStatus ts, string grund,
        Func<Task<InternetErgebnis>> internetAsync, DateTime jetzt, CancellationToken ct)
    {
        // Restarts are limited per tunnel, e.g. with NeustartSperreMin 10 and a restart at 09:00,
        // none happens before 09:10.
        if (_letzterNeustart.TryGetValue(t.Name, out var letzter)
            && jetzt - letzter < TimeSpan.FromMinutes(t.Waechter.NeustartSperreMin))
        {
            ts.Hinweis = $"Neustart noetig ({grund}), Sperre bis {letzter.AddMinutes(t.Waechter.NeustartSperreMin):HH:mm}";
            Einmal(t.Name, "sperre", $"{t.Name}: {ts.Hinweis}");
            return;
        }
        // The time is recorded before stopping, so a restart that ends waiting for internet still
        // counts for the lock.
        _letzterNeustart[t.Name] = jetzt;
        _abh.Log.Schreiben($"{t.Name}: NEUSTART ({grund})");

        // The tunnel is stopped before the internet check, so the check does not go through the
        // stale tunnel.
        await StoppenAsync(t, ct);

        var internet = await internetAsync();
        if (internet.Zustand != InternetZustand.Frei)
        {
            ts.Hinweis = internet.Zustand == InternetZustand.Anmeldeseite
                ? "warte auf Anmeldung im WLAN" : "warte auf Internet";
            _abh.Log.Schreiben($"{t.Name}: bleibt aus, {internet}");
            return;
        }

        await StartenAsync(t, ct);
        _abh.Log.Schreiben($"{t.Name}: nach Neustart {_abh.Tunnel.Zustand(t.Name).Endpunkt ?? "-"}");
        _abh.Melder.MeldenAsync("neustart", t.Name + ": " + grund);
    }

    private void Warten(TunnelKonfig t, TunnelStatus ts, InternetErgebnis inet, string was)
    {
        ts.Hinweis = inet.Zustand == InternetZustand.Anmeldeseite
            ? "warte auf Anmeldung im WLAN" : "warte auf Internet";
        Einmal(t.Name, "warte:" + inet.Zustand, $"{t.Name}: {was}, {inet}");
    }

    /// <summary>
    /// Den Tunnel starten, die Anlaufzeit beginnen und den NRPT-Eintrag
    /// setzen.
    /// </summary>
    private async Task StartenAsync(TunnelKonfig t, CancellationToken ct)
    {
        await _abh.Tunnel.StartenAsync(t.Name, ct);
        // The start time is taken after the start call returns, so the start-up grace period
        // begins then.
        _gestartetUm[t.Name] = _abh.Jetzt();
        NrptSetzen(t);
    }

    private void NrptSetzen(TunnelKonfig t)
    {
        var n = t.Nrpt;
        // Without both a namespace and a server nothing is set, and the tunnel stays out of
        // _nrptAktiv, so running passes try again.
        if (n is null || (n.Namespace?.Count ?? 0) == 0 || (n.Server?.Count ?? 0) == 0) return;
        try
        {
            _abh.Nrpt.Setzen(t.Name, n);
            // Only marked after success, so a failed attempt is retried on the next running pass.
            _nrptAktiv.Add(t.Name);
        }
        catch (Exception ex) { _abh.Log.Schreiben($"{t.Name}: NRPT setzen gescheitert: {ex.Message}"); }
    }

    private async Task StoppenAsync(TunnelKonfig t, CancellationToken ct)
    {
        try
        {
            // The NRPT entry is removed first so DNS rules do not point into a stopped tunnel; a
            // failure here is logged and the stop still goes ahead.
            _abh.Nrpt.Entfernen(t.Name);
            _nrptAktiv.Remove(t.Name);
        }
        catch (Exception ex) { _abh.Log.Schreiben($"{t.Name}: NRPT entfernen gescheitert: {ex.Message}"); }
        await _abh.Tunnel.StoppenAsync(t.Name, ct);
        _gestartetUm.Remove(t.Name);
    }

    /// <summary>Dieselbe Meldung je Tunnel nur einmal loggen (und auf Wunsch melden).</summary>
    private void Einmal(string tunnel, string schluessel, string text, bool melden = false)
    {
        // The key is compared, not the text, so the message repeats only after the key for that
        // tunnel changes.
        if (_letzteMeldung.TryGetValue(tunnel, out var alt) && alt == schluessel) return;
        _letzteMeldung[tunnel] = schluessel;
        _abh.Log.Schreiben(text);
        if (melden) _abh.Melder.MeldenAsync("stoerung", text);
    }

    /// <summary>
    /// Der Satz fuer die App - reine Funktion zum Testen.
    /// </summary>
    public static string AnzeigeText(
        Konfiguration k, Ort ort, bool soll, InternetErgebnis? inet, IEnumerable<TunnelStatus> tunnel)
    {
        var liste = tunnel.ToList();
        // The order matters: a missing tunnel wins over everything, then switched off, then
        // network and internet states.
        if (liste.Any(t => t.Ist == "fehlt")) return "Störung: VPN nicht eingerichtet";
        if (!soll) return k.Modus == Modus.Auto ? "Im Büro – kein VPN nötig" : "VPN ist ausgeschaltet";
        if (ort == Ort.KeinNetz) return "Keine Netzwerkverbindung";
        if (inet?.Zustand == InternetZustand.Anmeldeseite) return "Bitte zuerst im WLAN anmelden";
        if (inet?.Zustand == InternetZustand.KeinInternet) return "Kein Internet – VPN wartet";
        // A handshake older than 300 s, or none, counts as still connecting, not connected.
        if (liste.All(t => t.Ist == "laeuft" && t.HandshakeAlterSek is int a && a <= 300)) return "Verbunden";
        if (liste.Any(t => t.Ist == "laeuft")) return "Verbindung wird aufgebaut";
        return "Störung: VPN getrennt";
    }
}
