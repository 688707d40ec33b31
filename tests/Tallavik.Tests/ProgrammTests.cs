using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Tallavik.SecureVpn;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

/// <summary>Das Programm, wie das README es startet: der Starter neben den Tests, der Dienst mit
/// /dienst ueber den ServiceController-Stellvertreter, der Lizenzserver-Stellvertreter auf 127.0.0.1.</summary>
[Collection("System")]
public sealed class ProgrammTests : IDisposable
{
    private readonly string _zustand = Directory.CreateTempSubdirectory("tallavik-windows").FullName;
    private static readonly string Starter = Path.Combine(AppContext.BaseDirectory, "TALLAVIK.SecureVPN");
    private readonly string _ordner = Directory.CreateTempSubdirectory("tallavik-programm").FullName;
    private readonly Process _lizenzserver;
    /// <summary>
    /// One port serves the license server stub, the internet check URL and, in one test, the proxy.
    /// </summary>
    private readonly int _port = new Random().Next(20000, 30000);

    private const string Conf = """
        [Interface]
        PrivateKey = yAnz5TF+lXXJte14tji3zlMNq+hd2rYUIgJBgB3fBmk=
        Address = 10.9.0.2/32
        DNS = 10.0.0.10

        [Peer]
        PublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=
        AllowedIPs = 10.0.0.0/8
        Endpoint = 127.0.0.1:51999
        """;

