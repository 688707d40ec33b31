/*
 * A fixed 32 by 32 control showing a name's initials, computed once in the constructor by
 * PersonenListe.Initialen and centred on a circle filled with Farbe.GelbFlaeche.
 */
namespace Tallavik.SecureVpn.Tray;

/// <summary>Kreis mit den Initialen eines Namens.</summary>
internal sealed class InitialenKreis : Control
{
    public InitialenKreis(string name)
    {
        Text = PersonenListe.Initialen(name);
        Size = new Size(32, 32);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour makes the corners outside the circle match the
        // surroundings.
        g.Clear(Parent?.BackColor ?? Color.White);
        Zeichnen.Glatt(g);
        using (var b = new SolidBrush(Farbe.GelbFlaeche))
            g.FillEllipse(b, 0, 0, Width - 1, Height - 1);
        Zeichnen.Text(g, Text, Schrift.KleinHalbfett, Farbe.Text, ClientRectangle,
            TextFormatFlags.HorizontalCenter);
    }
}
