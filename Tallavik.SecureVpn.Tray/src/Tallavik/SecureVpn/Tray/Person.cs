namespace Tallavik.SecureVpn.Tray;

/// <summary>Ein Eintrag in der Personen-Liste. <see cref="Tag"/> nimmt den Nutzer entgegen.</summary>
internal sealed record Person(
    string Name,
    string Zeile2,
    string? Marke,
    MarkenArt Art,
    object? Tag = null);

/// <summary>Eine <see cref="ListBox"/> als Karten: zwei Zeilen, runde Ecken, ein Kreis mit den
/// Initialen links. Der gewählte Eintrag ist gelb hinterlegt und zeigt im dunklen Kreis einen
/// gelben Haken.</summary>
internal sealed class PersonenListe : ListBox
{
    /// <summary>Der eingetippte Suchtext. Gesetzt von der Seite, bestimmt die Hervorhebung.</summary>
    public string Suchtext { get; set; } = "";

    public PersonenListe()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 60;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        BackColor = Farbe.Grund;
        Font = Schrift.Normal;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>Der gewählte Eintrag — als gemalte Karte, nicht als System-Hervorhebung.</summary>
    public Person? Gewaehlt => SelectedItem as Person;

    /// <summary>
    /// The background is filled before the index check, so an empty list or a stale index still
    /// clears its row instead of leaving system colour behind.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var g = e.Graphics;
        // den leeren Bereich unterhalb der Karten in Seitenfarbe — sonst bleibt hinter dem Rand
        // einer letzten Karte die System-Farbe des Papiers stehen
        using (var grund = new SolidBrush(BackColor))
            g.FillRectangle(grund, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count)
            return;
        Zeichnen.Glatt(g);
        var p = (Person)Items[e.Index];
        // The card sits inside the 60-pixel row with a 3-pixel gap above and below, so
        // neighbouring cards never touch; the 60-pixel row gives a 54-pixel card.
        var r = new Rectangle(e.Bounds.X + 1, e.Bounds.Y + 3, e.Bounds.Width - 3, e.Bounds.Height - 6);
        var gewaehlt = (e.State & DrawItemState.Selected) != 0;
        if (gewaehlt)
        {
            Zeichnen.Fuellen(g, r, 6f, Farbe.GelbFlaeche);
            // The frame is inset by one pixel so the 2-pixel pen stays inside the card and is not
            // clipped at the row edge.
            using var rahmen = Zeichnen.Rund(new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2), 6f);
            using var stift = new Pen(Farbe.Text, 2f);
            g.DrawPath(stift, rahmen);
        }
        else
        {
            Zeichnen.Fuellen(g, r, 6f, Color.White, Farbe.Linie);
        }
        // A 32-pixel circle centred vertically: for a 54-pixel card it starts 11 pixels below the
        // card top.
        var kreis = new Rectangle(r.X + 14, r.Y + (r.Height - 32) / 2, 32, 32);
        if (gewaehlt)
        {
            using (var dunkel = new SolidBrush(Farbe.Text))
                g.FillEllipse(dunkel, kreis);
            using var symbol = Schrift.Symbol(14f);
            Zeichnen.Text(g, Sym.Haken, symbol, Farbe.Gelb, kreis, TextFormatFlags.HorizontalCenter);
        }
        else
        {
            using (var b = new SolidBrush(Farbe.GelbFlaeche))
                g.FillEllipse(b, kreis);
            Zeichnen.Text(g, Initialen(p.Name), Schrift.KleinHalbfett, Farbe.Text,
                kreis, TextFormatFlags.HorizontalCenter);
        }
        var mw = p.Marke is null ? 0 : Marke.Breite(p.Marke);
        var tx = kreis.Right + 14;
        // The name and second line get what is left between circle and badge, minus 20 pixels of
        // spacing; with no badge the width is 0, so text may run closer to the right edge.
        var tw = r.Right - tx - mw - 20;
        Hervorgehoben(g, p.Name, new Rectangle(tx, r.Y + 8, tw, 22), gewaehlt);
        Zeichnen.Text(g, p.Zeile2, Schrift.Klein, Farbe.Text2,
            new Rectangle(tx, r.Y + 29, tw, 18), TextFormatFlags.EndEllipsis);
        if (p.Marke is not null)
        {
            Marke.Male(g,
                new Rectangle(r.Right - mw - 14, r.Y + (r.Height - 24) / 2, mw, 24),
                p.Marke, p.Art);
        }
    }

    /// <summary>Die Wörter des Suchtexts in <paramref name="name"/> gelb hinterlegen.</summary>
    private void Hervorgehoben(Graphics g, string name, Rectangle r, bool gewaehlt)
    {
        // Words shorter than two characters are ignored, so a single typed letter highlights
        // nothing.
        var worte = Suchtext.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2).ToArray();
        var x = r.X;
        var i = 0;
        while (i < name.Length && x < r.Right)
        {
            // Of all search words, the one found earliest from position i wins; on equal positions
            // the first word in the search text is taken.
            var treffer = worte.Select(w => (w, p: name.IndexOf(w, i, StringComparison.CurrentCultureIgnoreCase)))
                .Where(t => t.p >= 0).OrderBy(t => t.p).FirstOrDefault();
            var p = treffer.w is null ? name.Length : treffer.p;
            // Plain text before the next match, or the rest of the name when nothing matches, is
            // drawn unhighlighted.
            if (p > i)
            {
                var stueck = name[i..p];
                var b = Math.Min(r.Right - x, TextRenderer.MeasureText(g, stueck, Schrift.Halbfett, Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter).Width);
                // Each piece is measured and drawn with the same flags, so pieces line up without
                // padding between them; a piece past the right edge is cut with an ellipsis.
                TextRenderer.DrawText(g, stueck, Schrift.Halbfett, new Rectangle(x, r.Y, b, r.Height),
                    Farbe.Text, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                x += b;
            }
            if (treffer.w is null)
                break;
            var passt = name.Substring(treffer.p, treffer.w.Length);
            var bb = Math.Min(r.Right - x, TextRenderer.MeasureText(g, passt, Schrift.Halbfett, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter).Width);
            // On the selected card the highlight uses the stronger yellow, because the card itself
            // is already the pale yellow.
            using (var gelb = new SolidBrush(gewaehlt ? Farbe.Gelb : Farbe.GelbFlaeche))
                g.FillRectangle(gelb, x, r.Y + 2, bb, r.Height - 4);
            TextRenderer.DrawText(g, passt, Schrift.Halbfett, new Rectangle(x, r.Y, bb, r.Height),
                Farbe.Text, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            x += bb;
            // Searching continues after the match, so overlapping matches are not highlighted
            // twice; the loop also stops once x passes the right edge.
            i = treffer.p + treffer.w.Length;
        }
    }

    /// <summary>
    /// Empty or blank names give "?", one word gives its first letter, several words give first and
    /// last initial, always upper case.
    /// </summary>
    public static string Initialen(string name)
    {
        var w = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return w.Length == 0 ? "?" : w.Length == 1
            ? w[0][..1].ToUpper()
            : (w[0][..1] + w[^1][..1]).ToUpper();
    }
}

