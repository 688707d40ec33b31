/*
 * A square, focusable start-page tile that behaves like a push button: the mouse or Enter/Space
 * raise Click. Each paint draws the tile body, an icon box, a word-wrapped title and a
 * description. The description's position comes from the title's measured height, so it sits
 * directly below however many lines the title takes. A yellow-highlighted tile and the disabled
 * state each change fill, border and text colours.
 */
using System.Drawing.Drawing2D;

namespace Tallavik.SecureVpn.Tray;
/// <summary>
/// Ein großer, gut fassbarer Auswahlknopf auf der Startseite — mit Symbol, Überschrift und kurzem Hinweis.
/// </summary>
internal sealed class StartKachel : Control
{
    private readonly string symbol;
    private readonly string titel;
    private readonly string text;
    private readonly bool gelb;
    private bool ueber;

    public StartKachel(string symbol, string titel, string text, bool gelb)
    {
        this.symbol = symbol;
        this.titel = titel;
        this.text = text;
        this.gelb = gelb;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Size = new Size(176, 176);
        // With no Text of its own, the title is exposed as the accessible name of a push button.
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = titel;
    }

    protected override void OnMouseEnter(EventArgs e) { ueber = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { ueber = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        base.OnEnabledChanged(e);
    }

    /// <summary>
    /// Enter and Space are declared input keys so they reach OnKeyDown and trigger a click like a
    /// button would.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k == Keys.Enter || k == Keys.Space || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(g);
        // The 3 px inset leaves room for the shadow shifted 2 px down and for the focus ring drawn
        // at the outer edge.
        var rahmen = new Rectangle(3, 3, Width - 7, Height - 7);
        // Gelbe Kachel nur die wichtige eine; sonst weiß. Aus: kein Schatten, leicht grau.
        var fl = !Enabled ? Farbe.Aus : gelb ? (ueber ? Farbe.GelbHover : Farbe.Gelb) : Farbe.Karte;
        // Only an enabled yellow tile gets the yellow border. Every other tile, including a
        // disabled yellow one, uses the line colour, which darkens on hover.
        var rand = gelb && Enabled ? Farbe.GelbRand : (ueber ? Farbe.LinieStark : Farbe.Linie);
        if (Enabled)
            using (var weg = Zeichnen.Rund(new RectangleF(rahmen.X, rahmen.Y + 2, rahmen.Width, rahmen.Height), 8))
            using (var schatten = new SolidBrush(Color.FromArgb(18, 0, 0, 0))) g.FillPath(schatten, weg);
        Zeichnen.Fuellen(g, rahmen, 8, fl, rand);
        var symbolRah = new Rectangle(rahmen.X + 16, rahmen.Y + 16, 44, 44);
        // On the yellow tile the icon box is translucent white over the yellow. Otherwise it uses
        // the pale yellow fill.
        Zeichnen.Fuellen(g, symbolRah, 10, gelb && Enabled ? Color.FromArgb(110, 255, 255, 255) : Farbe.GelbFlaeche);
        using (var fg = Schrift.Symbol(26))
            Zeichnen.Text(g, symbol, fg, Enabled ? Farbe.Text : Farbe.AusText, symbolRah, TextFormatFlags.HorizontalCenter);
        var ueberschriftRah = new Rectangle(rahmen.X + 16, symbolRah.Bottom + 12, rahmen.Width - 28, 46);
        System.Windows.Forms.TextRenderer.DrawText(g, titel, Schrift.Kachel, ueberschriftRah, Enabled ? Farbe.Text : Farbe.AusText, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        // The title is measured with the same width and word wrap used to draw it. Example: with
        // rahmen at (3, 3, 169, 169) the title starts at y = 75. A 20 px title puts the
        // description at y = 101, 67 px high, ending 4 px above the frame's bottom.
        var hoeheUeber = System.Windows.Forms.TextRenderer.MeasureText(g, titel, Schrift.Kachel, new Size(ueberschriftRah.Width, 100), TextFormatFlags.WordBreak).Height;
        var textRah = new Rectangle(rahmen.X + 16, ueberschriftRah.Y + hoeheUeber + 6, rahmen.Width - 28, rahmen.Bottom - ueberschriftRah.Y - hoeheUeber - 10);
        System.Windows.Forms.TextRenderer.DrawText(g, text, Schrift.Text13, textRah, Enabled ? (gelb ? Color.FromArgb(70, 50, 0) : Farbe.Text2) : Farbe.AusText, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        if (Focused && ShowFocusCues)
            using (var weg = Zeichnen.Rund(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10))
            using (var stift = new Pen(Farbe.Text, 2)) g.DrawPath(stift, weg);
    }
}
