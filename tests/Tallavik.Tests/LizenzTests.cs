using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Tallavik.Lizenz;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

/// <summary>Spielt den Lizenzserver: merkt sich jede Anfrage und antwortet, was der Test vorgibt.</summary>
sealed class TestServer(Func<string, JsonElement, HttpResponseMessage> antwort) : HttpMessageHandler
{
    public readonly List<(string Pfad, JsonElement Rumpf)> Anfragen = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // Clone detaches the element from its document so it stays readable later.
        var rumpf = JsonDocument.Parse(await r.Content!.ReadAsStringAsync(ct)).RootElement.Clone();
        Anfragen.Add((r.RequestUri!.AbsolutePath, rumpf));
        return antwort(r.RequestUri.AbsolutePath, rumpf);
    }
}

/// <summary>
/// Hinter der Lizenzprüfung: der Test signiert mit einem eigenen Schlüssel und gibt Lizenzierung
/// nur dessen öffentlichen Teil.
/// </summary>
public sealed class LizenzTests : IDisposable
{
    static readonly ECDsa Privat = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Not in Oeffentlich, so anything it signs must fail the check.
    /// </summary>
    static readonly ECDsa Fremd = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly Dictionary<string, string> Oeffentlich = new() { ["test-1"] = Privat.ExportSubjectPublicKeyInfoPem() };
    static readonly DateTimeOffset T0 = new(2027, 1, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Valid until 10.01.2028, T0 plus 365 days.
    /// </summary>
    static readonly LizenzDaten Basis = new(1, Lizenzierung.Produkt, "Muster GmbH", "g", LizenzDaten.Gueltig, "",
        T0.AddDays(365), T0, 14, 60, "n");

    readonly string _ordner = Directory.CreateTempSubdirectory("tallavik-lizenz").FullName;
    DateTimeOffset _jetzt = T0;

    public void Dispose() => Directory.Delete(_ordner, true);

    /// <summary>
    /// The clock is _jetzt, so tests move time by setting the field.
    /// </summary>
    Lizenzierung Neu(HttpMessageHandler server) => new(new HttpClient(server), Path.Combine(_ordner, "lizenz.json"),
        "maschine-1", new Protokoll(Path.Combine(_ordner, "log.txt")), () => _jetzt, Oeffentlich);

    static Konfiguration K(string schluessel = "", string server = "http://127.0.0.1:9/")
        => new() { Lizenz = { Server = server, Kundenschluessel = schluessel } };

    /// <summary>
    /// Die Serverantwort auf Anfrage a: "gut" gilt, "absage" ist signiert ungültig, "andere" gehört
    /// zu einer anderen Anfrage, "signatur" trägt einen fremden Schlüssel, "http" ist HTTP 503,
    /// "netz" erreicht den Server nicht.
    /// </summary>
    TestServer Server(string fall) => new((pfad, a) =>
    {
        if (fall == "netz") throw new HttpRequestException("keine Verbindung");
        if (fall == "http") return new(HttpStatusCode.ServiceUnavailable);
        // Only /v1/test issues a trial; its answer carries the trial key.
        var test = pfad == "/v1/test";
        var d = Basis with
        {
            GeraeteId = a.GetProperty("geraeteId").GetString()!, ServerZeit = _jetzt, GueltigBis = _jetzt.AddDays(30),
            Nonce = fall == "andere" ? "alt" : a.GetProperty("nonce").GetString()!, Art = test ? Arten.Test : null,
            Status = fall == "absage" ? LizenzDaten.Ungueltig : LizenzDaten.Gueltig, Grund = "schon genutzt",
        };
        var s = Signatur.Signieren(d, fall == "signatur" ? Fremd : Privat, "test-1");
        return new(HttpStatusCode.OK) { Content = test ? JsonContent.Create(new TestAntwort("TEST-123", s)) : JsonContent.Create(s) };
    });

    [Fact]
    public async Task TestzeitraumWirdErteiltUndGenutzt()
    {
        var server = Server("gut");
        var l = Neu(server);
        // Without a customer key the first check asks for a trial.
        await l.PruefenAsync(K(), "pc", default);

        Assert.Equal("TEST-123", Lizenzierung.TestLaden(Path.Combine(_ordner, "testlizenz.json"))!.Schluessel);
        Assert.Equal(T0.AddDays(30), l.TestBis);
        // A fresh instance reads the saved state: T0 plus 30 days is 09.02.2027.
        Assert.Equal("Testzeitraum gültig bis 09.02.2027", Neu(server).Urteil().Text);

        _jetzt = _jetzt.AddHours(2);
        Assert.True(l.Faellig(K()));
        // Later checks go to /v1/pruefen with the trial key as customer key.
        await l.PruefenAsync(K(), "pc", default);
        Assert.Equal("/v1/pruefen", server.Anfragen[^1].Pfad);
        Assert.Equal("TEST-123", server.Anfragen[^1].Rumpf.GetProperty("kundenschluessel").GetString());
    }

    [Theory]
    [InlineData("absage", 360)]
    [InlineData("http", 15)]
    [InlineData("netz", 15)]
    [InlineData("signatur", 15)]
    [InlineData("andere", 15)]
    public async Task TestzeitraumAbgelehnt(string fall, int minuten)
    {
        var l = Neu(Server(fall));
        await l.PruefenAsync(K(), "pc", default);

        Assert.False(File.Exists(Path.Combine(_ordner, "testlizenz.json")));
        Assert.Equal(new LizenzUrteil(false, "Keine Lizenz"), l.Urteil());
        Assert.Equal(TimeSpan.FromMinutes(minuten), l.BisZurNaechsten);
        _jetzt = _jetzt.AddMinutes(minuten);
        Assert.True(l.Faellig(K()));
    }

    /// <summary>
    /// After a good check at T0, a failure five days later still allows but warns and retries in 15
    /// minutes; success sets 60 to 69.
    /// </summary>
    [Theory]
    [InlineData("gut", true, "Lizenz gültig bis", 60)]
    [InlineData("absage", false, "Lizenz gesperrt", 60)]
    [InlineData("netz", true, "Lizenz konnte seit 5 Tagen nicht geprüft werden", 15)]
    [InlineData("http", true, "Lizenz konnte seit 5 Tagen nicht geprüft werden", 15)]
    [InlineData("andere", true, "Lizenz konnte seit 5 Tagen nicht geprüft werden", 15)]
    [InlineData("signatur", true, "Lizenz konnte seit 5 Tagen nicht geprüft werden", 15)]
    public async Task PruefungNachFuenfTagen(string fall, bool erlaubt, string text, int minuten)
    {
        await Neu(Server("gut")).PruefenAsync(K("KUNDE-1"), "pc", default);
        _jetzt = T0.AddDays(5);
        var l = Neu(Server(fall));
        await l.PruefenAsync(K("KUNDE-1"), "pc", default);

        var u = l.Urteil();
        Assert.Equal((erlaubt, minuten == 15), (u.Erlaubt, u.Warnen));
        Assert.StartsWith(text, u.Text);
        Assert.InRange(l.BisZurNaechsten.TotalMinutes, minuten, minuten == 15 ? 15 : 69);
    }

    /// <summary>
    /// 14 days without a check blocks; turning the clock back to T0 plus one day does not undo
    /// that, not even for a fresh instance.
    /// </summary>
    [Fact]
    public async Task OfflineFristUndZurueckgestellteUhr()
    {
        await Neu(Server("gut")).PruefenAsync(K("KUNDE-1"), "pc", default);
        _jetzt = T0.AddDays(14);
        var l = Neu(Server("netz"));
        await l.PruefenAsync(K("KUNDE-1"), "pc", default);
        Assert.Equal(new LizenzUrteil(false, "Lizenz seit 14 Tagen nicht geprüft"), l.Urteil());

        _jetzt = T0.AddDays(1);
        Assert.False(l.Urteil().Erlaubt);
        Assert.False(Neu(Server("netz")).Urteil().Erlaubt);
    }

    [Theory]
    [InlineData("passt", true, false, "Lizenz gültig bis 10.01.2028")]
    [InlineData("fremd", false, false, "Lizenz passt nicht zu diesem Gerät")]
    [InlineData("gesperrt", false, false, "Lizenz gesperrt")]
    [InlineData("abgelaufen", false, false, "Lizenz abgelaufen")]
    [InlineData("test", false, false, "Testzeitraum abgelaufen")]
    [InlineData("frist", false, false, "Lizenz seit 14 Tagen nicht geprüft")]
    [InlineData("warnung", true, true, "Lizenz konnte seit 4 Tagen nicht geprüft werden")]
    [InlineData("grenze", true, true, "Lizenz umfasst 10, gezählt 11")]
    [InlineData("offline", true, false, "Lizenz gültig")]
    public void BewertungInFesterReihenfolge(string fall, bool erlaubt, bool warnen, string text)
    {
        // Jeder Fall trägt auch den Fehler der nächsten Stufe: der erste gewinnt.
        var d = fall switch
        {
            "fremd" => Basis with { GeraeteId = "x", Status = LizenzDaten.Ungueltig },
            "gesperrt" => Basis with { Status = LizenzDaten.Ungueltig, GueltigBis = T0 },
            "abgelaufen" => Basis with { GueltigBis = T0.AddDays(1), ServerZeit = T0.AddDays(-20) },
            "test" => Basis with { GueltigBis = T0.AddDays(1), Art = Arten.Test },
            "frist" => Basis with { ServerZeit = T0.AddDays(-13), NachKulanz = NachKulanz.Eingeschraenkt, Grenze = 10, Zaehlwert = 11 },
            "warnung" => Basis with { ServerZeit = T0.AddDays(-3), Grenze = 10, Zaehlwert = 11 },
            "grenze" => Basis with { Grenze = 10, Zaehlwert = 11 },
            "offline" => Basis with { Offline = true, ServerZeit = T0.AddDays(-100), GueltigBis = null },
            _ => Basis,
        };
        // Judged at T0 plus one day, so a validity ending exactly now counts as expired, "frist"
        // is 14 days unchecked, "warnung" 4; an offline document without an end stays valid after
        // 100 days.
        var u = Bewertung.Bewerten(d, Lizenzierung.Produkt, "g", T0.AddDays(1));
        Assert.Equal((erlaubt, warnen, fall == "frist"), (u.Erlaubt, u.Warnen, u.Eingeschraenkt));
        Assert.StartsWith(text, u.Text);
    }

    [Fact]
    public void UpdatesUndModule()
    {
        var d = Basis with { UpdatesBis = T0, Module = ["vpn"] };
        // UpdatesBis counts inclusive; without it updates are always allowed.
        Assert.True(Bewertung.UpdateErlaubt(d, T0));
        Assert.False(Bewertung.UpdateErlaubt(d, T0.AddSeconds(1)));
        Assert.True(Bewertung.UpdateErlaubt(Basis, DateTimeOffset.MaxValue));
        // Module names are case-sensitive; without a list every module is free unless ohneListe is
        // false.
        Assert.True(Bewertung.ModulFrei(d, "vpn"));
        Assert.False(Bewertung.ModulFrei(d, "VPN"));
        Assert.True(Bewertung.ModulFrei(Basis, "vpn"));
        Assert.False(Bewertung.ModulFrei(Basis, "vpn", ohneListe: false));
    }

    [Fact]
    public void SignaturPruefen()
    {
        var s = Signatur.Signieren(Basis, Privat, "test-1");
        Assert.Equal(Basis, Signatur.Pruefen(s, Oeffentlich));
        // An unknown key id, foreign data or bad Base64 give null rather than an exception.
        Assert.Null(Signatur.Pruefen(s with { Schluessel = "test-2" }, Oeffentlich));
        Assert.Null(Signatur.Pruefen(s with { Daten = Signatur.Signieren(Basis with { Kunde = "X" }, Privat, "test-1").Daten }, Oeffentlich));
        Assert.Null(Signatur.Pruefen(s with { Signatur = "kein Base64" }, Oeffentlich));
        // The device id ignores surrounding spaces and the case of the machine name.
        Assert.Equal(Signatur.GeraeteId("p", "pc-1"), Signatur.GeraeteId("p", " PC-1 "));
        Assert.Matches("^[0-9a-f]{32}$", Signatur.NeueNonce());
    }

    [Fact]
    public void LizenzStandSpeichernUndLaden()
    {
        var datei = Path.Combine(_ordner, "stand.json");
        // A missing or broken file gives an empty state instead of throwing.
        Assert.Null(LizenzStand.Laden(datei).Antwort);
        File.WriteAllText(datei, "{kaputt");
        Assert.Null(LizenzStand.Laden(datei).Antwort);

        var stand = new LizenzStand { Antwort = Signatur.Signieren(Basis, Privat, "test-1"), HoechsteZeit = T0 };
        stand.Speichern(datei);
        var wieder = LizenzStand.Laden(datei);
        Assert.Equal(stand.Antwort, wieder.Antwort);
        // The effective time never goes back behind HoechsteZeit.
        Assert.Equal(T0, wieder.WirksamesJetzt(T0.AddDays(-1)));
        Assert.Equal(T0.AddDays(1), wieder.WirksamesJetzt(T0.AddDays(1)));
    }

    [Theory]
    [InlineData("gut", null)]
    [InlineData("html", "Keine Lizenzdatei")]
    [InlineData("signatur", "Lizenzdatei ungültig (Signatur)")]
    [InlineData("serverantwort", "Lizenzdatei gehört zu einem anderen Gerät oder Produkt")]
    [InlineData("gesperrt", "Lizenzdatei ist nicht gültig")]
    public void OfflineDokumentEinlesen(string fall, string? fehler)
    {
        var doc = Basis with { Offline = true, Nonce = LizenzDaten.OfflineNonce, ServerZeit = T0.AddDays(5) };
        // "serverantwort" is an online answer, not an offline document.
        doc = fall == "serverantwort" ? Basis : fall == "gesperrt" ? doc with { Status = LizenzDaten.Ungueltig } : doc;
        var json = fall == "html" ? "<html>"
            : JsonSerializer.Serialize(Signatur.Signieren(doc, fall == "signatur" ? Fremd : Privat, "test-1"), Json.Optionen);
        var stand = new LizenzStand { HoechsteZeit = T0 };
        var datei = Path.Combine(_ordner, "stand.json");

        Assert.Equal(fehler, new LizenzKlient(new HttpClient(), Oeffentlich).OfflineEinlesen(stand, json, Lizenzierung.Produkt, "g", datei));
        Assert.Equal(fehler is null, File.Exists(datei));
        // Only an accepted document is written and advances HoechsteZeit to its server time, T0
        // plus 5 days.
        Assert.Equal(fehler is null ? T0.AddDays(5) : T0, stand.HoechsteZeit);
    }

    [Fact]
    public void DomaenenWerteLesenUndSchreiben()
    {
        // Values are trimmed; a blank key and a null offline part give nothing.
        Assert.Equal(new[] { "schluessel=K-1", "offline={}" }, DomaenenWerte.Formatieren(" K-1 ", "{} "));
        Assert.Empty(DomaenenWerte.Formatieren(" ", null));
        // The last schluessel wins, after trimming; null and unknown lines are skipped.
        Assert.Equal(new DomaenenEintrag("K-2", null, "q"), DomaenenWerte.Lesen(["schluessel=K-1", "x=y", null, "schluessel= K-2"], "q"));
        Assert.Null(DomaenenWerte.Lesen(["schluessel=", "fremd"], "q"));

        var pfad = Path.Combine(_ordner, "sub", "werte.txt");
        // DateiSchreiben creates the missing folder "sub".
        Assert.Null(DomaenenWerte.DateiLesen(pfad, "datei"));
        DomaenenWerte.DateiSchreiben(pfad, "K-3", """{"v":1}""");
        Assert.Equal(new DomaenenEintrag("K-3", """{"v":1}""", "datei"), DomaenenWerte.DateiLesen(pfad, "datei"));

        Assert.Equal("CN=securevpn,CN=TALLAVIK,CN=System,DC=firma,DC=de", DomaenenWerte.ScpDn("securevpn", "DC=firma,DC=de"));
        // Names with spaces are refused, as is a 41-character id.
        Assert.Throws<ArgumentException>(() => DomaenenWerte.ScpDn("Secure VPN", "DC=firma,DC=de"));
        Assert.False(DomaenenWerte.KennungGueltig(new string('a', 41)));
    }
}
