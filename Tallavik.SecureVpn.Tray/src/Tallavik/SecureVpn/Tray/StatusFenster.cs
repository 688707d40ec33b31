using System.Drawing.Imaging;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn.Tray;

/// <summary>
/// Das Statusfenster: was der Dienst meldet, und was der Benutzer daraufhin tun kann. Schließen
/// blendet es nur aus; das Tray zeigt es wieder.
/// </summary>
internal sealed class StatusFenster : Form
{
    private readonly PictureBox _symbol = new() { Size = new Size(48, 48), Margin = new Padding(0, 0, 14, 0) };
    private readonly Label _anzeige = new() { AutoSize = true, MaximumSize = new Size(280, 0), Font = Schrift.Titel, UseMnemonic = false };
    private readonly Label _kunde = new() { AutoSize = true, Font = Schrift.Klein, ForeColor = Farbe.Text2, UseMnemonic = false };
    private readonly Label _ort, _modus, _netz, _handshake, _endpunkt, _daten;
    private readonly Label _lizenz = Hinweis(Farbe.Achtung);
    private readonly Label _fehler = Hinweis(Farbe.Fehler);
    private readonly Knopf _schalter = new("Einschalten", KnopfArt.Haupt);
    private readonly Knopf _neu = new("Neu verbinden");
    private readonly Knopf _anmelden = new("Im WLAN anmelden", KnopfArt.Haupt);
    private TrayStatus? _status;

    /// <summary>Ein Befehl an den Dienst: Ein, Aus oder NeuVerbinden.</summary>
    public event Action<PipeBefehl>? Befehl;
    public event Action? HilfeGewaehlt;
    public event Action? SupportGewaehlt;
    public event Action? DiagnoseGewaehlt;
    public event Action? AnmeldenGewaehlt;

