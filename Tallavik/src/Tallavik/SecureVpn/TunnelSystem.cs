using Tallavik.SecureVpn.Core;

using System.ServiceProcess;
using Tunnel.Driver;
using Adapter = Tunnel.Driver.Adapter;
using TimeoutException = System.TimeoutException;

namespace Tallavik.SecureVpn;

/// <summary>
/// Die Windows-Bindung des Tunnelbetreibers: WireGuard als Dienst. Der Dienst wird genau einmal angelegt und dann nur
/// noch gestartet und gestoppt (Start bei Bedarf).
/// </summary>
internal sealed class TunnelSystem(Protokoll log) : ITunnelSystem {

    public static string Dienstname(string tunnel) => Pfade.TunnelPrefix + tunnel;

    /// <summary>Richtet einen Tunnel ein (idempotent): ab hier genau einmal, der Dienst wird danach nur noch gestartet und gestoppt.</summary>
    public TunnelIst Einrichten(TunnelKonfig t) {
        var datei = Pfade.TunnelDatei(t.Name);
        if (!File.Exists(datei)) return TunnelIst.Fehlt($"Tunnel-Datei fehlt ({t.Name}). Import noetig.");

        var vorhanden = Bildpfad(t.Name);
        var aufruf = DienstAufruf(datei);
        // A service whose ImagePath does not mention this program's exe belongs to another
        // program. It is left untouched and reported as a blocking error.
        if (vorhanden is not null && !vorhanden.Contains(Path.GetFileName(Pfade.Exe), StringComparison.OrdinalIgnoreCase)) {
            // Fremddienst ist ein blockierter Fehler mit Bedienerhilfe, nie eigenmaechtig entfernen
            return TunnelIst.Fehlt($"Dienst {Dienstname(t.Name)} gehoert einem anderen Programm ({vorhanden}). Offiziellen WireGuard-Client entfernen.");
        }

        // Port and DNS are adjusted before the service is created or rebuilt, so the first start
        // already uses the new data.
        if (t.EndpunktPort is { } port) PortAnpassen(t.Name, datei, port);
        // NRPT-Modus: die DNS-Zeile der Tunnel-Datei passend zur NRPT-Einstellung halten
        var nrpt = t.Nrpt is { Namespace.Count: > 0, Server.Count: > 0 };
        DnsAnpassen(t.Name, datei, nrpt);

        if (vorhanden is null) {
            DienstAnlegen(t.Name, aufruf);
            log.Schreiben($"{t.Name}: Tunneldienst angelegt");
        }
        else if (!string.Equals(vorhanden, aufruf, StringComparison.OrdinalIgnoreCase)) {
            // Programmpfad geaendert: einmalige Nachpflege
            if (Zustand(t.Name).Laeuft)
                StoppenAsync(t.Name, default).GetAwaiter().GetResult();
            DienstEntfernen(t.Name);
            DienstAnlegen(t.Name, aufruf);
            log.Schreiben($"{t.Name}: Tunneldienst neu angelegt (Pfad geaendert)");
        }
        // The state is read again, because the adjustment steps above may have stopped the
        // service.
        return Zustand(t.Name);
    }

    /// <summary>
    /// Der Zielport aus der config.json gehoert in den verschluesselten Tunnel-Datenstand (Eintrag im Endpunkt). Aendert sich der Port, wird die Datei angepasst.
    /// Ein neuer Port braucht anschliessend einen neuen Tunneldienst-Start.
    /// </summary>
    private void PortAnpassen(string name, string datei, int port) {
        var text = Dpapi.Entschluesseln(File.ReadAllBytes(datei), name);
        // The file is rewritten only when an endpoint exists and its port differs; without an
        // Endpoint line nothing changes.
        if (WgKonfig.Endpunkt(text) is { Item2: var alt } && alt != port) {
            File.WriteAllBytes(datei, Dpapi.Verschluesseln(WgKonfig.EndpunktPortSetzen(text, port), name));
            log.Schreiben($"{name}: Endpunkt-Port {alt} -> {port} (config.json)");
            // Only stopped here, not restarted. Starting again is left to the caller.
            if (Zustand(name).Laeuft) StoppenAsync(name, default).GetAwaiter().GetResult(); // neuer Port braucht neuen Start
        }
    }

