using System.Diagnostics.CodeAnalysis;

namespace Tallavik.SecureVpn.Tray;

/// <summary>
/// Die Liste der Bereiche links im Einstellungsfenster: je Zeile Symbol und Name, der gewählte
/// Bereich weiß hinterlegt mit gelbem Strich.
/// </summary>
internal sealed class Navigation : ListBox
{
    /// <summary>Ein anderer Bereich ist gewählt, mit Maus, Tastatur oder über <see cref="Aktuell"/>.</summary>
    public event EventHandler? Gewechselt;

    public Navigation(IEnumerable<(string symbol, string titel)> bereiche)
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 40;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        Dock = DockStyle.Left;
        Width = 216;
        BackColor = Farbe.Grund;
        Font = Schrift.Normal;
        foreach (var b in bereiche) Items.Add(b);
        SelectedIndex = 0;
    }

    public int Aktuell { get => SelectedIndex; set => SelectedIndex = value; }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        Gewechselt?.Invoke(this, e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var g = e.Graphics;
        using (var grund = new SolidBrush(BackColor))
            g.FillRectangle(grund, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        Zeichnen.Glatt(g);
        var (symbol, titel) = ((string, string))Items[e.Index];
        var r = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 2, e.Bounds.Width - 16, e.Bounds.Height - 4);
        var gewaehlt = (e.State & DrawItemState.Selected) != 0;
        if (gewaehlt)
        {
            Zeichnen.Fuellen(g, r, 6, Color.White);
            Zeichnen.Fuellen(g, new Rectangle(r.X, r.Y + 10, 3, r.Height - 20), 1.5f, Farbe.Gelb);
        }
        using (var sf = Schrift.Symbol(13))
            Zeichnen.Text(g, symbol, sf, Farbe.Text, new Rectangle(r.X + 12, r.Y, 22, r.Height));
        Zeichnen.Text(g, titel, gewaehlt ? Schrift.Halbfett : Schrift.Normal, Farbe.Text,
            new Rectangle(r.X + 42, r.Y, r.Width - 46, r.Height), TextFormatFlags.EndEllipsis);
    }
}

/// <summary>Eine weiße Fläche mit runden Ecken und feinem Rand.</summary>
internal class Karte : Panel
{
    public Karte()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Farbe.Karte;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(e.Graphics);
        Zeichnen.Fuellen(e.Graphics, ClientRectangle, 8, BackColor, Farbe.Linie);
    }
}

/// <summary>
/// Eine Karte mit Einstellungszeilen: links Symbol, Titel und Hinweis, rechts das Element, das den
/// Wert hält. Die Karte wird so hoch wie ihre Zeilen.
/// </summary>
internal sealed class EinstellungsGruppe : Karte
{
    private const TextFormatFlags Umbruch = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

    private sealed record EineZeile(string Symbol, string Titel, string? Hinweis, Control Element)
    {
        public Rectangle Rahmen, TitelRahmen, HinweisRahmen;
    }

    private readonly List<EineZeile> zeilen = new();

    public EinstellungsGruppe(int breite)
    {
        Width = breite;
        Margin = new Padding(0, 0, 0, 16);
    }

    public void Zeile(string symbol, string titel, string? hinweis, Control control)
    {
        zeilen.Add(new EineZeile(symbol, titel, hinweis, control));
        Controls.Add(control);
    }

    /// <summary>
    /// Ordnet bei jeder Änderung neu an: wächst ein Element (etwa eine Beschriftung, die erst
    /// später ihren Text bekommt), rückt der Text daneben zusammen.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var y = 0;
        foreach (var z in zeilen)
        {
            var element = z.Element.AutoSize ? z.Element.GetPreferredSize(Size.Empty) : z.Element.Size;
            // Links 56 für das Symbol, rechts 16 Rand und 16 Abstand zum Element.
            var breite = Width - 56 - element.Width - 32;
            var titel = TextRenderer.MeasureText(z.Titel, Schrift.Normal, new Size(breite, int.MaxValue), Umbruch);
            var hinweis = z.Hinweis is null ? Size.Empty
                : TextRenderer.MeasureText(z.Hinweis, Schrift.Klein, new Size(breite, int.MaxValue), Umbruch);
            var text = titel.Height + (z.Hinweis is null ? 0 : 2 + hinweis.Height);
            var hoehe = Math.Max(text, element.Height) + 28;
            z.Rahmen = new Rectangle(0, y, Width, hoehe);
            z.TitelRahmen = new Rectangle(56, y + (hoehe - text) / 2, breite, titel.Height);
            z.HinweisRahmen = new Rectangle(56, z.TitelRahmen.Bottom + 2, breite, hinweis.Height);
            z.Element.Location = new Point(Width - 16 - element.Width, y + (hoehe - element.Height) / 2);
            y += hoehe;
        }
        Height = y;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using var linie = new Pen(Farbe.Linie);
        using var sf = Schrift.Symbol(16);
        foreach (var z in zeilen)
        {
            // Zwischen zwei Zeilen eine feine Linie.
            if (z.Rahmen.Y > 0) g.DrawLine(linie, 16, z.Rahmen.Y, Width - 16, z.Rahmen.Y);
            Zeichnen.Text(g, z.Symbol, sf, Farbe.Text, new Rectangle(18, z.Rahmen.Y, 24, z.Rahmen.Height));
            TextRenderer.DrawText(g, z.Titel, Schrift.Normal, z.TitelRahmen, Farbe.Text, Umbruch);
            if (z.Hinweis is not null)
                TextRenderer.DrawText(g, z.Hinweis, Schrift.Klein, z.HinweisRahmen, Farbe.Text2, Umbruch);
        }
    }
}

/// <summary>Ein mehrzeiliges Eingabefeld, ein Eintrag je Zeile; sonst wie <see cref="Feld"/>.</summary>
internal sealed class FeldMehrzeilig : Panel
{
    public TextBox Box { get; }
    public override string Text { get => Box.Text; [param: AllowNull] set => Box.Text = value ?? ""; }

    public FeldMehrzeilig(int breite, int hoehe, bool mono = true)
    {
        Box = new TextBox
        {
            Multiline = true,
            // Enter beginnt eine neue Zeile, statt das Formular zu speichern.
            AcceptsReturn = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Farbe.Text,
            Font = mono ? Schrift.Mono : Schrift.Normal,
            Dock = DockStyle.Fill,
        };
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(breite, hoehe);
        BackColor = Color.White;
        Margin = Padding.Empty;
        Padding = new Padding(10, 6, 4, 6);
        Controls.Add(Box);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(e.Graphics);
        Zeichnen.Fuellen(e.Graphics, ClientRectangle, 6, BackColor, Farbe.LinieStark);
    }
}
