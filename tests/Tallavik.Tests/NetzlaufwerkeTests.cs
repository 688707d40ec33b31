using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Tallavik.SecureVpn;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

[Collection("System")]
public class NetzlaufwerkeTests
{
    [Fact]
    public async Task PruefungUeberDieWindowsLaufwerke()
    {
        // Each run gets a fresh state folder, so drives and sessions from earlier runs cannot leak
        // into the check.
        var zustand = Directory.CreateTempSubdirectory("tallavik-windows").FullName;
        // .NET setzt die Variable nur fuer sich; mpr.dll liest die des Prozesses.
        Environment.SetEnvironmentVariable("TALLAVIK_WINDOWS", zustand);
        setenv("TALLAVIK_WINDOWS", zustand, 1);
        var netz = Path.Combine(zustand, "netzlaufwerke");
        // Beide Server geben "daten" frei; nur 127.0.0.1 antwortet auf dem SMB-Port.
        Directory.CreateDirectory(Path.Combine(netz, "freigaben", "127.0.0.1", "daten"));
        Directory.CreateDirectory(Path.Combine(netz, "freigaben", "127.0.0.2", "daten"));
        var smb = new TcpListener(IPAddress.Loopback, 445);
        smb.Start();
        try
        {
            var s = new Netzlaufwerke(Path.Combine(zustand, "laufwerke-sicherung.json"));
            // A fixed user on every drive lets the last assertion check that it survives the
            // repair.
            static Laufwerk L(string b, string server) => new() { Buchstabe = b, Pfad = $@"\\{server}\daten", Benutzer = @"FIRMA\anna" };
            Assert.Equal(0, s.Anlegen(L("W:", "127.0.0.2")));
            Assert.Equal(0, s.Anlegen(L("Z:", "127.0.0.1")));
            // Neustart: die Verbindungen sind weg, gespeichert bleiben W: und Z:.
            Directory.Delete(Path.Combine(netz, "verbunden"), true);
            Assert.Equal(0, s.Anlegen(L("X:", "127.0.0.1")));
            // Der Server verliert die Sitzung: X: bleibt belegt, ohne Zugriff.
            Directory.Delete(Path.Combine(netz, "sitzungen"), true);
            // V: is written only to the backup and never mapped, so the check reports it as
            // Entfallen.
            s.SicherungSchreiben(L("V:", "127.0.0.1"));

            var log = new List<string>();
            await new LaufwerkPruefung(s, log.Add).PruefenAsync("Verbindung", default, true);

            Assert.Equal([
                @"Laufwerke (Verbindung): W: \\127.0.0.2\daten ServerNichtErreichbar (127.0.0.2)",
                @"Laufwerke (Verbindung): X: \\127.0.0.1\daten Repariert",
                @"Laufwerke (Verbindung): Z: \\127.0.0.1\daten Wiederhergestellt",
                @"Laufwerke (Verbindung): V: \\127.0.0.1\daten Entfallen"], log);
            // Skip(1) drops the first stored drive; this relies on W:, whose server does not
            // answer, coming first.
            foreach (var l in s.Gespeicherte().Skip(1))
                Assert.True(await s.ZugriffAsync(l, TimeSpan.FromSeconds(5), default));
            // V: is gone from the backups after the check; W: stays although its server is
            // unreachable.
            Assert.Equal(["W:", "X:", "Z:"], s.Sicherungen().Select(l => l.Buchstabe).Order());
            Assert.All(s.Sicherungen(), l => Assert.Equal(@"FIRMA\anna", l.Benutzer));
        }
        finally { smb.Stop(); }
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string wert, int ersetzen);
}