    /// <summary>Passt die DNS-Zeile der Tunnel-Datei an den NRPT-Modus an.</summary>
    private void DnsAnpassen(string name, string datei, bool nrpt) {
        var text = Dpapi.Entschluesseln(File.ReadAllBytes(datei), name);
        var neu = WgKonfig.DnsFuerNrpt(text, nrpt);
        // Comparing the text skips the write and the restart when nothing changed, which would
        // otherwise happen on every pass.
        if (neu == text) return;
        File.WriteAllBytes(datei, Dpapi.Verschluesseln(neu, name));
        log.Schreiben(WgKonfig.DnsServer(neu).Count == 0
            ? $"{name}: DNS im Tunnel abgeschaltet (NRPT aktiv, interne Namen an die DCs, Rest an den DNS vor Ort)"
            : $"{name}: DNS im Tunnel wieder an ({string.Join(",", WgKonfig.DnsServer(neu))})");
        if (Zustand(name).Laeuft) StoppenAsync(name, default).GetAwaiter().GetResult(); // die geaenderte DNS-Zeile braucht einen neuen Start
    }

    // ----- Zustand --------------------------------------------------------------

    /// <summary>Der Zustand des Tunneldienstes in der Vokabel des Steuerdienstes: Dienst vorhanden, laufend, Handshake und Zaehler des Peers.</summary>
    public TunnelIst Zustand(string name) {
        var bild = Bildpfad(name);
        // The message tells apart a missing service from a missing tunnel file, so the caller
        // knows whether an import is needed.
        if (bild is null) return TunnelIst.Fehlt(File.Exists(Pfade.TunnelDatei(name)) ? "Tunneldienst fehlt" : "Tunnel-Datei fehlt");

        using var sc = new ServiceController(Dienstname(name));
        // StartPending already counts as running; any other status is reported as present but not
        // running.
        if (sc.Status is not (ServiceControllerStatus.StartPending or ServiceControllerStatus.Running)) return new TunnelIst(true, false, null, null, null, 0, 0);

        try {
            // der erste Peer des Adapters; ohne Peer gibt es keinen Handshake
            var peer = new Adapter(name).GetConfiguration().Peers.FirstOrDefault();
            if (peer is null) return new TunnelIst(true, true, null, null, null, 0, 0);

            // noch kein Handshake: LastHandshake steht auf DateTime.MinValue oder vor dem Jahr 2000
            int? handshakeAlter = peer.LastHandshake is { } hs && hs != DateTime.MinValue && hs.Year >= 2000
                ? (int)Math.Max(0, (DateTime.UtcNow - hs).TotalSeconds) : null;
            return new TunnelIst(true, true, handshakeAlter, peer.Endpoint?.Address, peer.Endpoint?.ToString(), peer.RxBytes, peer.TxBytes);
        } catch {
            return new TunnelIst(true, true, null, null, null, 0, 0);
        }
    }

    // ----- Starten und Stoppen --------------------------------------------------

    public async Task StartenAsync(string name, CancellationToken ct) {
        using var sc = new ServiceController(Dienstname(name));
        if (sc.Status != ServiceControllerStatus.Running) sc.Start();
        await WartenAsync(sc, ServiceControllerStatus.Running, ct);
    }

    public async Task StoppenAsync(string name, CancellationToken ct) {
        using var sc = new ServiceController(Dienstname(name));
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        // A service that is already stopping is not told to stop again; the code only waits for
        // it.
        if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
        await WartenAsync(sc, ServiceControllerStatus.Stopped, ct);
    }

    /// <summary>
    /// Wartet bis zu 30 Sekunden auf den Zielzustand des Dienstes und fragt dazu jede halbe Sekunde nach.
    /// </summary>
    private static async Task WartenAsync(ServiceController sc, ServiceControllerStatus ziel, CancellationToken ct) {
        const int sekunden = 30;
        // 60 polls, 500 ms apart, come to about 30 seconds. The cancellation token ends the wait
        // early by throwing.
        for (var i = 0; i < sekunden * 2; i++) {
            sc.Refresh();
            if (sc.Status == ziel) return;
            await Task.Delay(500, ct);
        }
        throw new TimeoutException($"{sc.ServiceName} erreicht {ziel} nicht (steht auf {sc.Status})");
    }

    // ----- WireGuard-Erkennung --------------------------------------------------

    /// <summary>Leitet die Tunnel-Datei den gesamten Verkehr ueber den Tunnel (Vollumleitung)?</summary>
    public bool Volltunnel(string name) {
        var datei = Pfade.TunnelDatei(name);
        try {
            return File.Exists(datei) && WgKonfig.HatVollenTunnel(Dpapi.Entschluesseln(File.ReadAllBytes(datei), name));
        } catch { return false; }
    }

