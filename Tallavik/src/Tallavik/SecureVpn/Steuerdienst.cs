/*
 * Runs as a Windows service that keeps the VPN tunnels in line with config.json and the user's
 * on/off wish, and answers a tray client over a pipe. OnStart builds the shared collaborators,
 * then starts the pipe server, a file watcher and a background loop. Pipe commands, relevant file
 * changes and resume from standby only release a semaphore, which wakes the loop early. Each loop
 * pass imports dropped tunnel files, reloads the configuration, checks the license when due and
 * runs a control pass. The result goes to a field that the pipe handlers read and to status.json.
 * Stop and shutdown cancel the shared token and wait briefly for the loop.
 */
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;

using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn;

/// <summary>
/// Der TALLAVIK-Steuerdienst: steuert die WireGuard-Tunneldienste der TALLAVIK-VPN-Tunnel,
/// der Benutzer bedient nur die schmale Statusleiste (Pipe). config.json wird im Takt des Durchlaufs neu gelesen, Dateiaenderungen stossen einen Durchlauf frueher an.
/// </summary>
internal sealed class Steuerdienst : ServiceBase {

    /// <summary>
    /// One token shared by the pipe server and the loop, so a single Cancel in Beenden ends both.
    /// </summary>
    private readonly CancellationTokenSource _ende = new();
    /// <summary>
    /// Starts at zero and, because Anstossen only releases when the count is zero, holds at most
    /// one pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _anstoss = new(0);
    private readonly Protokoll _log = new(Pfade.Log, 2_097_152L);

    private Task? _schleife;
    private FileSystemWatcher? _waechter;

    private Konfiguration? _konfig;
    /// <summary>
    /// Last reported config error text, so the log gets a line only when the error changes, not on
    /// every pass.
    /// </summary>
    private string? _konfigFehlerGemeldet;
    private Steuerung? _steuerung;
    private TunnelSystem? _tunnel;
    private Lizenzierung? _lizenz;
    /// <summary>
    /// Starts at MinValue, so the first reconnect request is always accepted.
    /// </summary>
    private DateTime _letztesNeuVerbinden = DateTime.MinValue;
    /// <summary>
    /// Volatile because the loop thread writes it while pipe handlers read it on other threads.
    /// </summary>
    private volatile StatusDatei? _status;

    public Steuerdienst() {
        ServiceName = Pfade.Steuerdienst;
        CanHandlePowerEvent = true;
        CanShutdown = true;
        CanStop = true;
    }

    /// <summary>Baut die Steuerung auf, startet Pipe, Dateiwaechter und die Schleife; ohne auf den ersten Durchlauf zu warten.</summary>
    protected override void OnStart(string[] args) {
        Pfade.Anlegen();
        _tunnel = new TunnelSystem(_log);
        _lizenz = new Lizenzierung(new HttpClient(), Pfade.Lizenz, Pfade.MaschinenKennung(), _log, () => DateTimeOffset.Now, fruehereKennung: Pfade.FruehereKennung());
        // The webhook gets a lambda instead of a value, so it sees the _konfig that the latest
        // pass reloaded.
        _steuerung = new Steuerung(new SteuerAbhaengigkeiten(_tunnel, new NetzSystem(), new Nrpt(_log), new LeuchtturmPruefer(),
            k => new InternetPruefung(k.InternetPruefung), new StandardDnsAufloeser(),
            new WebhookMelder(() => _konfig, Environment.MachineName, _log), _log, () => DateTime.Now, Task.Delay, _lizenz));
        // Not awaited; the pipe server runs until _ende is cancelled.
        _ = Task.Run(() => new PipeServer(BearbeitenAsync, _log).LaufenAsync(_ende.Token));
        // Watches every subfolder of the data folder; DateiGeaendert decides which paths actually
        // wake the loop.
        _waechter = new FileSystemWatcher(Pfade.Daten) { IncludeSubdirectories = true };
        _waechter.Created += DateiGeaendert;
        _waechter.Changed += DateiGeaendert;
        _waechter.Renamed += DateiGeaendert;
        _waechter.EnableRaisingEvents = true;
        // Started last because SchleifeAsync dereferences _tunnel and _steuerung with ! and needs
        // them already set.
        _schleife = Task.Run(() => SchleifeAsync(_ende.Token));
    }

    // ----- Pipe -----------------------------------------------------------------

