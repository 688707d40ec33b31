/*
 * A left-docked side bar for a setup flow that paints a logo, a heading and the domain, then one
 * row for each step name passed in. Aktuell holds the index of the current step; setting it
 * repaints, and each row's look comes from comparing its index with it. Earlier rows get a dark
 * circle with a check glyph, the current row a shadowed white card with a yellow numbered circle
 * and semibold text, and later rows an outlined white circle with secondary-colour text. A
 * bottom-docked panel of child controls holds a hint text and a support link that calls
 * Gestaltung.Mail.
 */
namespace Tallavik.SecureVpn.Tray;

/// <summary>Die Schrittleiste am linken Rand der Einrichtung: erledigte Schritte bekommen einen
/// Haken, der aktuelle ist gelb.</summary>
internal sealed class Schrittleiste : Panel
{
    private readonly string[] schritte;
    /// <summary>
    /// Starts at 0, so the first step is current. The value is not range-checked: below 0, every
    /// row is drawn as a later step; at or past the step count, every row is drawn as done and no
    /// current card appears.
    /// </summary>
    private int aktuell;
    private readonly string domaene;

    public Schrittleiste(string domaene, params string[] schritte)
    {
        this.schritte = schritte;
        this.domaene = domaene;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // The fixed width sets the step card width to Width - 24 = 228 pixels; the hint label
        // wraps at 210.
        Width = 252;
        Dock = DockStyle.Left;
        BackColor = Farbe.Grund;
        // den Unterbau an die Unterkante anheften — die Seitenhöhe ist nicht im voraus bekannt
        var unten = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(20, 0, 16, 18),
            WrapContents = false,
        };
        // A MaximumSize of width 210 and height 0 makes the auto-sized label wrap and grow only in
        // height.
        var hinweis = new Label
        {
            Text = "Wird einmal für die Domäne eingerichtet. Alle Computer mit KontoKlick" +
                   " nutzen danach dieselbe Einstellung.",
            AutoSize = true,
            MaximumSize = new Size(210, 0),
            Font = Schrift.Klein,
            ForeColor = Farbe.Text2,
            Margin = new Padding(0, 0, 0, 14),
        };
        var support = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
        };
        support.Controls.Add(new Label
        {
            Text = "Fragen?", AutoSize = true, Font = Schrift.Klein,
            ForeColor = Farbe.Text2, Margin = new Padding(0),
        });
        var mail = new LinkLabel
        {
            Text = "support@helpdesk.example",
            AutoSize = true,
            Font = Schrift.Klein,
            LinkColor = Farbe.Link,
            ActiveLinkColor = Farbe.Link,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0),
        };
        mail.LinkClicked += (_, _) => Gestaltung.Mail();
        support.Controls.Add(mail);
        unten.Controls.Add(hinweis);
        unten.Controls.Add(support);
        Controls.Add(unten);
    }

    public int Aktuell
    {
        get => aktuell;
        set { aktuell = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        Zeichnen.Glatt(g);
        // The logo is drawn only when Gestaltung.Symbol is set; the icon is requested at 32 by 32
        // and scaled into 28 by 28 at (20, 22).
        if (Gestaltung.Symbol is { } logo)
        {
            using var symbol = new Icon(logo, 32, 32);
            using var bild = symbol.ToBitmap();
            g.DrawImage(bild, 20, 22, 28, 28);
        }
        Zeichnen.Text(g, "Einrichtung", Schrift.Halbfett, Farbe.Text,
            new Rectangle(56, 18, 180, 22), 0);
        Zeichnen.Text(g, domaene, Schrift.Klein, Farbe.Text2,
            new Rectangle(56, 38, 180, 18), 0);
        // Rows start at y 76, below the heading and domain; each card is 40 high and spaced 46
        // apart, so the third step (index 2) starts at 76 + 92 = 168.
        var y = 76;
        for (var i = 0; i < schritte.Length; i++)
        {
            var karte = new Rectangle(12, y, Width - 24, 40);
            if (i == aktuell)
            {
                // The shadow is a faint black rounded path shifted 1 pixel down, with the white
                // card drawn over it so only a thin edge at the bottom shows.
                using (var p = Zeichnen.Rund(new RectangleF(karte.X, karte.Y + 1, karte.Width, karte.Height), 6))
                using (var b = new SolidBrush(Color.FromArgb(18, 0, 0, 0)))
                    g.FillPath(b, p);
                Zeichnen.Fuellen(g, karte, 6, Color.White);
            }
            // The 24-pixel circle is centred in the 40-pixel card, (40 - 24) / 2 = 8 pixels from
            // its top.
            var kreis = new Rectangle(karte.X + 10, karte.Y + (karte.Height - 24) / 2, 24, 24);
            if (i < aktuell)
            {
                using (var b = new SolidBrush(Farbe.Text))
                    g.FillEllipse(b, kreis);
                using var symbol = Schrift.Symbol(11);
                Zeichnen.Text(g, Sym.Haken, symbol, Color.White, kreis, TextFormatFlags.HorizontalCenter);
            }
            else
            {
                using (var b = new SolidBrush(i == aktuell ? Farbe.Gelb : Color.White))
                    g.FillEllipse(b, kreis);
                // Only later steps get an outline; the current step's yellow fill has none.
                if (i > aktuell)
                    using (var p = new Pen(Farbe.LinieStark))
                        g.DrawEllipse(p, kreis);
                // Step numbers shown are one-based, so index 0 reads 1.
                Zeichnen.Text(g, (i + 1).ToString(), Schrift.KleinHalbfett, Farbe.Text, kreis, TextFormatFlags.HorizontalCenter);
            }
            // Done and current steps use the main text colour, later ones Farbe.Text2; the label
            // starts 12 pixels right of the circle.
            Zeichnen.Text(g, schritte[i], i == aktuell ? Schrift.Halbfett : Schrift.Normal,
                i <= aktuell ? Farbe.Text : Farbe.Text2,
                new Rectangle(kreis.Right + 12, karte.Y, karte.Width - 50, karte.Height), 0);
            y += 46;
        }
    }
}
