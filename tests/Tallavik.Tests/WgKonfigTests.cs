using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class WgKonfigTests
{
    const string Conf = """
        [Interface]
        PrivateKey = yAnz5TF+lXXJte14tji3zlMNq+hd2rYUIgJBgB3fBmk=
        Address = 10.8.0.2/32
        ListenPort = 51820
        DNS = 10.1.0.10, 10.1.0.11
        [Peer]
        PublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=
        AllowedIPs = 10.1.0.0/16
        Endpoint = [fd00::1]:51820 # Büro

        """;

    /// <summary>
    /// Replacing "-" with itself leaves Conf unchanged, so the untouched sample must yield no
    /// problem.
    /// </summary>
    [Theory]
    [InlineData("-", "-", null)]
    [InlineData("[Peer]", "", "[Peer] fehlt")]
    [InlineData("= yAnz5", "= ", "PrivateKey fehlt oder ungueltig")]
    [InlineData("Address", "#Address", "Address fehlt")]
    [InlineData("AllowedIPs", "[Peer]\nAllowedIPs", "mehr als ein [Peer]")]
    public void Pruefen(string alt, string neu, string? problem)
    {
        var probleme = WgKonfig.Pruefen(Conf.Replace(alt, neu));
        if (problem is null) Assert.Empty(probleme);
        else Assert.StartsWith(problem, Assert.Single(probleme));
    }

    [Fact]
    public void Aufbereiten()
    {
        // The endpoint "[fd00::1]:51820 # Büro" comes back without brackets or comment, and with
        // port 443.
        var text = WgKonfig.EndpunktPortSetzen(WgKonfig.Bereinigen(Conf), 443);
        Assert.DoesNotContain("ListenPort", text);
        Assert.Equal(("fd00::1", 443), WgKonfig.Endpunkt(text));
        Assert.False(WgKonfig.HatVollenTunnel(text));

        // Bei NRPT wird die DNS-Zeile ausgeklammert und danach wieder hergestellt.
        var aus = WgKonfig.DnsFuerNrpt(text, nrpt: true);
        Assert.Empty(WgKonfig.DnsServer(aus));
        Assert.Equal(["10.1.0.10", "10.1.0.11"], WgKonfig.DnsServer(WgKonfig.DnsFuerNrpt(aus, nrpt: false)));
        var voll = text.Replace("10.1.0.0/16", "10.1.0.0/16, 0.0.0.0/0");
        Assert.Equal(voll, WgKonfig.DnsFuerNrpt(voll, nrpt: true));
    }
}