    /// <summary>
    /// Der Endpunkt-Host des Tunnels. Die verschluesselte Tunnel-Datei nur neu lesen, wenn sie sich geaendert
    /// hat - sonst hier teuer auf DPAPI treffen
    /// </summary>
    public string? EndpunktHost(string name) {
        var datei = Pfade.TunnelDatei(name);
        if (!File.Exists(datei)) return null;
        var stand = File.GetLastWriteTimeUtc(datei);
        // The cache key is the last write time, so any rewrite, including the port or DNS
        // adjustment, forces a new decrypt.
        if (_hostCache.TryGetValue(name, out var gemerkt) && gemerkt.stand == stand) return gemerkt.host;
        string? host = null;
        try { host = WgKonfig.Endpunkt(Dpapi.Entschluesseln(File.ReadAllBytes(datei), name))?.Item1; }
        catch (Exception e) { log.Schreiben($"{name}: Tunnel-Datei nicht lesbar: {e.Message}"); }
        // A failed read is cached as null too, so an unreadable file is not decrypted again and
        // logged on every call until it changes.
        _hostCache[name] = (stand, host);
        return host;
    }
    private readonly Dictionary<string, (DateTime stand, string? host)> _hostCache = new(StringComparer.OrdinalIgnoreCase);

    // ----- Konfigurationseingang ------------------------------------------------

    /// <summary>
    /// Nimmt die im Eingang abgelegten .conf-Dateien auf, prueft sie und macht daraus die verschluesselten
    /// Tunnel-Dateien. Die Rohdatei wird danach immer geloescht.
    /// </summary>
    public List<string> EingangVerarbeiten() {
        var importiert = new List<string>();
        foreach (var datei in Directory.GetFiles(Pfade.Eingang, "*.conf")) {
            var name = Path.GetFileNameWithoutExtension(datei);
            try {
                // The name is validated before it is used to build the path of the tunnel file.
                if (!TunnelKonfig.NameGueltig(name)) throw new InvalidDataException("ungueltiger Name");
                var text = WgKonfig.Bereinigen(File.ReadAllText(datei));
                // Meldungen "mehr als ..." sind kein Ablehngrund
                var fehler = WgKonfig.Pruefen(text).Where(x => !x.StartsWith("mehr als")).ToList();
                if (fehler.Count > 0) throw new InvalidDataException(string.Join("; ", fehler));
                // An existing tunnel file with the same name is overwritten. The name is also
                // passed to the encryption call, so the file must be decrypted under the same
                // name.
                File.WriteAllBytes(Pfade.TunnelDatei(name), Dpapi.Verschluesseln(text, name));
                importiert.Add(name);
                log.Schreiben($"{name}: Tunnel-Datei importiert und verschluesselt" + (WgKonfig.HatVollenTunnel(text) ? " (Vollumleitung 0.0.0.0/0)" : ""));
                // ein laufender Tunnel wird gestoppt, der neue Stand braucht einen neuen Start
                if (Bildpfad(name) is not null && Zustand(name).Laeuft) StoppenAsync(name, default).GetAwaiter().GetResult();
            } catch (Exception e) {
                log.Schreiben($"{name}: Import ABGELEHNT: {e.Message}");
            } finally {
                // die Rohdatei wird nicht stehen gelassen
                try { File.Delete(datei); } catch { }
            }
        }
        return importiert;
    }

    // ----- Dienste anlegen und entfernen ----------------------------------------

    /// <summary>
    /// Der Dienstaufruf des Tunneldienstes: das eigene Programm mit /tunnel und der Tunnel-Datei.
    /// </summary>
    public static string DienstAufruf(string konfDatei) => $"\"{Pfade.Exe}\" /tunnel \"{konfDatei}\"";

    public static string? Bildpfad(string tunnel) {
        // The ImagePath in the registry is read directly; a null result means there is no service
        // with this name.
        using var schluessel = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + Dienstname(tunnel));
        return schluessel?.GetValue("ImagePath") as string;
    }

    /// <summary>Die Namen der TALLAVIK-Tunnel: WireGuard-Tunneldienste, deren Aufruf auf TALLAVIK.SecureVPN zeigt.</summary>
    public static IEnumerable<string> EigeneTunnel() => ServiceController.GetServices()
        .Select(s => s.ServiceName)
        .Where(n => n.StartsWith(Pfade.TunnelPrefix, StringComparison.OrdinalIgnoreCase))
        .Select(n => n[Pfade.TunnelPrefix.Length..])
        .Where(t => Bildpfad(t)?.Contains("TALLAVIK.SecureVPN", StringComparison.OrdinalIgnoreCase) == true)
        .ToList();

    private static void DienstAnlegen(string name, string aufruf) {
        // der Tunnel wird vom TALLAVIK-Dienst gestartet und gestoppt (Start bei Bedarf)
        DienstSteuerung.Anlegen(Dienstname(name),
            "TALLAVIK Secure VPN Tunnel: " + name,
            "Tunnel von TALLAVIK Secure VPN (nutzt WireGuard). Wird vom Dienst TALLAVIK Secure VPN gestartet und gestoppt.",
            aufruf,
            Tunnel.Win32.ServiceStartType.Demand,
            "Nsi\0TcpIp\0",
            true);
    }

    public static void DienstEntfernen(string name) => DienstSteuerung.Entfernen(Dienstname(name));
}
