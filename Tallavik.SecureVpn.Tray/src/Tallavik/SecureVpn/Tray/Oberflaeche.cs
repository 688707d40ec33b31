/*
 * Custom-drawn WinForms controls share one look: a button, a text field, a toggle switch, a status
 * pill, a step indicator for the setup wizard, and a segmented switcher. Each turns on UserPaint
 * and double buffering. Each clears to its parent's background before drawing a rounded shape, so
 * the corners blend into whatever panel holds it. Each tracks its own hover, press, focus or
 * selection state in fields and calls Invalidate whenever that state changes. OnPaint then redraws
 * from those fields alone. Sizes come from measuring text with TextRenderer plus fixed paddings,
 * and they are re-measured whenever the text changes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;

namespace Tallavik.SecureVpn.Tray;

/// <summary>
/// Ein gestalteter Knopf: Schrift, Farben und Zustände wie im Entwürfe — dunkel, gelb, still.
/// </summary>
internal class Knopf : Button
{
    public KnopfArt Art { get; set; }
    public string? Symbol { get; set; }
    /// <summary>
    /// Hover and press state read by OnPaint. Only the mouse handlers below set them.
    /// </summary>
    private bool ueber, gedrueckt;

    public Knopf(string text, KnopfArt art = KnopfArt.Normal, string? symbol = null, bool gross = false)
    {
        // Font and Height are set before Width = Breite() because both feed the width calculation.
        // Setting Text already fires OnTextChanged with the default font, so the width is measured
        // once more afterwards.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Text = text; Art = art; Symbol = symbol;
        Font = art == KnopfArt.Haupt ? Schrift.Halbfett : Schrift.Normal;
        Height = gross ? 44 : 36;
        Cursor = Cursors.Hand;
        AutoSize = false;
        Width = Breite();
        Margin = new Padding(0, 0, 8, 0);
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Width is the measured text plus 36 px of padding, or 16 px for Still buttons. A symbol adds
    /// 26 px, or 20 px when there is no text. The result is at least 80 px, or at least Height for
    /// symbol-only buttons. Example: a Normal button whose text measures 50 px with no symbol gives
    /// 86.
    /// </summary>
    public int Breite()
    {
        var breite = System.Windows.Forms.TextRenderer.MeasureText(Text, Font).Width + (Art == KnopfArt.Still ? 16 : 36);
        if (Symbol != null) breite += Text == "" ? 20 : 26;
        return Math.Max(breite, Text == "" ? Height : 80);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Width = Breite(); }

    protected override void OnMouseEnter(EventArgs e) { ueber = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the press flag, so a button the mouse was dragged off does not stay
    /// drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { ueber = false; gedrueckt = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { gedrueckt = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { gedrueckt = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); Cursor = Enabled ? Cursors.Hand : Cursors.Default; base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(g);
        var r = new Rectangle(0, 0, Width, Height);
        // Disabled wins over every style. Haupt buttons show the hover yellow on hover and on
        // press. Still buttons blend into the parent until hovered. Normal buttons prefer the
        // pressed look over the hover look.
        var (fl, rand, ws) = (Enabled, Art) switch
        {
            (false, _) => (Farbe.Aus, Farbe.Aus, Farbe.AusText),
            (true, KnopfArt.Haupt) => (ueber || gedrueckt ? Farbe.GelbHover : Farbe.Gelb, Farbe.GelbRand, Farbe.Text),
            (true, KnopfArt.Still) => (ueber ? Farbe.Segment : (Parent?.BackColor ?? Farbe.Grund), ueber ? Farbe.Segment : (Parent?.BackColor ?? Farbe.Grund), Farbe.Text),
            _ => (gedrueckt ? Farbe.Segment : ueber ? Color.FromArgb(245, 245, 243) : Farbe.KnopfFlaeche, Farbe.LinieStark, Farbe.Text),
        };
        // A disabled Still button ends up with fill and border both in the parent colour, so no
        // shape is drawn at all.
        if (!Enabled && Art == KnopfArt.Still) fl = rand = Parent?.BackColor ?? Farbe.Grund;
        Zeichnen.Fuellen(g, r, 6, fl, rand);
        var textBreite = Text == "" ? 0 : System.Windows.Forms.TextRenderer.MeasureText(Text, Font).Width;
        // The symbol slot is 18 px wide, followed by a 6 px gap when text follows. Symbol and text
        // are then centred together as one block.
        var inhaltBreite = textBreite + (Symbol != null ? (Text == "" ? 18 : 24) : 0);
        var x = (Width - inhaltBreite) / 2;
        if (Symbol != null)
        {
            using var sf = Schrift.Symbol(16);
            Zeichnen.Text(g, Symbol, sf, ws, new Rectangle(x, 0, 18, Height), TextFormatFlags.HorizontalCenter);
            x += Text == "" ? 18 : 24;
        }
        // An enabled Still button with no symbol and an '@' in its text is the only case drawn in
        // the link colour. All others use the colour chosen above.
        if (Text != "") Zeichnen.Text(g, Text, Font, Art == KnopfArt.Still && Enabled && Symbol == null && Text.Contains('@') ? Farbe.Link : ws, new Rectangle(x, 0, textBreite + 4, Height));
        // The focus ring is inset by 1 px so the 2 px pen stays inside the control bounds.
        if (Focused && ShowFocusCues)
            using (var weg = Zeichnen.Rund(new RectangleF(1, 1, Width - 3, Height - 3), 6))
            using (var stift = new Pen(Farbe.Text, 2)) g.DrawPath(stift, weg);
    }

    /// <summary>Nur ein Symbol-Knopf.</summary>
    public static Knopf NurSymbol(string symbol, string tipp, int groesse = 36)
    {
        // The initializer runs after the constructor, so the fixed size replaces what Breite
        // computed. AccessibleName gives the textless button a name for screen readers.
        var k = new Knopf("", KnopfArt.Normal, symbol) { Width = groesse, Height = groesse, AccessibleName = tipp };
        // The ToolTip is created per call and not kept in a field; it goes with the button.
        var tt = new ToolTip();
        tt.SetToolTip(k, tipp);
        // The tooltip is disposed together with the button.
        k.Disposed += (_, _) => tt.Dispose();
        return k;
    }
}

/// <summary>
/// Eingabefeld in der Schrift der Seite.
/// </summary>
internal sealed class Feld : Panel
{
    /// <summary>
    /// A borderless TextBox hosted inside a panel that paints the rounded frame and underline
    /// around it.
    /// </summary>
    public TextBox Box { get; }
    private readonly string? symbol;
    private bool nurLesen;
    /// <summary>
    /// Text is forwarded to the inner box. A null value is stored as an empty string.
    /// </summary>
    public override string Text { get => Box.Text; [param: AllowNull] set => Box.Text = value ?? ""; }
    public bool NurLesen
    {
        get => nurLesen;
        set
        {
            nurLesen = value;
            Box.ReadOnly = value;
            // Panel and box get the same background so the box blends into the frame.
            Box.BackColor = BackColor = value ? Color.FromArgb(247, 247, 245) : Color.White;
            // Nur-Lesen-Felder nehmen keine Tab-Taste an — sie sollen nicht angetastet werden.
            Box.TabStop = !value;
            Invalidate();
        }
    }
    public string Platzhalter { set => Box.PlaceholderText = value; }

    public Feld(int breite, bool gross = false, bool mono = false, string? symbol = null)
    {
        // The box and the symbol field are assigned before Width and Height are set. Resizing runs
        // Anordnen, which reads both of them.
        Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Color.White };
        this.symbol = symbol;
        // Hintergrund selbst zeichnen, damit die Ecken stimmen.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Box.Font = mono ? (gross ? Schrift.MonoGross : Schrift.Mono) : (gross ? Schrift.Suche : Schrift.Normal);
        Box.ForeColor = Farbe.Text;
        Width = breite;
        Height = gross ? 48 : 36;
        BackColor = Color.White;
        Margin = new Padding(0);
        Controls.Add(Box);
        // The box takes focus, not the panel. These handlers repaint the panel so the underline
        // follows the box's focus state.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        // A click on the panel's padding passes focus to the box.
        Click += (_, _) => Box.Focus();
        Anordnen();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Anordnen(); }

    private void Anordnen()
    {
        // The box is inset 40 px on the left when a symbol is shown, otherwise 12 px, and always
        // 12 px on the right. It is centred vertically by its preferred height. Example: width 200
        // with a symbol gives a box 148 px wide at x = 40.
        var links = symbol != null ? 40 : 12;
        Box.Width = Width - links - 12;
        Box.Location = new Point(links, (Height - Box.PreferredHeight) / 2);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(g);
        Zeichnen.Fuellen(g, ClientRectangle, 6, BackColor, Farbe.LinieStark);
        if (!nurLesen)
        {
            var fokus = Box.Focused;
            using var pinsel = new SolidBrush(fokus ? Farbe.Gelb : Farbe.Platzhalter);
            // Clipping to the bottom 1 px strip (2 px when focused) and then filling the full
            // rounded path leaves an underline that follows the curved bottom corners.
            g.SetClip(new Rectangle(0, Height - (fokus ? 2 : 1), Width, 2));
            using var weg = Zeichnen.Rund(new RectangleF(0, 0, Width, Height), 6);
            g.FillPath(pinsel, weg);
            g.ResetClip();
        }
        if (symbol != null)
            using (var sf = Schrift.Symbol(17))
                Zeichnen.Text(g, symbol, sf, Farbe.Text2, new Rectangle(12, 0, 22, Height));
    }
}

/// <summary>
/// Schalter wie in Einstellungen (Details): eine dunkle Pille, im Kreis ein gelber Kern.
/// </summary>
internal sealed class Schalter : CheckBox
{
    /// <summary>
    /// A CheckBox drawn as a 40×20 track with the label starting at x = 52. Its width is the label
    /// plus 60 px.
    /// </summary>
    public Schalter(string text)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Text = text; Font = Schrift.Normal; AutoSize = false; Height = 28; Cursor = Cursors.Hand;
        Width = System.Windows.Forms.TextRenderer.MeasureText(text, Font).Width + 60;
        Margin = new Padding(0, 4, 0, 4);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Width = System.Windows.Forms.TextRenderer.MeasureText(Text, Font).Width + 60; }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(g);
        var schiene = new Rectangle(1, (Height - 20) / 2, 40, 20);
        // Checked: a dark track with a 12 px yellow knob, 4 px in from the right end. Unchecked: a
        // white outlined track with a 10 px grey knob at the left.
        if (Checked)
        {
            Zeichnen.Fuellen(g, schiene, 10, Farbe.Text);
            using var gb = new SolidBrush(Farbe.Gelb);
            g.FillEllipse(gb, schiene.Right - 16, schiene.Y + 4, 12, 12);
        }
        else
        {
            Zeichnen.Fuellen(g, schiene, 10, Color.White, Farbe.Platzhalter);
            using var kr = new SolidBrush(Farbe.Platzhalter);
            g.FillEllipse(kr, schiene.X + 5, schiene.Y + 5, 10, 10);
        }
        Zeichnen.Text(g, Text, Font, Enabled ? Farbe.Text : Farbe.AusText, new Rectangle(52, 0, Width - 52, Height));
        // The focus ring surrounds only the track, not the label.
        if (Focused && ShowFocusCues)
            using (var weg = Zeichnen.Rund(new RectangleF(schiene.X - 2, schiene.Y - 2, schiene.Width + 3, schiene.Height + 3), 12))
            using (var stift = new Pen(Farbe.Text, 1.5f)) g.DrawPath(stift, weg);
    }
}

/// <summary>
/// Ein kurzer Zustandshinweis: eine Pille mit Punkt, je nach Art eingefärbt.
/// </summary>
internal sealed class Marke : Control
{
    /// <summary>
    /// The kind picks the colours through Farben. Setze changes kind and text together and resizes
    /// the pill.
    /// </summary>
    private MarkenArt art;
    public Marke(string text, MarkenArt art)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        this.art = art; Font = Schrift.Klein; Text = text; Height = 24; Margin = new Padding(0, 0, 8, 0);
        Width = Breite(text);
    }
    /// <summary>
    /// 30 px on top of the text leaves room for the dot (10 px inset plus 7 px wide) and the right
    /// padding. The text is drawn from x + 21.
    /// </summary>
    public static int Breite(string t) => System.Windows.Forms.TextRenderer.MeasureText(t, Schrift.Klein).Width + 30;
    public void Setze(string text, MarkenArt a) { art = a; Text = text; Width = Breite(text); Invalidate(); }

    public static (Color flaeche, Color textFarbe, Color punktFarbe) Farben(MarkenArt a) => a switch
    {
        MarkenArt.Gut => (Farbe.GutFlaeche, Farbe.Gut, Farbe.Gut),
        MarkenArt.Achtung => (Farbe.AchtungFlaeche, Farbe.Achtung, Farbe.Achtung),
        MarkenArt.Fehler => (Farbe.FehlerFlaeche, Farbe.Fehler, Farbe.Fehler),
        _ => (Color.FromArgb(237, 237, 234), Farbe.Text2, Farbe.Platzhalter),
    };

    /// <summary>Ein Zustandsschild zeichnen — auch für Seiten mit eigenem Aussehen.</summary>
    public static void Male(Graphics g, Rectangle r, string text, MarkenArt a)
    {
        var (flaeche, textFarbe, punktFarbe) = Farben(a);
        Zeichnen.Fuellen(g, r, r.Height / 2f, flaeche);
        using (var p = new SolidBrush(punktFarbe)) g.FillEllipse(p, r.X + 10, r.Y + (r.Height - 7) / 2f, 7, 7);
        Zeichnen.Text(g, text, Schrift.Klein, textFarbe, new Rectangle(r.X + 21, r.Y, r.Width - 21, r.Height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(e.Graphics);
        Male(e.Graphics, ClientRectangle, Text, art);
    }
}

/// <summary>
/// Schritte im Einrichten-Assistenten: Kreise mit Zahlen, der aktuelle gelb, das Fertige mit Häkchen.
/// </summary>
internal sealed class Schritte : Control
{
    private readonly string[] namen;
    private int aktuell;
    public Schritte(params string[] namen)
    {
        this.namen = namen;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Height = 32;
        // The width is estimated up front from each name measured in the bold font plus 30 px, and
        // 36 px for each gap between steps.
        Width = namen.Sum(n => System.Windows.Forms.TextRenderer.MeasureText(n, Schrift.Halbfett).Width + 30) + (namen.Length - 1) * 36;
    }
    /// <summary>
    /// Not range-checked. A value at or past the step count draws every step as done.
    /// </summary>
    public int Aktuell { get => aktuell; set { aktuell = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(g);
        var x = 0;
        for (var i = 0; i < namen.Length; i++)
        {
            var k = new Rectangle(x, (Height - 22) / 2, 22, 22);
            // Steps before the current one get a dark circle with a check mark. The current step
            // gets yellow. Later steps get white with an outline. Numbers are shown 1-based.
            if (i < aktuell)
            {
                using (var b = new SolidBrush(Farbe.Text)) g.FillEllipse(b, k);
                using var hf = Schrift.Symbol(11);
                Zeichnen.Text(g, Sym.Haken, hf, Color.White, k, TextFormatFlags.HorizontalCenter);
            }
            else
            {
                using (var b = new SolidBrush(i == aktuell ? Farbe.Gelb : Color.White)) g.FillEllipse(b, k);
                if (i > aktuell) using (var stift = new Pen(Farbe.LinieStark)) g.DrawEllipse(stift, k);
                Zeichnen.Text(g, (i + 1).ToString(), Schrift.KleinHalbfett, Farbe.Text, k, TextFormatFlags.HorizontalCenter);
            }
            // Only the current step's label is bold. Labels up to and including the current one
            // use the main text colour.
            var schrift = i == aktuell ? Schrift.Halbfett : Schrift.Normal;
            var breite = System.Windows.Forms.TextRenderer.MeasureText(namen[i], schrift).Width;
            Zeichnen.Text(g, namen[i], schrift, i <= aktuell ? Farbe.Text : Farbe.Text2, new Rectangle(x + 28, 0, breite + 4, Height));
            // Each step takes 28 px for the circle and gap, then the label, then 8 px. A 20 px
            // connector follows inside a further 28 px, except after the last step.
            x += 28 + breite + 8;
            if (i < namen.Length - 1)
            {
                using (var stift = new Pen(Farbe.LinieStark)) g.DrawLine(stift, x, Height / 2, x + 20, Height / 2);
                x += 28;
            }
        }
    }
}

/// <summary>
/// Umschalter zwischen mehreren Teilen: eine Pille, weiße Scheibe unter dem gewählten Teil.
/// </summary>
internal sealed class Umschalter : Control
{
    /// <summary>
    /// The segment labels, and the index of the selected segment drawn on the white plate.
    /// </summary>
    private string[] teile;
    private int gewaehlt;
    public event EventHandler? Gewechselt;
    public Umschalter(params string[] teile)
    {
        this.teile = teile;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
        Height = 36;
        Font = Schrift.Normal;
        Cursor = Cursors.Hand;
        Margin = new Padding(0);
        Groesse();
    }
    /// <summary>
    /// Replacing the parts clamps the selection to the new last index, or to 0 when the list is
    /// empty, without raising Gewechselt.
    /// </summary>
    public string[] Teile { get => teile; set { teile = value; gewaehlt = Math.Min(gewaehlt, Math.Max(0, value.Length - 1)); Groesse(); Invalidate(); } }
    /// <summary>
    /// Values outside the range and values equal to the current selection are ignored. Gewechselt
    /// fires only on a real change.
    /// </summary>
    public int Gewaehlt { get => gewaehlt; set { if (value != gewaehlt && value >= 0 && value < teile.Length) { gewaehlt = value; Invalidate(); Gewechselt?.Invoke(this, EventArgs.Empty); } } }

    /// <summary>
    /// Each segment is as wide as its label in bold plus 28 px, so the selected, bold label always
    /// fits. The control adds 3 px on each side.
    /// </summary>
    private int[] Breiten() => teile.Select(t => System.Windows.Forms.TextRenderer.MeasureText(t, Schrift.Halbfett).Width + 28).ToArray();
    private void Groesse() => Width = Breiten().Sum() + 6;

    /// <summary>
    /// Clicking first takes focus so the arrow keys work next. The hit test walks segment widths
    /// from x = 3. Example: widths 60 and 80 make 3–62 segment 0 and 63–142 segment 1. A click at x
    /// = 70 selects segment 1.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        var x = 3;
        var b = Breiten();
        for (var i = 0; i < b.Length; i++)
        {
            if (e.X >= x && e.X < x + b[i]) { Gewaehlt = i; break; }
            x += b[i];
        }
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Left and Right are declared input keys so they reach OnKeyDown instead of moving focus to
    /// another control.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k == Keys.Left || k == Keys.Right || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // At either end the clamped value equals the current one, and the Gewaehlt setter ignores
        // it.
        if (e.KeyCode == Keys.Left) Gewaehlt = Math.Max(0, gewaehlt - 1);
        if (e.KeyCode == Keys.Right) Gewaehlt = Math.Min(teile.Length - 1, gewaehlt + 1);
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(g);
        Zeichnen.Fuellen(g, ClientRectangle, 8, Farbe.Segment);
        var x = 3;
        var b = Breiten();
        for (var i = 0; i < teile.Length; i++)
        {
            var r = new Rectangle(x, 3, b[i], Height - 6);
            if (i == gewaehlt)
            {
                // A translucent copy of the plate shifted 1 px down acts as a shadow under the
                // white plate.
                using (var weg = Zeichnen.Rund(new RectangleF(r.X, r.Y + 1, r.Width, r.Height), 6))
                using (var schatten = new SolidBrush(Color.FromArgb(22, 0, 0, 0))) g.FillPath(schatten, weg);
                Zeichnen.Fuellen(g, r, 6, Color.White);
            }
            Zeichnen.Text(g, teile[i], i == gewaehlt ? Schrift.Halbfett : Schrift.Normal, i == gewaehlt ? Farbe.Text : Farbe.Text2, r, TextFormatFlags.HorizontalCenter);
            x += b[i];
        }
        if (Focused && ShowFocusCues)
            using (var weg = Zeichnen.Rund(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8))
            using (var stift = new Pen(Farbe.Text, 2)) g.DrawPath(stift, weg);
    }
}
