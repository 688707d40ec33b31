using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class UmstiegTests
{
    /// <summary>"a*,b": Tunnel a läuft, b nicht.</summary>
    static List<WgTunnel> Bestand(string liste) => liste.Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(t => new WgTunnel(t.TrimEnd('*'), t.EndsWith('*'))).ToList();

    [Theory]
    [InlineData("buero*", null, null, "buero", "buero", true)]
    [InlineData("buero,Home*", "BUERO", null, "buero", "buero", false)]
    [InlineData("buero,home*", null, null, "home", "home", true)]
    [InlineData("alt tunnel", null, "vpn", "alt tunnel", "vpn", false)]
    public void Planen(string bestand, string? wunsch, string? vorhanden, string quelle, string ziel, bool an)
    {
        // The config gets exactly one tunnel, whose name the plan must use as its target.
        var k = vorhanden is null ? null : new Konfiguration { Tunnel = { new TunnelKonfig { Name = vorhanden } } };

        var p = Umstieg.Planen(Bestand(bestand), wunsch, k);

        Assert.Equal((quelle, ziel), (p.Quelle, p.Ziel));
        // Nur ohne config.json entsteht eine neue: Standard, Schalten erlaubt, Startzustand wie bisher.
        if (k is null)
        {
            // The new config starts "an" only when the tunnel ran before.
            Assert.Equal((Modus.Standard, true, an ? "an" : "aus", ziel),
                (p.NeueKonfig!.Modus, p.NeueKonfig.Benutzer.DarfSchalten, p.NeueKonfig.Benutzer.StartZustand, p.NeueKonfig.Tunnel[0].Name));
            Assert.Empty(p.NeueKonfig.Pruefen());
        }
        else Assert.Null(p.NeueKonfig);
    }

    [Theory]
    [InlineData("", null, "Kein Tunnel")]
    [InlineData("buero", "home", "'home' nicht gefunden")]
    [InlineData("buero,home", null, "Mehrere Tunnel")]
    [InlineData("buero*,home*", null, "Mehrere Tunnel")]
    [InlineData("alt tunnel", null, "ungültig")]
    public void PlanenLehntAb(string bestand, string? wunsch, string grund) =>
        Assert.Contains(grund, Assert.Throws<InvalidOperationException>(() => Umstieg.Planen(Bestand(bestand), wunsch, null)).Message);
}
