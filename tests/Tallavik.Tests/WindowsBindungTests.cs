using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using Tallavik.SecureVpn;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

/// <summary>
/// This shares the "System" collection with TrayTests, so tests that change machine-wide state
/// never run in parallel.
/// </summary>
[Collection("System")]
public class WindowsBindungTests
{
    /// <summary>
    /// Static, so all tests share one temp directory; the constructor sets TALLAVIK_WINDOWS to it
    /// before each test.
    /// </summary>
    private static readonly string Zustand = Directory.CreateTempSubdirectory("tallavik-windows").FullName;

    public WindowsBindungTests() => Environment.SetEnvironmentVariable("TALLAVIK_WINDOWS", Zustand);

    [Fact]
    public void AnlegenMachtDenDatenordnerNurFuerDenBesitzer()
    {
        Pfade.Anlegen();
        Assert.True(Directory.Exists(Pfade.Tunnel) && Directory.Exists(Pfade.Eingang));
        // Mode 0700: the owner may read, write and enter; group and others get no bits.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
            File.GetUnixFileMode(Pfade.Daten));
    }

    [Fact]
    public void RootIstAdministratorUndSystem()
    {
        // Run as root, both checks must hold.
        Assert.True(Pfade.IstAdmin());
        Assert.True(Pfade.IstSystem());
    }

    [Fact]
    public void MaschinenKennungBleibt()
    {
        // A second call must return the same non-blank value.
        var kennung = Pfade.MaschinenKennung();
        Assert.False(string.IsNullOrWhiteSpace(kennung));
        Assert.Equal(kennung, Pfade.MaschinenKennung());
    }

    [Fact]
    public void DateizuordnungUndAppKennungEinrichtenUndEntfernen()
    {
        const string exe = "/opt/tallavik/TALLAVIK.SecureVPN.Tray.exe";
        AppKennung.FuerProzessSetzen();
        Dateizuordnung.Einrichten(exe, "/opt/tallavik/app.ico");
        AppKennung.Einrichten(exe, "/opt/tallavik/app.ico");
        // The type name is read before removal so the test can check afterwards that its key is
        // gone too.
        var typ = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.svpn", "", null);
        Assert.Equal($"\"{exe}\" --lizenz \"%1\"",
            Registry.GetValue($@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\{typ}\shell\open\command", "", null));
        // A shortcut file stores these strings as UTF-16, hence Encoding.Unicode. The header comes
        // first, so a match must lie past offset 0.
        var lnk = File.ReadAllBytes(AppKennung.Verknuepfung);
        Assert.True(lnk.AsSpan().IndexOf(Encoding.Unicode.GetBytes(exe)) > 0);
        Assert.True(lnk.AsSpan().IndexOf(Encoding.Unicode.GetBytes(AppKennung.Kennung)) > 0);

        Dateizuordnung.Entfernen();
        AppKennung.Entfernen();
        Assert.Null(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.svpn", "", null));
        Assert.Null(Registry.GetValue($@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\{typ}", "", null));
        Assert.False(File.Exists(AppKennung.Verknuepfung));
    }
}

public class NetzTests
{
    [Fact]
    public void ErfassenSiehtDenAdapterMitGateway()
    {
        var a = new NetzSystem().Erfassen().Adapter.First(a => a.Gateway is not null);
        // The prefix must be in 1..32.
        Assert.Contains(a.Ipv4, ip => ip.Praefix is > 0 and <= 32);
        // Where this machine knows the gateway's hardware address, the snapshot carries it.
        var arp = File.ReadLines("/proc/net/arp").Select(z => z.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(t => t[0] == a.Gateway!.ToString() && t[2] == "0x2");
        // A MAC such as "aa:bb:cc:dd:ee:ff" is compared as "AA-BB-CC-DD-EE-FF".
        if (arp is not null) Assert.Equal(arp[3].Replace(':', '-').ToUpperInvariant(), a.GatewayMac);
    }

    [Fact]
    public async Task PruefzielOffenUndZu()
    {
        // Port 0 lets the OS choose a free port, read back after Start.
        var offen = new TcpListener(IPAddress.Loopback, 0);
        offen.Start();
        var port = ((IPEndPoint)offen.LocalEndpoint).Port;
        Assert.True(await new NetzSystem().PruefzielAsync("127.0.0.1", port, default));
        offen.Stop();
        // Once stopped, the same port refuses, so the check turns false.
        Assert.False(await new NetzSystem().PruefzielAsync("127.0.0.1", port, default));
    }

    [Fact]
    public void NrptWeistUnsicherenNamenAbBevorEinBefehlLaeuft()
    {
        // The server entry carries a quote and a PowerShell statement; it must be refused before
        // any process starts.
        var k = new NrptKonfig { Namespace = { ".firma.de" }, Server = { "10.0.0.10'; Remove-Item x; '" } };
        // powershell.exe is missing here, so reaching the command would throw Win32Exception instead.
        Assert.Throws<ArgumentException>(() => new Nrpt(new Protokoll(Path.GetTempFileName())).Setzen("buero", k));
    }

    [Fact]
    public async Task HolenGibtDasZertifikat()
    {
        using var s = new HttpsGeraet();
        var a = await new LeuchtturmPruefer().HolenAsync($"127.0.0.1:{s.Port}");
        Assert.Equal(LeuchtturmStand.Erreicht, a.Stand);
        Assert.Equal(s.Schluessel, a.Zert!.Schluessel);
    }

    [Theory]
    [InlineData(true, LeuchtturmStand.Passt)]
    [InlineData(false, LeuchtturmStand.FremdesZertifikat)]
    public async Task PruefenVergleichtDenGespeichertenSchluessel(bool eigener, LeuchtturmStand erwartet)
    {
        using var s = new HttpsGeraet();
        // 64 'A's have the length of a hex SHA-256 fingerprint but are not this device's key.
        var l = new Leuchtturm { Adresse = $"127.0.0.1:{s.Port}", Schluessel = { eigener ? s.Schluessel : new string('A', 64) } };
        Assert.Equal(erwartet, (await new LeuchtturmPruefer().PruefenAsync(l)).Stand);
    }

    [Fact]
    public async Task PruefenOhneHttpsGeraet()
    {
        // Starting and stopping frees a port nothing listens on: the connection is refused, giving
        // PortZu.
        var zu = new TcpListener(IPAddress.Loopback, 0);
        zu.Start();
        var port = ((IPEndPoint)zu.LocalEndpoint).Port;
        zu.Stop();
        Assert.Equal(LeuchtturmStand.PortZu,
            (await new LeuchtturmPruefer().PruefenAsync(new Leuchtturm { Adresse = $"127.0.0.1:{port}" })).Stand);

        // With a backlog of 0 and one connection waiting, the kernel drops further connection
        // attempts unanswered, as for an address where no device is.
        var voll = new TcpListener(IPAddress.Loopback, 0);
        voll.Start(0);
        using var wartend = new TcpClient();
        await wartend.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)voll.LocalEndpoint).Port);
        var l = new Leuchtturm { Adresse = $"127.0.0.1:{((IPEndPoint)voll.LocalEndpoint).Port}" };
        // The one-second timeout ends the unanswered connection attempt quickly.
        Assert.Equal(LeuchtturmStand.KeinGeraet, (await new LeuchtturmPruefer(TimeSpan.FromSeconds(1)).PruefenAsync(l)).Stand);
        voll.Stop();
    }

    /// <summary>Ein HTTPS-Geraet auf 127.0.0.1 mit selbst signiertem Zertifikat.</summary>
    internal sealed class HttpsGeraet : IDisposable
    {
        private readonly TcpListener _lauscher = new(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _zert;

        public HttpsGeraet()
        {
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Validity begins a day back, so a small clock difference cannot make the certificate
            // not yet valid.
            _zert = new CertificateRequest("CN=fw.firma.test", ec, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            // Uppercase hex of SHA-256 over the SubjectPublicKeyInfo, 64 characters, the form
            // compared with Leuchtturm.Schluessel.
            Schluessel = Convert.ToHexString(SHA256.HashData(_zert.PublicKey.ExportSubjectPublicKeyInfo()));
            _lauscher.Start();
            Port = ((IPEndPoint)_lauscher.LocalEndpoint).Port;
            // Each client gets one TLS handshake and is then closed. An IOException from a client
            // that leaves early is ignored. Stop in Dispose ends the loop by making the accept
            // throw.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var tcp = await _lauscher.AcceptTcpClientAsync();
                    using var ssl = new SslStream(tcp.GetStream());
                    try { await ssl.AuthenticateAsServerAsync(_zert); } catch (IOException) { }
                }
            });
        }

        public int Port { get; }
        public string Schluessel { get; }

        public void Dispose()
        {
            _lauscher.Stop();
            _zert.Dispose();
        }
    }
}
