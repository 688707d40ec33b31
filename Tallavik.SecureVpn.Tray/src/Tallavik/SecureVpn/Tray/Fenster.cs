/*
 * Shared window look: Modern sets the title, inner size, font, colours and centred start position
 * of a form. When fest is true the border is fixed and the maximize button is removed; when it is
 * false the form can be resized and maximized.
 */
namespace Tallavik.SecureVpn.Tray;

public enum AufgabenZustand { Offen, Laeuft, Erledigt, Fehler }

public enum MarkenArt { Neutral, Gut, Achtung, Fehler }

public enum KnopfArt { Normal, Haupt, Still }

/// <summary>Das gemeinsame Aussehen der Fenster.</summary>
internal static class Fenster
{
    /// <summary>Titel, Innengröße, Schrift und Farben; <paramref name="fest"/>: Größe nicht änderbar.</summary>
    public static void Modern(Form form, string titel, int breite, int hoehe, bool fest)
    {
        form.Text = titel;
        form.Font = Schrift.Normal;
        form.BackColor = Farbe.Grund;
        form.ForeColor = Farbe.Text;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ClientSize = new Size(breite, hoehe);
        form.FormBorderStyle = fest ? FormBorderStyle.FixedSingle : FormBorderStyle.Sizable;
        form.MaximizeBox = !fest;
    }
}