    public StatusFenster()
    {
        Fenster.Modern(this, "TALLAVIK Secure VPN", 400, 420, true);
        // Der Platz wird beim Zeigen bestimmt, über dem Infobereich.
        StartPosition = FormStartPosition.Manual;
        MinimizeBox = false;

        var seite = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 18, 20, 12),
        };
        var kopf = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
        var titel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
        titel.Controls.Add(_anzeige);
        titel.Controls.Add(_kunde);
        kopf.Controls.Add(_symbol);
        kopf.Controls.Add(titel);
        seite.Controls.Add(kopf);

        _ort = Angabe(seite, "Ort");
        _modus = Angabe(seite, "Betriebsart");
        _netz = Angabe(seite, "Netz");
        _handshake = Angabe(seite, "Handshake");
        _endpunkt = Angabe(seite, "Endpunkt");
        _daten = Angabe(seite, "Daten");
        seite.Controls.Add(_lizenz);
        seite.Controls.Add(_fehler);

        var knoepfe = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 10, 0, 10) };
        _schalter.Click += (_, _) => Befehl?.Invoke(_status?.TunnelAn == true ? PipeBefehl.Aus : PipeBefehl.Ein);
        _neu.Click += (_, _) => Befehl?.Invoke(PipeBefehl.NeuVerbinden);
        _anmelden.Click += (_, _) => AnmeldenGewaehlt?.Invoke();
        knoepfe.Controls.AddRange(new Control[] { _schalter, _neu, _anmelden });
        seite.Controls.Add(knoepfe);

        var unten = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(360, 0), Margin = Padding.Empty };
        foreach (var (text, wahl) in new (string, Action)[]
        {
            ("Hilfe", () => HilfeGewaehlt?.Invoke()),
            ("Support kontaktieren", () => SupportGewaehlt?.Invoke()),
            ("Diagnose kopieren", () => DiagnoseGewaehlt?.Invoke()),
        })
        {
            var k = new Knopf(text, KnopfArt.Still);
            k.Click += (_, _) => wahl();
            unten.Controls.Add(k);
        }
        seite.Controls.Add(unten);
        Controls.Add(seite);

        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Zeigt den Stand des Dienstes. Ohne Stand: <paramref name="fehler"/>, warum keiner kam; ohne
    /// beides wird noch gefragt.
    /// </summary>
    public void Anzeigen(TrayStatus? status, string? fehler = null)
    {
        _status = status;
        var zustand = status?.Zustand ?? (fehler is null ? TrayZustand.Aufbau : TrayZustand.KeinDienst);
        _symbol.Image?.Dispose();
        _symbol.Image = Symbole.Bild(zustand, 48, 0);
        _anzeige.Text = status?.Anzeige ?? (fehler is null ? "Dienst wird abgefragt …" : "Dienst nicht erreichbar");
        _kunde.Text = status?.Kunde ?? "";
        _kunde.Visible = _kunde.Text.Length > 0;

        Setzen(_ort, status?.Ort switch { null or "" => null, "buero" => "Im Büro", "unterwegs" => "Unterwegs", "keinnetz" => "Kein Netz", var o => o });
        Setzen(_modus, status?.Modus switch { null or "" => null, "auto" => "Automatisch", "standard" => "Standard", var m => m });
        Setzen(_netz, status?.Netz is { Length: > 0 } netz ? netz : null);
        Setzen(_handshake, status?.HandshakeAlterSek is int sek
            ? sek < 120 ? $"vor {sek} s" : $"vor {sek / 60} min"
            : null);
        Setzen(_endpunkt, status?.Endpunkt);
        Setzen(_daten, status is { } s && (s.TunnelAn || s.RxBytes + s.TxBytes > 0)
            ? $"empfangen {Menge(s.RxBytes)}, gesendet {Menge(s.TxBytes)}"
            : null);
        Setzen(_lizenz, status?.LizenzHinweis);
        Setzen(_fehler, status is null ? fehler : null);

        // Schalten nur, wo der Dienst es erlaubt; die übrigen Knöpfe nur, wo sie etwas bewirken.
        _schalter.Visible = status?.DarfSchalten == true;
        _schalter.Text = status?.TunnelAn == true ? "Ausschalten" : "Einschalten";
        _neu.Visible = status?.TunnelAn == true;
        _anmelden.Visible = zustand == TrayZustand.Anmeldung;
    }

    /// <summary>Zeigt das Fenster unten rechts über dem Infobereich und holt es nach vorn.</summary>
    public void Zeigen()
    {
        if (!Visible)
        {
            var bereich = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(bereich.Right - Width - 12, bereich.Bottom - Height - 12);
        }
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Zeichnet den Inhalt des Fensters in eine PNG-Datei; dafür wird es abseits kurz gezeigt.</summary>
    public void AlsBildSpeichern(string datei)
    {
        Location = new Point(-5000, -5000);
        Show();
        System.Windows.Forms.Application.DoEvents();
        InhaltSpeichern(this, datei);
        Hide();
    }

    /// <summary>Malt den Inhalt eines gezeigten Fensters in eine PNG-Datei.</summary>
    internal static void InhaltSpeichern(Form fenster, string datei)
    {
        using var bild = new Bitmap(fenster.ClientSize.Width, fenster.ClientSize.Height);
        Kinder(fenster, bild);
        bild.Save(datei, ImageFormat.Png);
    }

    /// <summary>
    /// Malt ein Element und alles darin. Mono malt mit DrawToBitmap nur das Element selbst, Windows
    /// auch das darin; jede Ebene noch einmal zu malen gibt auf beiden dasselbe Bild.
    /// </summary>
    private static Bitmap Malen(Control c)
    {
        var bild = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(bild, new Rectangle(Point.Empty, c.Size));
        Kinder(c, bild);
        return bild;
    }

    /// <summary>Die sichtbaren Kinder, jedes auf die Fläche seines Elternteils beschnitten.</summary>
    private static void Kinder(Control c, Bitmap bild)
    {
        using var g = Graphics.FromImage(bild);
        foreach (var kind in c.Controls.Cast<Control>().Reverse().Where(k => k.Visible && k.Width > 0 && k.Height > 0))
            using (var k = Malen(kind)) g.DrawImageUnscaled(k, kind.Location);
    }

    /// <summary>Eine Zeile „Name  Wert“; ohne Wert ist sie ausgeblendet.</summary>
    private static Label Angabe(Control seite, string name)
    {
        var zeile = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4), Visible = false };
        zeile.Controls.Add(new Label { Text = name, Width = 100, ForeColor = Farbe.Text2, Margin = Padding.Empty });
        var wert = new Label { AutoSize = true, MaximumSize = new Size(250, 0), Margin = Padding.Empty, UseMnemonic = false, Tag = zeile };
        zeile.Controls.Add(wert);
        seite.Controls.Add(zeile);
        return wert;
    }

    private static Label Hinweis(Color farbe) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(350, 0),
        Font = Schrift.Klein,
        ForeColor = farbe,
        Margin = new Padding(0, 6, 0, 0),
        UseMnemonic = false,
        Visible = false,
    };

    /// <summary>Setzt den Text; ohne Text verschwindet das Feld (bei einer Angabe die ganze Zeile).</summary>
    private static void Setzen(Label feld, string? text)
    {
        feld.Text = text ?? "";
        ((feld.Tag as Control) ?? feld).Visible = !string.IsNullOrEmpty(text);
    }

    private static string Menge(ulong bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024UL * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}
