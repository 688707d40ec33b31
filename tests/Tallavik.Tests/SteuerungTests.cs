using System.Net;
using Tallavik.Lizenz;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class SteuerungTests : IDisposable
{
    /// <summary>Ein Tunnel, der nur seinen Zustand hält; der Handshake ändert sich nicht von selbst.</summary>
    sealed class TunnelDouble : ITunnelSystem
    {
        public bool Laeuft, Voll;
        public int? Handshake;
        public int Starts, Stopps;

        public TunnelIst Einrichten(TunnelKonfig t) => Zustand(t.Name);
        public TunnelIst Zustand(string name) => new(true, Laeuft, Handshake, null, null, 0, 0);
        public Task StartenAsync(string name, CancellationToken ct) { Laeuft = true; Starts++; return Task.CompletedTask; }
        public Task StoppenAsync(string name, CancellationToken ct) { Laeuft = false; Stopps++; return Task.CompletedTask; }
        public string? EndpunktHost(string name) => null;
        public bool Volltunnel(string name) => Voll;
    }

    /// <summary>Netz, Internet, Uhr und der Rest der Umgebung; die Lizenz erlaubt.</summary>
    internal sealed class Umgebung : INetzSystem, INrpt, ILeuchtturmPruefer, IInternetPruefer, IDnsAufloeser, IMelder, ILizenz
    {
        public string DnsSuffix = "home";
        public InternetZustand Internet = InternetZustand.Frei;
        public DateTime Jetzt = new(2025, 3, 3, 9, 0, 0);

        /// <summary>
        /// DnsSuffix decides the location: "home" means away, "firma.de" matches the office rule.
        /// </summary>
        public NetzBild Erfassen() => new([new Adapter("eth0", [new Ipv4Adresse(IPAddress.Parse("192.168.5.20"), 24)],
            DnsSuffix, IPAddress.Parse("192.168.5.1"), null, null)]);
        public Task<bool> PruefzielAsync(string host, int port, CancellationToken ct) => Task.FromResult(false);
        public void Setzen(string tunnel, NrptKonfig konf) { }
        public void Entfernen(string tunnel) { }
        public Task<LeuchtturmAntwort> PruefenAsync(Leuchtturm l, CancellationToken ct) =>
            Task.FromResult(new LeuchtturmAntwort(LeuchtturmStand.Passt, "passt"));
        public Task<InternetErgebnis> PruefenAsync(CancellationToken ct) => Task.FromResult(new InternetErgebnis(Internet));
        public Task<IReadOnlyList<IPAddress>> AAsync(string name, IEnumerable<string> server, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([]);
        public Task MeldenAsync(string ereignis, string text) => Task.CompletedTask;
        /// <summary>
        /// The license always allows, so no test is limited by it.
        /// </summary>
        public LizenzUrteil Urteil() => new(true, "Lizenz gültig");
        public DateTimeOffset? TestBis => null;
    }

    readonly TunnelDouble _tunnel = new();
    readonly Umgebung _u = new();
    readonly string _log = Path.GetTempFileName();
    readonly Steuerung _s;

    /// <summary>
    /// The delay returns at once and the clock is Umgebung.Jetzt, so time advances only when a test
    /// moves it.
    /// </summary>
    public SteuerungTests() => _s = new Steuerung(new SteuerAbhaengigkeiten(_tunnel, _u, _u, _u, _ => _u, _u, _u,
        new Protokoll(_log), () => _u.Jetzt, (_, _) => Task.CompletedTask, _u));

    public void Dispose() => File.Delete(_log);

    static Konfiguration Konfig(Modus modus, bool darfSchalten = true) => new()
    {
        Modus = modus,
        Tunnel = { new TunnelKonfig { Name = "buero" } },
        Buero = { Regeln = { new BueroRegel { Name = "HQ", Alle = { new Bedingung { DnsSuffix = ["firma.de"] } } } } },
        Benutzer = { DarfSchalten = darfSchalten },
    };

    [Theory]
    [InlineData(InternetZustand.Frei, true, null)]
    [InlineData(InternetZustand.KeinInternet, true, "warte auf Internet")]
    [InlineData(InternetZustand.Anmeldeseite, false, "warte auf Anmeldung im WLAN")]
    public async Task StartetUnterwegsNurMitFreiemInternet(InternetZustand internet, bool voll, string? hinweis)
    {
        (_u.Internet, _tunnel.Voll) = (internet, voll);

        // A null wish means the user expressed none.
        var s = await _s.DurchlaufAsync(Konfig(Modus.Auto), null, default);

        Assert.Equal("unterwegs", s.Ort);
        Assert.Equal(hinweis, s.Tunnel[0].Hinweis);
        Assert.Equal(hinweis is null, _tunnel.Laeuft);
        // Ein Volltunnel ohne freies Internet startet gar nicht, ein geteilter wird wieder gestoppt.
        Assert.Equal(voll && hinweis != null ? 0 : 1, _tunnel.Starts);
        // Eilig is set while the tunnel waits for internet.
        Assert.Equal(hinweis != null, s.Eilig);
    }

    [Fact]
    public async Task StopptImBueroImAutomatikModus()
    {
        (_u.DnsSuffix, _tunnel.Laeuft, _tunnel.Handshake) = ("firma.de", true, 5);

        var s = await _s.DurchlaufAsync(Konfig(Modus.Auto), true, default);

        Assert.False(_tunnel.Laeuft);
        Assert.Equal(("aus", "aus", "Im Büro – kein VPN nötig"), (s.Tunnel[0].Soll, s.Tunnel[0].Ist, s.Anzeige));
        Assert.Equal(TrayZustand.Buero, Berechtigung.ZustandAus(s));
    }

    [Fact]
    public async Task NeustartNachAltemHandshakeMitSperre()
    {
        (_tunnel.Laeuft, _tunnel.Handshake) = (true, 1000);
        var k = Konfig(Modus.Standard);

        await _s.DurchlaufAsync(k, null, default);
        Assert.Equal((1, 1), (_tunnel.Stopps, _tunnel.Starts));

        // Restart at 09:00 sets a lock until 09:10; at 09:05 there is no new start.
        _u.Jetzt = _u.Jetzt.AddMinutes(5);
        var s = await _s.DurchlaufAsync(k, null, default);
        Assert.Equal(1, _tunnel.Starts);
        Assert.Contains("Sperre bis 09:10", s.Tunnel[0].Hinweis);

        // At 09:11 the lock has expired and the stale tunnel is restarted.
        _u.Jetzt = _u.Jetzt.AddMinutes(6);
        await _s.DurchlaufAsync(k, null, default);
        Assert.Equal(2, _tunnel.Starts);
    }

    [Theory]
    [InlineData(true, false, false)]
    [InlineData(true, null, true)]
    [InlineData(false, false, true)]
    public async Task BenutzerWunschImStandardModus(bool darfSchalten, bool? wunsch, bool laeuft)
    {
        (_tunnel.Laeuft, _tunnel.Handshake) = (true, 5);

        var s = await _s.DurchlaufAsync(Konfig(Modus.Standard, darfSchalten), wunsch, default);

        Assert.Equal(laeuft, _tunnel.Laeuft);
        Assert.Equal(laeuft ? "an" : "aus", s.BenutzerWunsch);
    }
}
