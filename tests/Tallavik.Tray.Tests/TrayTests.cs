using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Tallavik.SecureVpn;
using Tallavik.SecureVpn.Core;
using Tallavik.SecureVpn.Tray;

namespace Tallavik.Tray.Tests;

/// <summary>
/// Die Aufgaben des Trays unter Mono und Xvfb, die noch keinen laufenden Dienst brauchen. Sie lesen
/// und schreiben config.json im festen Datenordner, darum nacheinander.
/// </summary>
[Collection("System")]
public partial class TrayTests : IDisposable
{
    /// <summary>
    /// The settings test checks these values page by page and compares the file against this exact
    /// text after rejected saves. Any change here must keep both in step.
    /// </summary>
    private const string Beispiel = """
        { "kunde": "Muster GmbH", "modus": "auto",
          "tunnel": [ { "name": "buero", "waechter": { "handshakeMaxSek": 300, "neustartSperreMin": 10 },
                        "nrpt": { "namespace": [ ".firma.de" ], "server": [ "10.0.0.10" ] } } ],
          "buero": { "regeln": [ { "name": "HQ", "alle": [ { "dnsSuffix": [ "firma.de" ] } ] } ] },
          "meldung": { "webhook": "http://127.0.0.1:9/melden" },
          "lizenz": { "server": "http://127.0.0.1:8081/", "kundenschluessel": "KUNDE-1234" } }
        """;

