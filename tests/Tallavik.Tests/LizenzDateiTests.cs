using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class LizenzDateiTests
{
    [Fact]
    public void Lesen()
    {
        // Key names ignore case, comments and a trailing comma pass, the key is trimmed and the
        // date means midnight UTC.
        var d = LizenzDatei.Lesen("""
            {
              // vom Support
              "Format": "tallavik-lizenz/1", "produkt": "SecureVPN", "schluessel": " ABCD-1234-EFGH ",
              "firma": "Muster GmbH", "geraete": 5, "gueltigBis": "2026-01-31",
            }
            """);
        Assert.Equal(new LizenzDatei("ABCD-1234-EFGH", "Muster GmbH", 5, new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero)), d);
    }

    [Theory]
    [InlineData("""{ "format": """, "keine Lizenzdatei.")]
    [InlineData("""[ 1 ]""", "keine Lizenzdatei.")]
    [InlineData("""{ "format": "tallavik-lizenz/2", "produkt": "securevpn", "schluessel": "ABCD-1234" }""", "von TALLAVIK")]
    [InlineData("""{ "format": "tallavik-lizenz/1", "produkt": "backup", "schluessel": "ABCD-1234" }""", "anderes Programm")]
    [InlineData("""{ "format": "tallavik-lizenz/1", "produkt": "securevpn", "schluessel": "ABCD 1234" }""", "keinen gültigen Schlüssel")]
    public void LesenLehntAb(string text, string grund) =>
        Assert.Contains(grund, Assert.Throws<KonfigurationsFehler>(() => LizenzDatei.Lesen(text)).Message);

    [Fact]
    public void InKonfigSetzen()
    {
        var json = LizenzDatei.InKonfigSetzen("""
            { "kunde": "Muster", "Lizenz": { "server": "https://127.0.0.1:8443/", "KundenSchluessel": "alt" }, }
            """, "NEU-12345");

        var k = Konfiguration.Laden(json);
        Assert.Equal(("Muster", "https://127.0.0.1:8443/", "NEU-12345"), (k.Kunde, k.Lizenz.Server, k.Lizenz.Kundenschluessel));
        // The existing "Lizenz" entry is updated in place instead of a second one being added.
        Assert.DoesNotContain("\"lizenz\"", json);
        // The result is validated, so an invalid configuration is refused.
        Assert.Throws<KonfigurationsFehler>(() => LizenzDatei.InKonfigSetzen("""{ "pruefIntervallSek": 1 }""", "NEU-12345"));
    }
}
