using System.Net;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class LaufwerkTests
{
    /// <summary>Laufwerkssystem zum Zusehen: Antwortcodes je Aufruf, jeder Aufruf wird notiert.</summary>
    sealed class Attrappe : ILaufwerkSystem
    {
        public List<Laufwerk> Liste = [], Gesichert = [];
        public bool Erreichbar = true;
        public Dictionary<string, int> Codes = new();
        public List<string> Aufrufe = [];
        /// <summary>
        /// Codes not set give 0, which the check treats as success.
        /// </summary>
        int Code(string was) { Aufrufe.Add(was); return Codes.GetValueOrDefault(was); }

        public IReadOnlyList<Laufwerk> Gespeicherte() => Liste.ToList();
        /// <summary>
        /// Always false, so every saved drive counts as lost and is restored.
        /// </summary>
        public Task<bool> ZugriffAsync(Laufwerk l, TimeSpan zeit, CancellationToken ct) => Task.FromResult(false);
        public Task<bool> ServerErreichbarAsync(string server, TimeSpan zeit, CancellationToken ct) => Task.FromResult(Erreichbar);
        public Task<IReadOnlyList<IPAddress>> AufloesenAsync(string server, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Parse("10.0.0.5")]);
        public int Wiederherstellen(Laufwerk l) => Code("Wiederherstellen");
        public int SitzungTrennen(Laufwerk l) => Code("SitzungTrennen");
        public int Entfernen(Laufwerk l) { Liste.RemoveAll(g => g.Buchstabe == l.Buchstabe); return Code("Entfernen"); }
        /// <summary>
        /// Only a successful Anlegen puts the drive back, as Entfernen takes it out by letter.
        /// </summary>
        public int Anlegen(Laufwerk l) { int c = Code("Anlegen"); if (c == 0) Liste.Add(l); return c; }
        public void SicherungSchreiben(Laufwerk l) { Gesichert.RemoveAll(s => s.Buchstabe == l.Buchstabe); Gesichert.Add(l); }
        public void SicherungLoeschen(Laufwerk l) => Gesichert.Remove(l);
        public IReadOnlyList<Laufwerk> Sicherungen() => Gesichert.ToList();
    }

    static Laufwerk Z => new() { Buchstabe = "Z:", Pfad = @"\\srv\daten", Benutzer = @"FIRMA\anna" };

    /// <summary>
    /// Code 85 leads to disconnect, remove and create in that order; an unreachable server gets no
    /// calls and the log names its resolved address.
    /// </summary>
    [Theory]
    [InlineData(true, 0, "Wiederhergestellt", "Wiederherstellen")]
    [InlineData(true, 85, "Repariert", "Wiederherstellen SitzungTrennen Entfernen Anlegen")]
    [InlineData(false, 0, "ServerNichtErreichbar (10.0.0.5)", "")]
    public async Task VerlorenGestoertUnerreichbar(bool erreichbar, int code, string ergebnis, string aufrufe)
    {
        var s = new Attrappe { Liste = [Z], Erreichbar = erreichbar, Codes = { ["Wiederherstellen"] = code } };
        var log = new List<string>();
        await new LaufwerkPruefung(s, log.Add, null, null).PruefenAsync("Verbindung", default, true);
        Assert.Equal([$@"Laufwerke (Verbindung): Z: \\srv\daten {ergebnis}"], log);
        Assert.Equal(aufrufe, string.Join(" ", s.Aufrufe));
        // In every case a backup holding the user is kept.
        Assert.Equal(@"FIRMA\anna", Assert.Single(s.Sicherungen()).Benutzer);
    }

    [Fact]
    public async Task EntfallenesLaufwerkVerliertSeineSicherung()
    {
        // The drive is only in the backups, not among the saved ones, so its backup goes.
        var s = new Attrappe { Gesichert = [Z] };
        var log = new List<string>();
        await new LaufwerkPruefung(s, log.Add).PruefenAsync("Verbindung", default, true);
        Assert.Empty(s.Sicherungen());
        Assert.Equal([@"Laufwerke (Verbindung): Z: \\srv\daten Entfallen"], log);
    }

    [Fact]
    public async Task MisslungeneReparaturWirdAusDerSicherungNachgeholt()
    {
        var s = new Attrappe { Liste = [Z], Codes = { ["Wiederherstellen"] = 85, ["Anlegen"] = 53 } };
        var log = new List<string>();
        var p = new LaufwerkPruefung(s, log.Add);
        await p.PruefenAsync("Verbindung", default, true);
        // The failed create leaves the drive gone, but the backup survives so the next check
        // recreates it with the user.
        Assert.Empty(s.Liste);
        s.Codes["Anlegen"] = 0;
        await p.PruefenAsync("Netzwechsel", default, true);
        Assert.Equal([@"Laufwerke (Verbindung): Z: \\srv\daten NichtRepariert (Fehler 53)",
            @"Laufwerke (Netzwechsel): Z: \\srv\daten Repariert"], log);
        Assert.Equal(@"FIRMA\anna", Assert.Single(s.Liste).Benutzer);
        Assert.Single(s.Sicherungen());
    }

    [Fact]
    public async Task RegelmaessigLaesstPausierteInRuhe()
    {
        // 1326 pauses the drive: a run with false skips it, Entsperren with true retries it.
        var s = new Attrappe { Liste = [Z], Codes = { ["Wiederherstellen"] = 1326 } };
        var log = new List<string>();
        var p = new LaufwerkPruefung(s, log.Add);
        await p.PruefenAsync("Verbindung", default, true);
        await p.PruefenAsync("regelmaessig", default, false);
        Assert.Single(s.Aufrufe);
        await p.PruefenAsync("Entsperren", default, true);
        Assert.Equal(2, s.Aufrufe.Count);
        Assert.EndsWith("KeineBerechtigung (Fehler 1326)", log[0]);
        Assert.StartsWith(@"Laufwerke (regelmaessig): Z: \\srv\daten Pausiert bis ", log[1]);
    }
}
