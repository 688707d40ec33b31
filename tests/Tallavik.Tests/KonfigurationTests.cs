using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class KonfigurationTests
{
    [Fact]
    public void LadenUndZurueckschreiben()
    {
        // Comments and a trailing comma must be accepted.
        var k = Konfiguration.Laden("""
            {
              // verteilt per NetLock
              "kunde": "Muster GmbH",
              "modus": "auto",
              "tunnel": [ { "name": "buero", "endpunktPort": 51820, "waechter": { "handshakeMaxSek": 200 } } ],
              "buero": { "regeln": [ { "name": "HQ", "alle": [ { "dnsSuffix": [ "firma.de" ] } ] } ] },
              "lizenz": { "kundenschluessel": "ABCDEFGH12" },
              "laufwerkeWiederherstellen": true,
            }
            """);
        Assert.Equal(Modus.Auto, k.Modus);
        Assert.Equal(51820, k.Tunnel[0].EndpunktPort);
        Assert.Equal(200, k.Tunnel[0].Waechter.HandshakeMaxSek);
        // Absent from the file, so this is the default.
        Assert.Equal(10, k.Tunnel[0].Waechter.NeustartSperreMin);
        Assert.Equal("ABCDEFGH12", k.Lizenz.Kundenschluessel);

        var json = k.AlsJson();
        // The mode is written back as a lowercase string.
        Assert.Contains("\"modus\": \"auto\"", json);
        Assert.Contains("\"kunde\": \"Muster GmbH\"", json);
        var wieder = Konfiguration.Laden(json);
        Assert.Equal("firma.de", wieder.Buero.Regeln[0].Alle[0].DnsSuffix![0]);
        Assert.True(wieder.LaufwerkeWiederherstellen);
    }

    /// <summary>
    /// Each number or name here is refused; auto mode without a Büro rule is refused; broken JSON
    /// also comes as KonfigurationsFehler.
    /// </summary>
    [Theory]
    [InlineData("""{ "pruefIntervallSek": 10 }""", "pruefIntervallSek")]
    [InlineData("""{ "tunnel": [ { "name": "mit leerzeichen" } ] }""", "Tunnelname")]
    [InlineData("""{ "tunnel": [ { "name": "t", "waechter": { "handshakeMaxSek": 100 } } ] }""", "handshakeMaxSek")]
    [InlineData("""{ "tunnel": [ { "name": "t", "waechter": { "neustartSperreMin": 0 } } ] }""", "neustartSperreMin")]
    [InlineData("""{ "tunnel": [ { "name": "t", "endpunktPort": 70000 } ] }""", "endpunktPort")]
    [InlineData("""{ "modus": "auto" }""", "Büro-Regel")]
    [InlineData("""{ "kunde": """, "JSON")]
    public void UngueltigeDateiWirdAbgelehnt(string json, string grund)
    {
        var f = Assert.Throws<KonfigurationsFehler>(() => Konfiguration.Laden(json));
        Assert.Contains(grund, f.Message);
    }
}
