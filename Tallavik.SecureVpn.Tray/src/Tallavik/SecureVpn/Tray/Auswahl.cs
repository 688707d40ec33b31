/*
 * A painted single-choice control over a fixed list of strings, tracking the index of the chosen
 * one. A click, Enter or Space builds a fresh context menu with one item per entry and a check on
 * the chosen one. Picking a menu item, or pressing Up or Down, goes through the Gewaehlt setter,
 * which repaints and raises Gewechselt. Hover and focus only change the painted look: a lighter
 * fill while the mouse is over it, and a Farbe.Text border instead of Farbe.LinieStark while
 * focused.
 */
namespace Tallavik.SecureVpn.Tray;

/// <summary>Eine Auswahl aus festen Einträgen — gemalt statt einer System-ComboBox. Die Liste
/// öffnet sich als Menü der Anwendung mit weißer Fläche und einem Haken am gewählten Eintrag.</summary>
internal sealed class Auswahl : Control
{
    private readonly List<string> eintraege = [];
    /// <summary>
    /// -1 means nothing is chosen; the constructor sets 0 whenever entries exist, so -1 stays only
    /// for an empty list.
    /// </summary>
    private int gewaehlt = -1;
    private bool ueber;

    public Auswahl(int breite, params string[] eintraege)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        this.eintraege.AddRange(eintraege);
        if (eintraege.Length != 0)
            gewaehlt = 0;
        Width = breite;
        Height = 34;
        Font = Schrift.Normal;
        TabStop = true;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 8, 0);
    }

    /// <summary>Der gewählte Eintrag. Ändern stößt <see cref="Gewechselt"/> an — auch bei der
    /// Tastatur, mit Pfeiltasten und Enter.</summary>
    public int Gewaehlt
    {
        get => gewaehlt;
        set
        {
            // Rejects a repeat of the current value and anything outside -1 to Count-1, so no
            // event fires twice and Wert can index the list directly; with 3 entries, setting 3 is
            // ignored.
            if (value == gewaehlt || value < -1 || value >= eintraege.Count)
                return;
            gewaehlt = value;
            Invalidate();
            Gewechselt?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Null while nothing is chosen, which OnPaint draws as empty text.
    /// </summary>
    public string? Wert => gewaehlt < 0 ? null : eintraege[gewaehlt];

    public event EventHandler? Gewechselt;

    protected override void OnMouseEnter(EventArgs e) { ueber = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { ueber = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnClick(EventArgs e) { Oeffnen(); base.OnClick(e); }

    // Pfeiltasten gehören der Auswahl, nicht dem Formular — wie im ComboBox
    protected override bool IsInputKey(Keys k) =>
        k is Keys.Down or Keys.Up or Keys.Enter or Keys.Space || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Down and Up clamp at the ends, so the setter sees an unchanged index and raises no
        // event; with 3 entries at index 2, Min(2, 3) gives 2. On an empty list, Down gives -1
        // (unchanged) and Up gives 0, which the setter rejects as out of range.
        if (e.KeyCode == Keys.Down) Gewaehlt = Math.Min(eintraege.Count - 1, gewaehlt + 1);
        if (e.KeyCode == Keys.Up) Gewaehlt = Math.Max(0, gewaehlt - 1);
        if (e.KeyCode is Keys.Enter or Keys.Space)
            Oeffnen();
        base.OnKeyDown(e);
    }

    private void Oeffnen()
    {
        var menue = new ContextMenuStrip
        {
            Font = Schrift.Normal,
            ShowImageMargin = false,
            ShowCheckMargin = true,
            BackColor = Color.White,
        };
        for (var i = 0; i < eintraege.Count; i++)
        {
            // Copies the loop variable so each click handler captures its own index.
            var nr = i;
            var eintrag = new ToolStripMenuItem(eintraege[i])
            {
                Checked = i == gewaehlt,
                Padding = new Padding(4),
            };
            eintrag.Click += (_, _) => Gewaehlt = nr;
            menue.Items.Add(eintrag);
        }
        // Keeps the menu at least as wide as the control; height is left free.
        menue.MinimumSize = new Size(Width, 0);
        // Nach dem Schließen geht das Menü mit seinem Fenster, erst wenn der Klick verarbeitet ist.
        menue.Closed += (_, _) => BeginInvoke(new Action(menue.Dispose));
        // Opens the menu 2 pixels below the control's bottom edge, aligned to its left side.
        menue.Show(this, new Point(0, Height + 2));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour first lets the area outside the rounded corners match
        // the surroundings.
        g.Clear(Parent?.BackColor ?? Farbe.Grund);
        Zeichnen.Glatt(g);
        Zeichnen.Fuellen(g, ClientRectangle, 6,
            Enabled ? (ueber ? Color.FromArgb(250, 250, 248) : Color.White) : Farbe.Aus,
            Focused ? Farbe.Text : Farbe.LinieStark);
        // The text box stops 36 pixels short of the right edge, leaving room for the symbol-font
        // glyph drawn in a 16-pixel box 26 pixels from that edge.
        Zeichnen.Text(g, Wert ?? "", Font, Enabled ? Farbe.Text : Farbe.AusText,
            new Rectangle(10, 0, Width - 36, Height),
            TextFormatFlags.EndEllipsis);
        using var pfeil = Schrift.Symbol(10f);
        Zeichnen.Text(g, "\uE70D", pfeil, Farbe.Text2,
            new Rectangle(Width - 26, 0, 16, Height), TextFormatFlags.Default);
    }
}