    /// <summary>Befehle der Statusleiste. Jeder Befehl wird vor der Ausfuehrung gegen die Konfiguration geprueft: wer einen Tunnel bestellen darf, entscheidet nur der Dienst.</summary>
    private Task<PipeAntwort> BearbeitenAsync(PipeAnfrage a, string benutzer) {
        var (erlaubt, grund) = Berechtigung.Pruefen(a.Befehl, _konfig);
        if (!erlaubt) {
            _log.Schreiben($"Tray ({benutzer}): {a.Befehl} abgelehnt - {grund}");
            return Task.FromResult(new PipeAntwort { Fehler = grund, Status = TrayStatus() });
        }

        switch (a.Befehl) {
            case PipeBefehl.Ein:
            case PipeBefehl.Aus:
                var an = a.Befehl == PipeBefehl.Ein;
                // Ein and Aus do not touch the tunnels here; they persist the wish, which
                // BenutzerWunsch reads on the next pass, then wake the loop.
                Pfade.AtomarSchreiben(Pfade.Benutzer, JsonSerializer.Serialize(new { tunnelAn = an, zeit = DateTimeOffset.Now, von = benutzer }));
                _log.Schreiben($"Tray ({benutzer}): Tunnel {(an ? "ein" : "aus")}");
                Anstossen();
                break;
            case PipeBefehl.NeuVerbinden:
                // Neu verbinden hoechstens einmal je Minute
                if (DateTime.Now - _letztesNeuVerbinden < TimeSpan.FromSeconds(60)) {
                    return Task.FromResult(new PipeAntwort { Fehler = "Bitte einen Moment warten, die Verbindung wird gerade neu aufgebaut.", Status = TrayStatus() });
                }
                _letztesNeuVerbinden = DateTime.Now;
                _log.Schreiben($"Tray ({benutzer}): Neu verbinden");
                _steuerung?.NeuVerbindenAnfordern();
                Anstossen();
                break;
            case PipeBefehl.Diagnose:
                // Diagnose returns early because it adds the text to the reply; Ein, Aus and
                // NeuVerbinden fall through to the common Ok reply.
                return Task.FromResult(new PipeAntwort { Ok = true, Status = TrayStatus(), Text = DiagnoseText() });
        }
        return Task.FromResult(new PipeAntwort { Ok = true, Status = TrayStatus() });
    }

    /// <summary>Der per Berechtigung gefilterte Stand fuer die Statusleiste.</summary>
    private TrayStatus TrayStatus() {
        // Read the volatile field once, so the null check and the filtering use the same object.
        var status = _status;
        return status is null
            ? new TrayStatus { Anzeige = "Wird gestartet …", Zustand = TrayZustand.Aufbau }
            : Berechtigung.TrayStatusAus(status, _konfig);
    }

    /// <summary>Der ausfuehrliche Text fuer die Schaltflaeche Diagnose: Stand, Tunnel und das Ende des Protokolls.</summary>
    private string DiagnoseText() {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"TALLAVIK Secure VPN 0.3.12 auf {Environment.MachineName}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Without any status yet, the text holds only the header and the log tail.
        if (_status is { } s) {
            sb.AppendLine($"Kunde {s.Kunde}, Modus {s.Modus}, Ort {s.Ort} ({s.OrtGrund})");
            sb.AppendLine($"Anzeige: {s.Anzeige}; Internet: {s.Internet}{(s.AnmeldeUrl is null ? "" : $" ({s.AnmeldeUrl})")}");
            sb.AppendLine($"Netz: {s.Netz}");
            foreach (var t in s.Tunnel) {
                sb.AppendLine($"Tunnel {t.Name}: soll {t.Soll}, ist {t.Ist}, Handshake {t.HandshakeAlterSek?.ToString() ?? "-"} s, Endpunkt {t.Endpunkt ?? "-"}, rx {t.RxBytes} tx {t.TxBytes} {t.Hinweis}");
            }
            if (s.KonfigFehler is not null) sb.AppendLine($"Konfiguration: {s.KonfigFehler}");
            sb.AppendLine($"Lizenz: {s.Lizenz} (Geraet {_lizenz?.GeraeteId})");
        }
        sb.AppendLine("Protokoll:");
        try {
            // The last 25 log lines; read errors are swallowed so Diagnose still answers.
            foreach (var zeile in File.ReadLines(Pfade.Log).TakeLast(25)) sb.AppendLine(zeile);
        } catch { }
        return sb.ToString();
    }

    // ----- Dateipruefung --------------------------------------------------------

    private void DateiGeaendert(object s, FileSystemEventArgs e) {
        var name = Path.GetFileName(e.FullPath);
        // Only config.json, benutzer.json, a file named jetzt and anything under the inbox folder
        // wake the loop; other files are ignored.
        if (name is "config.json" or "benutzer.json" or "jetzt" || e.FullPath.StartsWith(Pfade.Eingang, StringComparison.OrdinalIgnoreCase)) Anstossen();
    }

    // ----- Stromversorgung, Ende ------------------------------------------------

    protected override bool OnPowerEvent(PowerBroadcastStatus s) {
        // After standby the loop would otherwise sleep until its timer, so a pass is triggered
        // right away.
        if (s is PowerBroadcastStatus.ResumeSuspend or PowerBroadcastStatus.ResumeAutomatic) {
            _log.Schreiben("Aufgewacht aus dem Standby");
            Anstossen();
        }
        return true;
    }

    protected override void OnStop() => Beenden("Dienst gestoppt");

    protected override void OnShutdown() {
        Beenden("Windows faehrt herunter");
        // On shutdown the NRPT rules are removed as well; errors are ignored so shutdown goes on.
        try { Nrpt.AlleEntfernen(); } catch { }
    }

