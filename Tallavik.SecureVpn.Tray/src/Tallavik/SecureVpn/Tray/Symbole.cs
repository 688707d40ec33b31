using System.Drawing.Drawing2D;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn.Tray;

/// <summary>
/// Die Leistensymbole, im Code gezeichnet: ein Kreis in der Farbe des Zustands, darin sein Zeichen.
/// „Aufbau“ läuft mit 3 Bildern, „Anmeldung“ und „Störung“ pulsieren mit 16, die übrigen stehen.
/// </summary>
internal static class Symbole
{
    /// <summary>Jedes Symbol wird einmal gezeichnet; die Animation holt alle 200 ms eins.</summary>
    private static readonly Dictionary<(TrayZustand, int, int), Icon> _vorrat = new();

    public static int Bilder(TrayZustand zustand) => zustand switch
    {
        TrayZustand.Aufbau => 3,
        TrayZustand.Anmeldung or TrayZustand.Stoerung => 16,
        _ => 1,
    };

    public static Icon Fuer(TrayZustand zustand, int groesse = 32, int bild = 0)
    {
        if (!_vorrat.TryGetValue((zustand, groesse, bild), out var symbol))
        {
            using var b = Bild(zustand, groesse, bild);
            _vorrat[(zustand, groesse, bild)] = symbol = Icon.FromHandle(b.GetHicon());
        }
        return symbol;
    }

    public static Bitmap Bild(TrayZustand zustand, int groesse, int bild)
    {
        var b = new Bitmap(groesse, groesse);
        using var g = Graphics.FromImage(b);
        Zeichnen.Glatt(g);
        // Gezeichnet wird auf 16 Einheiten, jede Größe ist davon ein Vielfaches.
        g.ScaleTransform(groesse / 16f, groesse / 16f);

        var (grund, zeichen) = zustand switch
        {
            TrayZustand.Verbunden or TrayZustand.VerbundenRelay => (Farbe.Gut, Color.White),
            TrayZustand.Aufbau => (Farbe.Gelb, Farbe.Text),
            TrayZustand.Anmeldung => (Farbe.Link, Color.White),
            TrayZustand.Stoerung => (Farbe.Achtung, Color.White),
            TrayZustand.Support => (Farbe.Fehler, Color.White),
            TrayZustand.Buero => (Farbe.Text, Farbe.Gelb),
            TrayZustand.KeinDienst => (Farbe.Text2, Color.White),
            _ => (Farbe.Platzhalter, Color.White),
        };
        // Die pulsierenden Zustände werden im Takt heller und wieder satt.
        if (Bilder(zustand) == 16)
        {
            var hell = (1 - Math.Cos(bild * Math.PI / 8)) * 0.2;
            grund = Color.FromArgb((int)(grund.R + (255 - grund.R) * hell),
                (int)(grund.G + (255 - grund.G) * hell), (int)(grund.B + (255 - grund.B) * hell));
        }
        using (var flaeche = new SolidBrush(grund))
            g.FillEllipse(flaeche, 0.5f, 0.5f, 15f, 15f);

        using var stift = new Pen(zeichen, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var punkt = new SolidBrush(zeichen);
        switch (zustand)
        {
            case TrayZustand.Verbunden:
            case TrayZustand.VerbundenRelay:
                g.DrawLines(stift, new[] { new PointF(4.6f, 8.3f), new PointF(7f, 10.7f), new PointF(11.4f, 5.6f) });
                // Über ein Relais: ein gelber Punkt unten rechts.
                if (zustand == TrayZustand.VerbundenRelay)
                    using (var relais = new SolidBrush(Farbe.Gelb))
                        g.FillEllipse(relais, 10.5f, 10.5f, 5f, 5f);
                break;
            case TrayZustand.Aufbau:
                // Drei Punkte, einer nach dem anderen satt.
                for (var i = 0; i < 3; i++)
                    using (var p = new SolidBrush(Color.FromArgb(i == bild % 3 ? 255 : 90, zeichen)))
                        g.FillEllipse(p, 3.2f + i * 3.5f, 6.7f, 2.6f, 2.6f);
                break;
            case TrayZustand.Anmeldung:
                g.FillEllipse(punkt, 7f, 3.6f, 2f, 2f);
                g.DrawLine(stift, 8f, 7.4f, 8f, 11.6f);
                break;
            case TrayZustand.Stoerung:
            case TrayZustand.Support:
                g.DrawLine(stift, 8f, 4f, 8f, 8.6f);
                g.FillEllipse(punkt, 7f, 10.6f, 2f, 2f);
                break;
            case TrayZustand.KeinDienst:
                g.DrawLine(stift, 5.6f, 5.6f, 10.4f, 10.4f);
                g.DrawLine(stift, 10.4f, 5.6f, 5.6f, 10.4f);
                break;
            case TrayZustand.Buero:
                // Ein Haus: Dach und Mauern.
                g.DrawLines(stift, new[] { new PointF(4f, 8f), new PointF(8f, 4.4f), new PointF(12f, 8f) });
                g.DrawRectangle(stift, 5.6f, 7.6f, 4.8f, 4f);
                break;
            default:
                g.DrawLine(stift, 4.8f, 8f, 11.2f, 8f);
                break;
        }
        return b;
    }
}