    public ProgrammTests()
    {
        // Die nativen Stellvertreter (crypt32.dll) lesen die Umgebung des Prozesses, nicht die von .NET.
        Environment.SetEnvironmentVariable("TALLAVIK_WINDOWS", _zustand);
        setenv("TALLAVIK_WINDOWS", _zustand, 1);
        // Data left by an earlier test is removed so each test starts from an empty data folder.
        if (Directory.Exists(Pfade.Daten)) Directory.Delete(Pfade.Daten, true);
        Pfade.Anlegen();
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        _lizenzserver = Process.Start(new ProcessStartInfo("python3", [Path.Combine(stubs, "stubs", "lizenzserver", "lizenzserver.py"), $"{_port}"])
            { RedirectStandardOutput = true })!;
        // Blocks until the stub writes its first line, which is taken as the sign that it listens
        // on the port.
        _lizenzserver.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _lizenzserver.Kill();
        // Every running service, tunnel services included, is stopped before the folders they use
        // are deleted.
        foreach (var sc in ServiceController.GetServices().Where(s => s.Status == ServiceControllerStatus.Running))
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
        }
        Directory.Delete(_ordner, true);
        Directory.Delete(_zustand, true);
        // WireGuardClient creates this folder relative to the working directory, not under the
        // state folder.
        if (Directory.Exists("WireGuard")) Directory.Delete("WireGuard", true);
    }

    [System.Runtime.InteropServices.DllImport("libc")] private static extern int setenv(string name, string wert, int ersetzen);

    /// <summary>
    /// In the $$ raw string single braces are JSON and {{...}} interpolates; license server and
    /// internet check both point at the stub.
    /// </summary>
    private string Konfig(string kunde, string modus, int endpunktPort = 51820) => $$"""
        { "kunde": "{{kunde}}", "modus": "{{modus}}", "pruefIntervallSek": 15,
          "tunnel": [ { "name": "buero", "endpunktPort": {{endpunktPort}}, "nrpt": { "namespace": [ ".firma.de" ], "server": [ "10.0.0.10" ] } } ],
          "buero": { "regeln": [ { "name": "HQ", "alle": [ { "dnsSuffix": [ "firma.de" ] } ] } ] },
          "benutzer": { "darfSchalten": true, "startZustand": "aus" },
          "internetPruefung": { "url": "http://127.0.0.1:{{_port}}/connecttest.txt" },
          "lizenz": { "server": "http://127.0.0.1:{{_port}}/" } }
        """;

    private string Datei(string name, string inhalt)
    {
        File.WriteAllText(Path.Combine(_ordner, name), inhalt);
        return Path.Combine(_ordner, name);
    }

    /// <summary>
    /// Runs the starter and returns its exit code with stdout and stderr joined, stdout first.
    /// </summary>
    private static (int Rc, string Aus) Lauf(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(Starter, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stderr is drained asynchronously while stdout is read; reading both synchronously can
        // deadlock once the child fills the stderr pipe.
        var fehler = p.StandardError.ReadToEndAsync();
        var aus = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, aus + fehler.Result);
    }

    private static ServiceController DienstStarten()
    {
        // Demand start, so the control service runs only when a test starts it.
        DienstSteuerung.Anlegen(Pfade.Steuerdienst, "TALLAVIK Secure VPN", "", $"\"{Starter}\" /dienst", Tunnel.Win32.ServiceStartType.Demand, null, false);
        var dienst = new ServiceController(Pfade.Steuerdienst);
        dienst.Start();
        dienst.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
        return dienst;
    }

    /// <summary>Wartet auf eine status.json, die passt; 10 s, kuerzer als der Takt von 15 s.</summary>
    private static StatusDatei Warten(Func<StatusDatei, bool> bis)
    {
        // Polls every 100 ms; an IOException from a status.json being written is retried on the
        // next round.
        for (var uhr = Stopwatch.StartNew(); uhr.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(100))
        {
            try
            {
                var s = JsonSerializer.Deserialize<StatusDatei>(File.ReadAllText(Pfade.Status), Konfiguration.JsonOptionen)!;
                if (bis(s)) return s;
            }
            catch (IOException) { }
        }
        // The timeout message carries the last status.json, or says there was none.
        throw new TimeoutException(File.Exists(Pfade.Status) ? File.ReadAllText(Pfade.Status) : "keine status.json");
    }

    [Fact]
    public async Task DienstImportiertLaedtPrueftUndAntwortet()
    {
        File.WriteAllText(Pfade.Konfig, Konfig("Muster GmbH", "standard"));
        File.WriteAllText(Path.Combine(Pfade.Eingang, "buero.conf"), Conf);
        using var dienst = DienstStarten();

        var s = Warten(s => s.Tunnel.Count == 1);
        Assert.Equal(("Keine Lizenz", "Muster GmbH", "aus"), (s.Anzeige, s.Kunde, s.BenutzerWunsch));
        // The import consumed buero.conf from the inbox.
        Assert.Empty(Directory.GetFiles(Pfade.Eingang));
        var verschluesselt = File.ReadAllBytes(Pfade.TunnelDatei("buero"));
        Assert.DoesNotContain("PrivateKey", Encoding.UTF8.GetString(verschluesselt));
        // The Endpoint port from Conf (51999) is replaced by endpunktPort from config.json, 51820
        // by default.
        Assert.Contains("Endpoint = 127.0.0.1:51820", Dpapi.Entschluesseln(verschluesselt, "buero"));

        var antwort = await PipeClient.SendenAsync(PipeBefehl.Status);
        // Without a license the tray shows the support state.
        Assert.Equal((TrayZustand.Support, "Keine Lizenz"), (antwort.Status!.Zustand, antwort.Status.Anzeige));
        Assert.True((await PipeClient.SendenAsync(PipeBefehl.Ein)).Ok);
        // Der Wunsch aus benutzer.json und eine kaputte config.json kommen im naechsten Durchlauf an.
        File.WriteAllText(Pfade.Konfig, "{ kaputt");
        Assert.True((await PipeClient.SendenAsync(PipeBefehl.NeuVerbinden)).Ok);
        // A second reconnect right after the first is refused.
        Assert.Contains("einen Moment warten", (await PipeClient.SendenAsync(PipeBefehl.NeuVerbinden)).Fehler);
        Assert.Contains("Lizenz: Keine Lizenz", (await PipeClient.SendenAsync(PipeBefehl.Diagnose)).Text);
        s = Warten(s => s.KonfigFehler is not null);
        // The broken config.json keeps the last good customer, while the wish from Ein still
        // arrives.
        Assert.Equal(("an", "Muster GmbH"), (s.BenutzerWunsch, s.Kunde));

        File.WriteAllText(Pfade.Konfig, Konfig("Neu GmbH", "auto"));
        Warten(s => s.Kunde == "Neu GmbH");
        // In auto mode the user cannot switch off.
        Assert.Contains("automatischen Modus", (await PipeClient.SendenAsync(PipeBefehl.Aus)).Fehler);

        dienst.Stop();
        dienst.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
        Assert.EndsWith("Dienst gestoppt", File.ReadLines(Pfade.Log).Last());
    }

    [Fact]
    public async Task BefehleGegenDenLaufendenDienst()
    {
        var konfig = Datei("config.json", Konfig("Muster GmbH", "standard"));
        var kaputt = Datei("kaputt.json", "{ x");
        Assert.Equal(0, Lauf("konfig", konfig).Rc);
        using var dienst = DienstStarten();
        Warten(s => s.Kunde == "Muster GmbH");

        // Jede Datei wird geprueft, bevor etwas geschrieben wird.
        Assert.Equal(1, Lauf("konfig", kaputt).Rc);
        Assert.Equal(1, Lauf("einrichten", "--konfig", Datei("neu.json", Konfig("Neu GmbH", "auto")), "--tunnel", Datei("b.conf", Conf), "--lizenz", kaputt).Rc);
        // Exit code 2 means a usage error, here the missing arguments.
        Assert.Equal(2, Lauf("einrichten").Rc);
        Assert.Contains("Muster GmbH", File.ReadAllText(Pfade.Konfig));
        Assert.Empty(Directory.GetFiles(Pfade.Eingang));

        // import, lizenz, ein und pruefen warten alle auf den naechsten Durchlauf, den sie anstossen.
        var svpn = Datei("a.svpn", """{ "format": "tallavik-lizenz/1", "produkt": "securevpn", "schluessel": "ABCD-1234-EFGH" }""");
        string[][] befehle = [["import", Datei("buero.conf", Conf)], ["lizenz", svpn], ["ein"], ["pruefen"]];
        // The four commands run in parallel against one service; each must still see the result of
        // its own pass.
        var laeufe = await Task.WhenAll(befehle.Select(a => Task.Run(() => Lauf(a))));
        Assert.All(laeufe, l => Assert.Equal(0, l.Rc));
        Assert.Contains("Tunnel buero an den Dienst übergeben", laeufe[0].Aus);
        Assert.Contains("ABCD-1234-EFGH", File.ReadAllText(Pfade.Konfig));
        Assert.True(JsonDocument.Parse(File.ReadAllText(Pfade.Benutzer)).RootElement.GetProperty("tunnelAn").GetBoolean());
        Assert.Contains("Wunsch:   an", laeufe[2].Aus);
        Assert.Contains("Steuerdienst: Running", laeufe[3].Aus);
        Assert.True(File.Exists(Pfade.TunnelDatei("buero")));

        Assert.Contains("Tunnel buero: soll aus, ist aus", Lauf("status").Aus);
        Assert.Contains("Internet (Prüfseite http://127.0.0.1", Lauf("diagnose").Aus);
        using var geraet = new NetzTests.HttpsGeraet();
        // The key is compared case-insensitively because the printed form may differ in case.
        Assert.Contains(geraet.Schluessel, Lauf("leuchtturm", $"127.0.0.1:{geraet.Port}").Aus, StringComparison.OrdinalIgnoreCase);
        Assert.StartsWith("ok", Lauf("pipe", "status").Aus);
        Assert.Equal(2, Lauf("pipe", "bla").Rc);
        Assert.Equal(0, Lauf("hilfe").Rc);
        var unbekannt = Lauf("gibtsnicht");
        // An unknown command exits with 2 and prints the usage text.
        Assert.Equal((2, true), (unbekannt.Rc, unbekannt.Aus.Contains("einrichten [--konfig")));
    }

    [Fact]
    public async Task SteuerungSchaltetDenTunneldienstUeberDieStandIns()
    {
        // Im Dienst ist Pfade.Exe der Starter: mit ihm und /tunnel legt TunnelSystem den Tunneldienst an.
        var prozess = typeof(Environment).GetField("s_processPath", BindingFlags.NonPublic | BindingFlags.Static)!;
        var vorher = Environment.ProcessPath;
        prozess.SetValue(null, Starter);
        try
        {
            var log = new Protokoll(Pfade.Log);
            var tunnel = new TunnelSystem(log);
            var u = new SteuerungTests.Umgebung();
            var steuerung = new Steuerung(new SteuerAbhaengigkeiten(tunnel, u, new Nrpt(log), u, _ => u, u, u, log, () => DateTime.Now, Task.Delay, u));
            // Port 51821 differs from the 51820 default and from Conf's 51999, so the endpoint
            // seen below can only come from this config.
            var k = Konfiguration.Laden(Konfig("Muster GmbH", "standard", 51821));
            var nrpt = Path.Combine(_zustand, "nrpt");
            File.WriteAllText(Path.Combine(Pfade.Eingang, "buero.conf"), Conf);
            tunnel.EingangVerarbeiten();

            Assert.Equal("laeuft", (await steuerung.DurchlaufAsync(k, true, default)).Tunnel[0].Ist);
            Assert.Contains("'Comment': 'TALLAVIK Secure VPN buero'", File.ReadAllText(Directory.GetFiles(nrpt).Single()).Replace('"', '\''));
            // The endpoint shows up asynchronously; waits at most 50 × 100 ms = 5 s.
            for (var i = 0; tunnel.Zustand("buero").Endpunkt is null && i < 50; i++) await Task.Delay(100);
            Assert.Equal("127.0.0.1:51821", tunnel.Zustand("buero").Endpunkt);
            await steuerung.DurchlaufAsync(k, true, default);
            // A second pass with the tunnel already on must not create the tunnel service again:
            // exactly one log line.
            Assert.Single(File.ReadLines(Pfade.Log), z => z.EndsWith("buero: Tunneldienst angelegt"));

            Assert.Equal("aus", (await steuerung.DurchlaufAsync(k, false, default)).Tunnel[0].Ist);
            Assert.Empty(Directory.GetFiles(nrpt));
            k.Tunnel[0].EndpunktPort = 51822;
            // Even with the tunnel off, a changed port rewrites the stored tunnel file.
            await steuerung.DurchlaufAsync(k, false, default);
            Assert.Contains("Endpoint = 127.0.0.1:51822", Dpapi.Entschluesseln(File.ReadAllBytes(Pfade.TunnelDatei("buero")), "buero"));
        }
        finally { prozess.SetValue(null, vorher); }
    }

    private const string WireGuardProdukt = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6A3B1C2D-0000-4000-8000-000000000001}";

    /// <summary>
    /// Null when the service has no registry key.
    /// </summary>
    private static string? Bild(string dienst) =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + dienst, "ImagePath", null) as string;

    [Fact]
    public void InstallierenUndDeinstallieren()
    {
        Assert.Equal(0, Lauf("installieren").Rc);
        Assert.Equal($"\"{Starter}\" /dienst", Bild(Pfade.Steuerdienst));
        // Restart after 5000, 10000 and 60000 ms, that is 5 s, 10 s and 1 min.
        Assert.Equal("restart/5000/restart/10000/restart/60000", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + Pfade.Steuerdienst, "FailureActions", null));
        Assert.True(File.Exists(Path.Combine(_zustand, "aufgaben", Befehle.WaechterName + ".xml")));
        Assert.Contains("Steuerdienst: Running", Lauf("status").Aus);
        Assert.StartsWith("ok", Lauf("pipe", "status").Aus);
        // An extra tunnel service that deinstallieren --alles must remove as well.
        DienstSteuerung.Anlegen(TunnelSystem.Dienstname("buero"), "", "", $"\"{Starter}\" /tunnel \"{Pfade.TunnelDatei("buero")}\"", Tunnel.Win32.ServiceStartType.Demand, null, false);

        Assert.Equal(0, Lauf("deinstallieren", "--alles").Rc);
        Assert.Empty(ServiceController.GetServices());
        Assert.Empty(Directory.GetFiles(Path.Combine(_zustand, "aufgaben")));
        Assert.False(Directory.Exists(Pfade.Daten));
    }

    [Fact]
    public void WaechterStartetDenDienstUndLaesstEinenDeaktiviertenStehen()
    {
        // Without an installed control service the watchdog returns 3.
        Assert.Equal(3, Befehle.Waechter());
        DienstSteuerung.Anlegen(Pfade.Steuerdienst, "TALLAVIK Secure VPN", "", $"\"{Starter}\" /dienst", Tunnel.Win32.ServiceStartType.Demand, null, false);
        using var dienst = new ServiceController(Pfade.Steuerdienst);
        Assert.Equal(0, Befehle.Waechter());
        Assert.Equal(ServiceControllerStatus.Running, dienst.Status);

        dienst.Stop();
        dienst.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
        // Start = 4 marks the service disabled; the watchdog must then leave it stopped.
        using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + Pfade.Steuerdienst)) k.SetValue("Start", 4);
        Assert.Equal(0, Befehle.Waechter());
        dienst.Refresh();
        Assert.Equal(ServiceControllerStatus.Stopped, dienst.Status);
    }

    /// <summary>Der WireGuard-Client, wie uebernehmen ihn vorfindet: je Tunnel die DPAPI-Datei unter
    /// Program Files (unter Linux leer, also im Arbeitsordner) und ein Dienst mit wireguard.exe, ein
    /// Tunnel mit * laeuft; dazu der Eintrag zum Deinstallieren.</summary>
    private void WireGuardClient(params string[] tunnel)
    {
        var ordner = Directory.CreateDirectory(Path.Combine("WireGuard", "Data", "Configurations")).FullName;
        // A shell script that sleeps 60 s, so a started tunnel service stays Running for the test.
        var wireguard = Datei("wireguard.exe", "#!/bin/sh\nexec sleep 60\n");
        // Without the execute bit the service could not start the script.
        File.SetUnixFileMode(wireguard, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using (var k = Registry.LocalMachine.CreateSubKey(WireGuardProdukt)) k.SetValue("DisplayName", "WireGuard");
        foreach (var t in tunnel)
        {
            var datei = Path.Combine(ordner, t.TrimEnd('*') + ".conf.dpapi");
            File.WriteAllBytes(datei, Dpapi.Verschluesseln(Conf, t.TrimEnd('*')));
            DienstSteuerung.Anlegen(TunnelSystem.Dienstname(t.TrimEnd('*')), "WireGuard", "", $"\"{wireguard}\" /tunnelservice \"{datei}\"", Tunnel.Win32.ServiceStartType.Demand, null, false);
            // A trailing * marks a tunnel whose service is running.
            if (t.EndsWith('*')) new ServiceController(TunnelSystem.Dienstname(t.TrimEnd('*'))).Start();
        }
    }

    [Theory]
    [InlineData("buero", true, "buero")]
    [InlineData("buero,home*", false, "home")]
    public void UebernehmenVomWireGuardClient(string bestand, bool clientEntfernen, string ziel)
    {
        WireGuardClient(bestand.Split(','));
        var eigen = TunnelSystem.Dienstname("eigen");
        DienstSteuerung.Anlegen(eigen, "", "", $"\"{Starter}\" /tunnel \"{Pfade.TunnelDatei("eigen")}\"", Tunnel.Win32.ServiceStartType.Demand, null, false);
        // Die neue config.json nennt die Vorgaben (Lizenzserver, Internet-Pruefung), keine Adresse auf
        // 127.0.0.1: das HTTP des Dienstes geht an den Lizenzserver-Platzhalter als Proxy, der ablehnt.
        Environment.SetEnvironmentVariable("ALL_PROXY", $"http://127.0.0.1:{_port}");
        using var dienst = DienstStarten();
        // Cleared once the service runs, so processes the test starts later get no proxy.
        Environment.SetEnvironmentVariable("ALL_PROXY", null);

        // Durch das Programm, wie der Benutzer es aufruft: --wireguard-behalten laesst den Client stehen.
        Assert.Equal(0, Lauf(clientEntfernen ? ["uebernehmen"] : ["uebernehmen", "--wireguard-behalten"]).Rc);

        // Die Dienste des Clients sind weg, der eigene Tunneldienst bleibt.
        Assert.All(ServiceController.GetServices(), s => Assert.Contains(Starter, Bild(s.ServiceName)));
        Assert.NotNull(Bild(eigen));
        // Every client tunnel is backed up, not only the one taken over.
        Assert.Equal(bestand.Split(',').Length, Directory.GetFiles(Path.Combine(Pfade.Daten, "sicherung"), "*.conf.dpapi", SearchOption.AllDirectories).Length);
        Assert.Contains("Endpoint = 127.0.0.1:51999", Dpapi.Entschluesseln(File.ReadAllBytes(Pfade.TunnelDatei(ziel)), ziel));
        // config.json names only the tunnel taken over.
        Assert.Equal(ziel, Konfiguration.Laden(File.ReadAllText(Pfade.Konfig)).Tunnel.Single().Name);
        using var produkt = Registry.LocalMachine.OpenSubKey(WireGuardProdukt);
        // The uninstall entry goes only when the client is not kept.
        Assert.Equal(clientEntfernen, produkt is null);
    }

    [Fact]
    public void UebernehmenLehntEinenUngueltigenNamenAb()
    {
        // The space makes the tunnel name invalid.
        WireGuardClient("alt tunnel*");

        // Called directly so the refusal arrives as an exception, before anything is changed.
        Assert.Contains("ungültig", Assert.Throws<InvalidOperationException>(() => UmstiegBefehl.Ausfuehren(null, true)).Message);
        // Nichts geaendert: der Client laeuft weiter und bleibt installiert.
        using var wg = new ServiceController(TunnelSystem.Dienstname("alt tunnel"));
        Assert.Equal(ServiceControllerStatus.Running, wg.Status);
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(WireGuardProdukt));
        Assert.False(File.Exists(Pfade.Konfig));
    }
}
