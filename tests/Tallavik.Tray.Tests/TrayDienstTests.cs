using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Tallavik.SecureVpn;
using Tallavik.SecureVpn.Core;
using Tallavik.SecureVpn.Tray;

namespace Tallavik.Tray.Tests;

/// <summary>
/// Die Aufgaben des Trays gegen den laufenden Dienst. Der Lizenzserver-Platzhalter lehnt ab: der
/// Dienst meldet „Keine Lizenz“ (Support), der Tunnel bleibt aus.
/// </summary>
public partial class TrayTests
{
    [Fact]
    public void SymbolUndMenueFolgenDemDienst() => Ui(() =>
    {
        using var dienst = new Dienst();
        // Ein gespeichertes Laufwerk ohne Verbindung; sein Server antwortet auf dem SMB-Port.
        var netz = Path.Combine(dienst.Zustand, "netzlaufwerke");
        Directory.CreateDirectory(Path.Combine(netz, "freigaben", "127.0.0.1", "daten"));
        new Netzlaufwerke(Path.Combine(_ordner, "sicherung.json")).Anlegen(new Laufwerk { Buchstabe = "Z:", Pfad = @"\\127.0.0.1\daten" });
        Directory.Delete(Path.Combine(netz, "verbunden"), true);
        File.Delete(TrayKontext.LaufwerkProtokoll()); // keine Zeile aus einem früheren Lauf
        var smb = new TcpListener(IPAddress.Loopback, 445);
        smb.Start();
        try
        {
            using var tray = new TrayKontext();
            var symbol = Feld<NotifyIcon>(tray, "_symbol");
            ToolStripMenuItem Menue(string text) => symbol.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == text);
            Warten(() => symbol.Text == "TALLAVIK Secure VPN – Keine Lizenz");
            Assert.Same(Symbole.Fuer(TrayZustand.Support, SystemInformation.SmallIconSize.Width), symbol.Icon);
            Assert.True(Feld<TrayStatus>(tray, "_status").LaufwerkeWiederherstellen); // aus config.json
            Assert.False(Menue("Neu verbinden").Available);

            Menue("Status anzeigen").PerformClick();
            Assert.True(Feld<StatusFenster>(tray, "_fenster").Visible);
            // Schalten schreibt den Wunsch über die Pipe; im automatischen Modus lehnt der Dienst ab.
            Menue("Einschalten").PerformClick();
            Warten(() => File.Exists(Pfade.Benutzer) && File.ReadAllText(Pfade.Benutzer).Contains("\"tunnelAn\":true"));
            Feld<System.Windows.Forms.Timer>(tray, "_takt").Stop();
            dienst.Konfig("auto");
            Warten(() => PipeClient.SendenAsync(PipeBefehl.Status).Result.Status?.Modus == "auto");
            Menue("Einschalten").PerformClick();
            Hinweis("Im automatischen Modus schaltet TALLAVIK Secure VPN selbst.");
            Assert.False(Menue("Einschalten").Available);

            // Verbunden (ohne Lizenz meldet der Dienst das nicht): Neu verbinden erscheint, die Laufwerke werden geprüft.
            Uebernehmen(tray, new PipeAntwort { Status = new TrayStatus { Zustand = TrayZustand.Verbunden, TunnelAn = true, LaufwerkeWiederherstellen = true } });
            Menue("Neu verbinden").PerformClick();
            Hinweis("Die Verbindung wird neu aufgebaut.");

            Clipboard.Clear();
            Menue("Diagnose kopieren").PerformClick();
            Warten(() => Clipboard.GetText().Contains("Lizenz: Keine Lizenz"));
            var meldungen = new List<string>();
            using (Beantworten(meldungen, DialogResult.OK)) Menue("Über TALLAVIK Secure VPN").PerformClick();
            Assert.StartsWith("TALLAVIK Secure VPN 0.3.12", meldungen.Single());

            // Das Protokoll wird erst nach dem Wiederherstellen geschrieben.
            Warten(() => Directory.Exists(Path.Combine(netz, "verbunden", "Z")) && File.Exists(TrayKontext.LaufwerkProtokoll())
                && Lesen(TrayKontext.LaufwerkProtokoll()).Contains(@"Laufwerke (Verbindung): Z: \\127.0.0.1\daten Wiederhergestellt"));
        }
        finally { smb.Stop(); }
    });

    [Fact]
    public void StatusFensterMitDemDienst() => Ui(() =>
    {
        using var dienst = new Dienst();
        using var tray = new TrayKontext();
        var f = Feld<StatusFenster>(tray, "_fenster");
        f.Zeigen();
        Warten(() => Feld<Label>(f, "_anzeige").Text == "Keine Lizenz");
        Assert.Equal(("Muster GmbH", "Unterwegs", "Standard"), (Feld<Label>(f, "_kunde").Text, Feld<Label>(f, "_ort").Text, Feld<Label>(f, "_modus").Text));

        // Die Links (Hilfe, Support-Mail, Anmeldeseite) öffnet Mono hier nicht (README): nur die Wahl.
        var gewaehlt = new List<string>();
        f.HilfeGewaehlt += () => gewaehlt.Add("Hilfe");
        f.SupportGewaehlt += () => gewaehlt.Add("Support kontaktieren");
        f.DiagnoseGewaehlt += () => gewaehlt.Add("Diagnose kopieren");
        f.AnmeldenGewaehlt += () => gewaehlt.Add("Im WLAN anmelden");
        Klick(f, "Einschalten");
        Warten(() => File.Exists(Pfade.Benutzer) && File.ReadAllText(Pfade.Benutzer).Contains("\"tunnelAn\":true"));
        Clipboard.Clear();
        foreach (var knopf in new[] { "Hilfe", "Support kontaktieren", "Diagnose kopieren" }) Klick(f, knopf);
        Warten(() => Clipboard.GetText().Contains("Lizenz: Keine Lizenz"));

        // Vor einer Anmeldeseite (kann der Dienst hier nicht melden): anmelden, neu verbinden.
        Uebernehmen(tray, new PipeAntwort { Status = new TrayStatus { Zustand = TrayZustand.Anmeldung, TunnelAn = true } });
        Klick(f, "Im WLAN anmelden");
        Klick(f, "Neu verbinden");
        Hinweis("Die Verbindung wird neu aufgebaut.");
        Assert.Equal(["Hilfe", "Support kontaktieren", "Diagnose kopieren", "Im WLAN anmelden"], gewaehlt);
    });

    [Fact]
    public void EinstellungenImportierenEinenTunnelFuerDenDienst() => Ui(() =>
    {
        using var dienst = new Dienst();
        var datei = Path.Combine(_ordner, "buero.conf");
        File.WriteAllText(datei, "[Interface]\nPrivateKey = yAnz5TF+lXXJte14tji3zlMNq+hd2rYUIgJBgB3fBmk=\nAddress = 10.9.0.2/32\n\n" +
            "[Peer]\nPublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=\nAllowedIPs = 10.0.0.0/8\nEndpoint = 127.0.0.1:51999\n");
        // Monos Dateiauswahl beginnt auf dem Schreibtisch und meldet sonst, dass es ihn nicht gibt.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify));
        using var f = Fenster();
        Feld<Navigation>(f, "_nav").Aktuell = 1;
        using var waehlen = new System.Windows.Forms.Timer { Interval = 100 };
        waehlen.Tick += (_, _) =>
        {
            // Monos Dateiauswahl ist ein Fenster mit dem Titel des Dialogs: Dateiname eintragen, öffnen.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(d => d.Text == "WireGuard-Datei importieren") is not { } dialog) return;
            waehlen.Stop();
            Alle(dialog).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = datei;
            Klick(dialog, "Open");
        };
        waehlen.Start();
        Klick(f, "Datei importieren …");
        Assert.StartsWith("Tunnel buero übergeben.", Meldung(f));
        // Der Dienst nimmt sie aus eingang/: verschlüsselt abgelegt, der Klartext gelöscht.
        Warten(() => File.Exists(Pfade.TunnelDatei("buero")) && Directory.GetFiles(Pfade.Eingang).Length == 0);
        Assert.DoesNotContain("PrivateKey", File.ReadAllText(Pfade.TunnelDatei("buero")));
    });

    [Fact]
    public void LizenzWirdGezeigtBestaetigtUndUebernommen() => Ui(() =>
    {
        using var dienst = new Dienst();
        var datei = Path.Combine(_ordner, "lizenz.svpn");
        File.WriteAllText(datei, """{ "format": "tallavik-lizenz/1", "produkt": "securevpn", "schluessel": "ABCD-1234-EFGH", "firma": "Muster GmbH", "geraete": 5 }""");
        var meldungen = new List<string>();
        using (Beantworten(meldungen, DialogResult.Yes)) Assert.Equal(0, Programm("--lizenz", datei));
        Assert.Contains("Lizenznehmer: Muster GmbH\nUmfang: 5 Geräte", meldungen[0]);
        Assert.StartsWith("Die Lizenz ist übernommen (Muster GmbH, 5 Geräte).", meldungen[1]);
        Assert.Contains("ABCD-1234-EFGH", File.ReadAllText(Pfade.Konfig));
    });

    private static void Hinweis(string text) => Warten(() => Application.OpenForms.Cast<Form>().Any(b => b.Text == text));

    /// <summary>Liest ein Protokoll, ohne den Schreiber zu sperren.</summary>
    private static string Lesen(string datei)
    {
        using var r = new StreamReader(new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return r.ReadToEnd();
    }

    /// <summary>
    /// Der Dienst, wie das README ihn startet (das Programm liegt neben den Tests), mit dem
    /// Lizenzserver-Platzhalter auf 127.0.0.1 und dem Zustand der Stellvertreter in einem eigenen
    /// Ordner.
    /// </summary>
    private sealed class Dienst : IDisposable
    {
        private static readonly string Ordner = AppDomain.CurrentDomain.BaseDirectory;
        private readonly int _port = new Random().Next(20000, 30000);
        private readonly Process _lizenzserver, _dienst;

        public string Zustand { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public Dienst()
        {
            // Unter Mono die Umgebung des Prozesses: auch mpr.dll und der Dienst sehen sie.
            Environment.SetEnvironmentVariable("TALLAVIK_WINDOWS", Zustand);
            if (Directory.Exists(Pfade.Daten)) Directory.Delete(Pfade.Daten, true);
            Pfade.Anlegen();
            var stubs = Ordner;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
            _lizenzserver = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(stubs, "stubs", "lizenzserver", "lizenzserver.py")}\" {_port}")
                { UseShellExecute = false, RedirectStandardOutput = true })!;
            _lizenzserver.StandardOutput.ReadLine();
            Konfig("standard");
            _dienst = Process.Start(new ProcessStartInfo(Path.Combine(Ordner, "TALLAVIK.SecureVPN"), "/dienst") { UseShellExecute = false })!;
            Warten(() => PipeClient.SendenAsync(PipeBefehl.Status).Result.Status?.Anzeige == "Keine Lizenz");
        }

        public void Konfig(string modus) => File.WriteAllText(Pfade.Konfig, $$"""
            { "kunde": "Muster GmbH", "modus": "{{modus}}", "laufwerkeWiederherstellen": true,
              "tunnel": [ { "name": "buero", "nrpt": { "namespace": [ ".firma.de" ], "server": [ "10.0.0.10" ] } } ],
              "buero": { "regeln": [ { "name": "HQ", "alle": [ { "dnsSuffix": [ "firma.de" ] } ] } ] },
              "benutzer": { "darfSchalten": true, "startZustand": "aus" },
              "internetPruefung": { "url": "http://127.0.0.1:{{_port}}/connecttest.txt" },
              "lizenz": { "server": "http://127.0.0.1:{{_port}}/" } }
            """);

        [DllImport("libc")] private static extern int kill(int pid, int signal);

        public void Dispose()
        {
            // SIGTERM: der Dienst endet wie beim Herunterfahren und gibt die Pipe frei.
            kill(_dienst.Id, 15);
            _dienst.WaitForExit(20000);
            _lizenzserver.Kill();
            Directory.Delete(Zustand, true);
        }
    }
}