    private void Beenden(string grund) {
        _log.Schreiben(grund);
        _ende.Cancel();
        // Waits at most 20 seconds for a pass in progress; exceptions from Wait are swallowed.
        try { _schleife?.Wait(TimeSpan.FromSeconds(20)); } catch { }
        _waechter?.Dispose();
    }

    private void Anstossen() {
        if (_anstoss.CurrentCount == 0) _anstoss.Release();
    }

    // ----- Die Schleife ---------------------------------------------------------

    private async Task SchleifeAsync(CancellationToken ct) {
        var tunnel = _tunnel!;
        var steuerung = _steuerung!;
        while (!ct.IsCancellationRequested) {
            // The default wait when there is no configuration or the pass throws.
            var warten = TimeSpan.FromSeconds(60);
            try {
                // Runs before the config is loaded, so a tunnel file dropped in the inbox is
                // encrypted before this pass uses it.
                tunnel.EingangVerarbeiten();
                var fehler = KonfigLaden();

                // Stays null only until some config.json has loaded once; later errors keep the
                // previous configuration.
                if (_konfig is null) {
                    // Auslieferungszustand: kein Tunnel, kein Netz geaendert
                    StatusSchreiben(new StatusDatei { Zeit = DateTimeOffset.Now, KonfigFehler = fehler, Anzeige = "Störung: VPN nicht eingerichtet" });
                } else {
                    if (_lizenz!.Faellig(_konfig)) await _lizenz.PruefenAsync(_konfig, Environment.MachineName, ct);
                    var status = await steuerung.DurchlaufAsync(_konfig, BenutzerWunsch(), ct);
                    // Attaches the load error so tray and diagnose show it even while the last
                    // valid configuration runs.
                    status.KonfigFehler = fehler;
                    StatusSchreiben(status);
                    // Example: NaechstePruefungSek 60 with the license due in 20 seconds gives a
                    // wait of 21 seconds; the extra second lets Faellig be true on waking.
                    warten = TimeSpan.FromSeconds(status.NaechstePruefungSek);
                    // eine naehere Lizenzpruefung kommt frueher dran als der Durchlaufs-Takt
                    var lizenzWartet = _lizenz.BisZurNaechsten + TimeSpan.FromSeconds(1);
                    if (lizenzWartet < warten) warten = lizenzWartet;
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch (Exception e) {
                _log.Schreiben($"FEHLER im Durchlauf: {e}");
            }
            // Weckruf, dann drei Sekunden Ruhe; weitere Weckrufe werden zusammengefasst
            try {
                // A wake-up returns true and adds 3 seconds of quiet; a timeout returns false with
                // no delay. Wake-ups that came in meanwhile are then drained, so a burst of file
                // events causes a single pass.
                if (await _anstoss.WaitAsync(warten, ct)) await Task.Delay(TimeSpan.FromSeconds(3), ct);
                while (_anstoss.CurrentCount > 0) await _anstoss.WaitAsync(ct);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// <summary>Laedt die config.json. Ist sie unlesbar oder ungueltig, bleibt die letzte gueltige Konfiguration aktiv.</summary>
    private string? KonfigLaden() {
        string? fehler = null;
        try {
            // A missing file only sets the error; _konfig keeps its previous value.
            if (!File.Exists(Pfade.Konfig)) fehler = "config.json fehlt";
            else _konfig = Konfiguration.Laden(File.ReadAllText(Pfade.Konfig));
        } catch (Exception e) {
            fehler = "config.json fehlerhaft: " + e.Message;
        }
        // Example: the same error on every pass is logged once; going from an error to a
        // successful load logs "config.json geladen".
        if (fehler != _konfigFehlerGemeldet) {
            _log.Schreiben(fehler is null ? "config.json geladen" : fehler + (_konfig is null ? "" : " - letzte gueltige Konfiguration bleibt aktiv"));
            _konfigFehlerGemeldet = fehler;
        }
        return fehler;
    }

    /// <summary>Der Wunsch aus der benutzer.json, die der unprivilegierte Benutzer schreiben darf.</summary>
    private static bool? BenutzerWunsch() {
        try {
            // Null means no wish. This covers a missing file, unreadable or invalid JSON, and a
            // missing or non-boolean tunnelAn.
            if (!File.Exists(Pfade.Benutzer)) return null;
            using var dok = JsonDocument.Parse(File.ReadAllText(Pfade.Benutzer));
            return dok.RootElement.TryGetProperty("tunnelAn", out var v)
                && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
        } catch { return null; }
    }

    private void StatusSchreiben(StatusDatei s) {
        // The field is set before the file write, so the tray sees the new status even if the
        // write fails.
        _status = s;
        try {
            Pfade.AtomarSchreiben(Pfade.Status, JsonSerializer.Serialize(s, Konfiguration.JsonOptionen));
        } catch (Exception e) {
            _log.Schreiben("status.json nicht geschrieben: " + e.Message);
        }
    }
}