/// <summary>Ein Symbol mit Text in einer Zeile, der Zeilenumbruch nach Wortgrenzen.</summary>
internal sealed class SymbolZeile : FlowLayoutPanel
{
    private readonly Label sym = new()
    {
        AutoSize = true,
        Margin = new Padding(0, 2, 4, 0),
    };
    private readonly Label txt = new() { AutoSize = true, Margin = new Padding(0) };

    public SymbolZeile(string symbol, string text, Color farbe, Font? font = null)
    {
        AutoSize = true;
        WrapContents = false;
        Margin = new Padding(0, 4, 0, 4);
        sym.Font = Schrift.Symbol(13f);
        txt.Font = font ?? Schrift.Klein;
        Controls.Add(sym);
        Controls.Add(txt);
        Setze(symbol, text, farbe);
    }

    public void Setze(string symbol, string text, Color farbe, Color? symbolFarbe = null)
    {
        sym.Text = symbol;
        txt.Text = text;
        txt.ForeColor = farbe;
        sym.ForeColor = symbolFarbe ?? farbe;
        // An empty symbol hides its label, so its margin does not shift the text.
        sym.Visible = symbol != "";
    }

    /// <summary>
    /// Height 0 leaves the height open, so the text wraps at this width and grows downwards.
    /// </summary>
    public int MaxBreite { set => txt.MaximumSize = new Size(value, 0); }
}