    /// <summary>
    /// This is captured before each test; Dispose writes it back, or deletes config.json if there
    /// was none.
    /// </summary>
    private readonly string? _konfigVorher = File.Exists(Pfade.Konfig) ? File.ReadAllText(Pfade.Konfig) : null;
    /// <summary>
    /// Each test gets its own random folder for files, removed recursively in Dispose.
    /// </summary>
    private readonly string _ordner = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        if (_konfigVorher is null) File.Delete(Pfade.Konfig); else File.WriteAllText(Pfade.Konfig, _konfigVorher);
        Directory.Delete(_ordner, true);
    }

    [Fact]
    public void SymbolFolgtDemZustandAuchOhneDienst() => Ui(() =>
    {
        using var tray = new TrayKontext();
        var symbol = Feld<NotifyIcon>(tray, "_symbol");
        // Assert.Same below requires Symbole.Fuer to hand out the same instance for the same state
        // and size.
        int groesse = SystemInformation.SmallIconSize.Width;
        // Die erste Abfrage findet keinen Dienst.
        Warten(() => symbol.Text == "TALLAVIK Secure VPN – Dienst nicht erreichbar");
        // With polling stopped, only the injected answers below change the state.
        Feld<System.Windows.Forms.Timer>(tray, "_takt").Stop();
        Assert.Same(Symbole.Fuer(TrayZustand.KeinDienst, groesse), symbol.Icon);

        // Zehn Abfragen ohne Antwort (etwa 30 s): der Hinweis auf den Support.
        for (int i = 1; i < 10; i++) Uebernehmen(tray, new PipeAntwort { Fehler = "keine Antwort" });
        Assert.Contains(Application.OpenForms.Cast<Form>(),
            b => b.Text == "Dienst nicht erreichbar. Bitte wenden Sie sich an support@vpn-hilfe.example.");

        // Der Dienst meldet sich: Symbol, Hinweis und Menü folgen.
        Uebernehmen(tray, new PipeAntwort { Status = new TrayStatus
            { Zustand = TrayZustand.Verbunden, Anzeige = "Verbunden", TunnelAn = true, DarfSchalten = true } });
        Assert.Same(Symbole.Fuer(TrayZustand.Verbunden, groesse), symbol.Icon);
        Assert.Contains(Application.OpenForms.Cast<Form>(), b => b.Text == "Verbunden.");
        Assert.Equal("Ausschalten", Feld<ToolStripMenuItem>(tray, "_menuSchalter").Text);
    });

    [Theory]
    [InlineData("{ \"format\": \"anderes/1\" }", "Die Datei ist keine Lizenzdatei von TALLAVIK.")]
    [InlineData(null, "Datei nicht gefunden oder beschädigt.")]
    public void LizenzWeistEineSchlechteDateiAb(string? inhalt, string grund) => Ui(() =>
    {
        var datei = Path.Combine(_ordner, "lizenz.svpn");
        // With null content no file is written, so the path does not exist.
        if (inhalt is not null) File.WriteAllText(datei, inhalt);
        var meldungen = new List<string>();
        // The timer answers each message box; otherwise Programm would block on the modal box.
        using var antworten = Beantworten(meldungen, DialogResult.OK);
        // A rejected licence file gives exit code 1.
        Assert.Equal(1, Programm("--lizenz", datei));
        Assert.Contains(grund, meldungen.Single());
    });

    [Fact]
    public void BildSchreibtJedesVersprocheneBild() => Ui(() =>
    {
        Assert.Equal(0, Programm("--bild", _ordner));
        var dateien = Directory.GetFiles(_ordner).Select(Path.GetFileName).ToList();
        var fenster = new[] { "verbunden-auto", "verbunden-standard", "aus-standard", "buero", "anmeldung", "stoerung", "support", "echt" };
        Assert.All(fenster.Select(n => $"fenster-{n}.png"), d => Assert.Contains(d, dateien));
        // 2 Größen: Aufbau 3 Bilder, Anmeldung und Störung je 16, die übrigen sechs Zustände 1.
        Assert.Equal(2 * (3 + 16 + 16 + 6), dateien.Count(d => d.StartsWith("symbol-")));
        // Jede Seite der Einstellungen ist mit ihrem Inhalt gemalt, nicht nur ihr Grund.
        for (int i = 1; i <= 6; i++)
        {
            using var seite = new Bitmap(Path.Combine(_ordner, $"einstellungen-{i}.png"));
            // Sampling every 8th pixel in both directions, more than 20 distinct colours means
            // content was drawn.
            Assert.True((from x in Enumerable.Range(0, seite.Width / 8) from y in Enumerable.Range(0, seite.Height / 8)
                         select seite.GetPixel(x * 8, y * 8)).Distinct().Count() > 20, $"Seite {i} leer");
        }
    });

    [Fact]
    public void EinstellungenZeigenUndSpeichernConfigJson() => Ui(() =>
    {
        File.WriteAllText(Pfade.Konfig, Beispiel);
        using var f = Fenster();
        var nav = Feld<Navigation>(f, "_nav");
        foreach (var (seite, feld, wert) in new[] { (0, "_kunde", "Muster GmbH"), (1, "_nrptSrv", "10.0.0.10"),
                     (2, "_rName", "HQ"), (3, "_webhook", "http://127.0.0.1:9/melden"), (4, "_lizenzSchluessel", "KUNDE-1234") })
        {
            nav.Aktuell = seite;
            // Alle walks only the current control tree, so containment proves the field is on the
            // page shown.
            Assert.Contains(Feld<Control>(f, feld), Alle(f)); // auf der gezeigten Seite
            Assert.Equal(wert, Feld<Control>(f, feld).Text);
        }
        nav.Aktuell = 5;
        Assert.Contains("\"kunde\": \"Muster GmbH\"", Feld<TextBox>(f, "_json").Text);

        // Ungültiges wird mit Grund abgewiesen, die Datei bleibt.
        Feld<Control>(f, "_intervall").Text = "10";
        Klick(f, "Speichern");
        // 10 lies below the allowed 15..3600.
        Assert.Equal("Formular unvollständig: Prüfung alle: bitte eine Zahl von 15 bis 3600", Meldung(f));
        Feld<Control>(f, "_intervall").Text = "120";
        Feld<Control>(f, "_tunnelName").Text = "buero 2";
        Klick(f, "Speichern");
        Assert.StartsWith("Nicht gespeichert: Tunnelname 'buero 2' ungültig", Meldung(f));
        // Both rejected saves must leave the file byte for byte as written.
        Assert.Equal(Beispiel, File.ReadAllText(Pfade.Konfig));

        Feld<Control>(f, "_tunnelName").Text = "buero2";
        Klick(f, "Speichern");
        var k = Konfiguration.Laden(File.ReadAllText(Pfade.Konfig));
        Assert.Equal((120, "buero2", "KUNDE-1234"), (k.PruefIntervallSek, k.Tunnel[0].Name, k.Lizenz.Kundenschluessel));
    });

    [Fact]
    public void JsonSeiteInBeideRichtungen() => Ui(() =>
    {
        File.Delete(Pfade.Konfig);
        using var f = Fenster();
        Feld<Control>(f, "_kunde").Text = "Formular GmbH";
        Feld<Navigation>(f, "_nav").Aktuell = 5;
        var json = Feld<TextBox>(f, "_json");
        Assert.Contains("\"kunde\": \"Formular GmbH\"", json.Text);
        json.Text = json.Text.Replace("Formular GmbH", "Json GmbH");
        Klick(f, "Ins Formular übernehmen");
        Assert.Equal("Json GmbH", Feld<Control>(f, "_kunde").Text);
        json.Text = "{ kaputt";
        Klick(f, "Ins Formular übernehmen");
        Assert.StartsWith("JSON ungültig: ", Meldung(f));
    });

    [Fact]
    public void RegelnAnlegenUebernehmenLoeschenPruefen() => Ui(() =>
    {
        File.Delete(Pfade.Konfig); // die Vorlage, ohne Regel
        using var f = Fenster();
        Feld<Navigation>(f, "_nav").Aktuell = 2;
        Klick(f, "Neue Regel");
        Assert.Equal("Regel 1", Feld<Control>(f, "_rName").Text);
        Klick(f, "Übernehmen"); // das IP-Netz, in dem das Gerät gerade ist
        Assert.StartsWith("IP-Netz übernommen: ", Meldung(f));
        Assert.NotEmpty(Feld<Control>(f, "_rNetze").Text);
        Klick(f, "Regel löschen");
        Assert.Empty(Feld<List<RegelFelder>>(f, "_regeln"));
        Klick(f, "Aus aktuellem Netz");
        Assert.StartsWith("Regel aus dem aktuellen Netz angelegt", Meldung(f));
        Klick(f, "Jetzt prüfen");
        Warten(() => Meldung(f).StartsWith("Mit diesen Regeln ist das Gerät jetzt im Büro"));
    });

    [Fact]
    public void FingerabdruckEinesLeuchtturmsHolen() => Ui(() =>
    {
        using var geraet = new HttpsGeraet(_ordner);
        File.Delete(Pfade.Konfig);
        using var f = Fenster();
        Feld<Navigation>(f, "_nav").Aktuell = 2;
        Klick(f, "Neue Regel");
        Feld<Control>(f, "_rLtAdresse").Text = geraet.Adresse;
        Klick(f, "Fingerabdruck holen");
        Warten(() => Meldung(f) == $"Fingerabdruck von {geraet.Adresse} übernommen. Bitte speichern.");
        // Case is ignored, so only the hex digits must match.
        Assert.Equal(geraet.Schluessel, Feld<List<RegelFelder>>(f, "_regeln")[0].Leuchtturm!.Schluessel.Single(), ignoreCase: true);
    });

    /// <summary>
    /// Ein Faden für alle Fenster, der seine Nachrichten selbst abholt, wie im Programm. Einer für
    /// alle: Monos WindowsFormsSynchronizationContext stellt an den Faden zu, der ihn zuerst brauchte.
    /// </summary>
    private static readonly BlockingCollection<Action> UiFaden = Starten();

    private static BlockingCollection<Action> Starten()
    {
        var auftraege = new BlockingCollection<Action>();
        // Background, so the thread never keeps the test process alive after the last test.
        var faden = new Thread(() => { foreach (var a in auftraege.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        faden.SetApartmentState(ApartmentState.STA);
        faden.Start();
        return auftraege;
    }

    private static void Ui(Action tun)
    {
        ExceptionDispatchInfo? fehler = null;
        using var fertig = new ManualResetEventSlim();
        UiFaden.Add(() =>
        {
            try { tun(); }
            catch (Exception e) { fehler = ExceptionDispatchInfo.Capture(e is TargetInvocationException t ? t.InnerException! : e); }
            // The copy is needed because disposing changes OpenForms. Forms are closed even after
            // a failure, so the next test starts without leftover windows.
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            fertig.Set();
        });
        fertig.Wait();
        // This rethrows on the test thread with the original stack trace.
        fehler?.Throw();
    }

    private static void Warten(Func<bool> bis, [System.Runtime.CompilerServices.CallerLineNumber] int zeile = 0)
    {
        // This polls every 20 ms for up to 20 s.
        for (var ende = DateTime.Now.AddSeconds(20); !bis(); Thread.Sleep(20))
        {
            Assert.True(DateTime.Now < ende, $"nicht eingetreten (Zeile {zeile})");
            // The waiting runs on the UI thread itself, so without pumping messages the awaited
            // change could never arrive.
            Application.DoEvents();
        }
    }

    /// <summary>Beantwortet jede Meldung mit <paramref name="antwort"/> und merkt sich ihren Text.</summary>
    private static System.Windows.Forms.Timer Beantworten(List<string> texte, DialogResult antwort)
    {
        // A Windows Forms timer ticks through the message loop, which a modal box keeps running.
        var takt = new System.Windows.Forms.Timer { Interval = 100 };
        takt.Tick += (_, _) =>
        {
            // Monos MessageBox ist ein Fenster; ihr Text steht in msgbox_text.
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm") is not { DialogResult: DialogResult.None } box) return;
            texte.Add(Feld<string>(box, "msgbox_text"));
            // Setting DialogResult closes the modal box.
            box.DialogResult = antwort;
        };
        takt.Start();
        return takt;
    }

    private static int Programm(params string[] args) =>
        (int)typeof(StatusFenster).Assembly.EntryPoint!.Invoke(null, [args])!;

    /// <summary>Eine Antwort des Dienstes, wie das Tray sie von der Pipe übernimmt.</summary>
    private static void Uebernehmen(TrayKontext tray, PipeAntwort a) =>
        typeof(TrayKontext).GetMethod("Uebernehmen", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, [a]);

    private static EinstellungenFenster Fenster()
    {
        // Placed far off-screen; Show is still needed so the controls are created and laid out.
        var f = new EinstellungenFenster { Location = new Point(-5000, -5000) };
        f.Show();
        return f;
    }

    private static T Feld<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static string Meldung(Form f) => Feld<Label>(f, "_meldung").Text;

    private static IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(k => Alle(k).Prepend(k));

    /// <summary>
    /// First throws if no button carries that text.
    /// </summary>
    private static void Klick(Control f, string text) => Alle(f).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>
    /// Ein HTTPS-Gerät auf 127.0.0.1: openssl s_server mit selbst signiertem Zertifikat; Mono kann
    /// keins ausstellen und keinen EC-Schlüssel laden.
    /// </summary>
    private sealed class HttpsGeraet : IDisposable
    {
        private readonly Process _server;

        public HttpsGeraet(string ordner)
        {
            string schluessel = Path.Combine(ordner, "k.pem"), zert = Path.Combine(ordner, "z.pem");
            // Self-signed P-256 certificate, valid 30 days, key written without passphrase
            // (-nodes).
            Openssl($"req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -subj /CN=fw.firma.test -days 30 -keyout {schluessel} -out {zert}");
            // Joining the PEM body lines and decoding the base64 gives the DER
            // SubjectPublicKeyInfo, hashed as in the other HttpsGeraet.
            var spki = Openssl($"x509 -in {zert} -pubkey -noout").Split('\n').Where(z => z.Length > 0 && !z.StartsWith("-----"));
            Schluessel = BitConverter.ToString(SHA256.Create().ComputeHash(Convert.FromBase64String(string.Concat(spki)))).Replace("-", "");
            // Binding port 0 and releasing it yields a port number for openssl to use.
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            Adresse = "127.0.0.1:" + ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            _server = Process.Start(new ProcessStartInfo("openssl", $"s_server -accept {Adresse} -cert {zert} -key {schluessel}")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // s_server prints ACCEPT once it listens, so the constructor returns only when the
            // server is ready. The loop also ends if output closes first.
            while (_server.StandardOutput.ReadLine() is { } zeile && zeile != "ACCEPT") { } // lauscht
        }

        public string Adresse { get; }
        public string Schluessel { get; }

        private static string Openssl(string args)
        {
            using var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Reading all output before WaitForExit keeps a full pipe from stalling the child.
            var aus = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return aus;
        }

        public void Dispose()
        {
            // s_server runs until stopped, so it must be killed.
            _server.Kill();
            _server.Dispose();
        }
    }
}
