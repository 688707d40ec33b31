using System.Text.RegularExpressions;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Lesen und Aufbereiten der mitgelieferten Tunnelkonfiguration (.conf). Beim Einrichten wird aus der
/// mitgelieferten conf eine bereinigte Kopie gemacht: der feste ListenPort entfällt.
/// Die mitgelieferte Datei bleibt unberührt.
/// </summary>
public static partial class WgKonfig
{
    /// <summary>Marke, mit der DNS-Zeilen bei NRPT ausgeklammert werden.</summary>
    public const string DnsAusMarke = "# TALLAVIK DNS aus (NRPT): ";

    /// <summary>Bereinigt: ListenPort entfernt, sonst textgleich.</summary>
    public static string Bereinigen(string text) =>
        string.Join("\n", Zeilen(text).Where(z => !Schluessel(z).Equals("ListenPort", StringComparison.OrdinalIgnoreCase))) + (text.EndsWith('\n') ? "" : "\n");

    /// <summary>
    /// Leichte Prüfung: prüft, ob die .conf die erwarteten Abschnitte und Felder hat.
    /// Leere Liste = die Datei sieht wie eine Tunnelkonfiguration aus.
    /// </summary>
    public static List<string> Pruefen(string text)
    {
        var probleme = new List<string>();
        var zeilen = Zeilen(text).Select(z => z.Trim()).ToList();
        if (!zeilen.Any(z => z.Equals("[Interface]", StringComparison.OrdinalIgnoreCase)))
            probleme.Add("[Interface] fehlt");
        if (!zeilen.Any(z => z.Equals("[Peer]", StringComparison.OrdinalIgnoreCase)))
            probleme.Add("[Peer] fehlt");
        // A 32-byte key in Base64 is 44 characters, so any other value length counts as invalid.
        if (!zeilen.Any(z => Schluessel(z).Equals("PrivateKey", StringComparison.OrdinalIgnoreCase)
                             && Wert(z).Length == 44))
            probleme.Add("PrivateKey fehlt oder ungueltig");
        if (!zeilen.Any(z => Schluessel(z).Equals("Address", StringComparison.OrdinalIgnoreCase)))
            probleme.Add("Address fehlt");
        // A second [Peer] is reported as a notice, not an error; callers that treat any entry as
        // failure will reject such files.
        if (zeilen.Count(z => z.Equals("[Peer]", StringComparison.OrdinalIgnoreCase)) > 1)
            probleme.Add("mehr als ein [Peer]: wird unterstuetzt, aber Waechter/Endpunkt-Pruefung nutzen nur den ersten");
        return probleme;
    }

    /// <summary>Erster Endpunkt aus dem [Peer]: (host, port) oder null.</summary>
    public static (string Host, int Port)? Endpunkt(string text)
    {
        // Only the first Endpoint line in the file is read, whichever peer it belongs to.
        var zeile = Zeilen(text).FirstOrDefault(z => Schluessel(z).Equals("Endpoint", StringComparison.OrdinalIgnoreCase));
        if (zeile is null) return null;
        var m = EndpunktMuster().Match(Wert(zeile));
        // The pattern allows up to five digits, so a value like 99999 passes and is returned
        // without a range check.
        return m.Success ? (m.Groups["h"].Value, int.Parse(m.Groups["p"].Value)) : null;
    }

    /// <summary>
    /// Rewrites every parsable Endpoint line to the given port and leaves unparsable ones
    /// unchanged; the result ends with a newline, added only when the text has none.
    /// </summary>
    public static string EndpunktPortSetzen(string text, int port)
        => string.Join("\n", Zeilen(text).Select(z =>
        {
            if (!Schluessel(z).Equals("Endpoint", StringComparison.OrdinalIgnoreCase)) return z;
            var m = EndpunktMuster().Match(Wert(z));
            if (!m.Success) return z;
            // IPv6 hosts regain their brackets, e.g. host fd00::1 and port 51820 become
            // "[fd00::1]:51820".
            var h = m.Groups["h"].Value.Contains(':') ? "[" + m.Groups["h"].Value + "]" : m.Groups["h"].Value;
            return $"Endpoint = {h}:{port}";
        })) + (text.EndsWith('\n') ? "" : "\n");

    /// <summary>
    /// DNS-Angabe je nach Eintragungsart:
    /// <c>nrpt=true</c> ohne vollen Tunnel: aktive DNS-Zeilen werden mit <see cref="DnsAusMarke"/> ausgeklammert.
    /// Sonst: zuvor ausgeklammerte DNS-Zeilen werden wieder aktiv.
    /// </summary>
    public static string DnsFuerNrpt(string text, bool nrpt)
    {
        // With a full tunnel the DNS lines stay active even under NRPT, so this branch restores
        // them instead.
        var aus = nrpt && !HatVollenTunnel(text);
        return string.Join("\n", Zeilen(text).Select(z =>
        {
            // Lines already commented out are left alone, so running this twice never double-marks
            // a line.
            if (aus && Schluessel(z).Equals("DNS", StringComparison.OrdinalIgnoreCase) && !z.TrimStart().StartsWith('#'))
                return DnsAusMarke + z.Trim();
            // Restoring only matches the marker at the very start of the line, exactly as it was
            // written.
            if (!aus && z.StartsWith(DnsAusMarke, StringComparison.Ordinal))
                return z[DnsAusMarke.Length..];
            return z;
        })) + (text.EndsWith('\n') ? "" : "\n");
    }

    /// <summary>DNS-Serveradressen der Tunnel-conf (ohne ausgeklammerte Zeilen).</summary>
    public static IReadOnlyList<string> DnsServer(string text) =>
        Zeilen(text).Where(z => !z.TrimStart().StartsWith('#') && Schluessel(z).Equals("DNS", StringComparison.OrdinalIgnoreCase))
            .SelectMany(z => Wert(z).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToList();

    /// <summary>Vollständiger Tunnel (0.0.0.0/0 oder ::/0): DNS bleibt in der conf.</summary>
    public static bool HatVollenTunnel(string text) =>
        Zeilen(text).Where(z => Schluessel(z).Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase))
            .SelectMany(z => Wert(z).Split(',', StringSplitOptions.TrimEntries))
            .Any(a => a is "0.0.0.0/0" or "::/0");

    // --- Zeilenweises Lesen ohne Vollparser: wg-quick-Syntax ist Schlüssel = Wert ---
    private static IEnumerable<string> Zeilen(string text) => text.Replace("\r\n", "\n").Split('\n');
    /// <summary>
    /// Lines without "=" (section headers, blanks) yield an empty key and so match no field name.
    /// </summary>
    private static string Schluessel(string zeile)
    {
        var i = zeile.IndexOf('=');
        return i < 0 ? "" : zeile[..i].Trim();
    }
    private static string Wert(string zeile)
    {
        var i = zeile.IndexOf('=');
        var wert = i < 0 ? "" : zeile[(i + 1)..];
        // Everything after "#" in the value is dropped as an inline comment.
        var kommentar = wert.IndexOf('#');
        return (kommentar < 0 ? wert : wert[..kommentar]).Trim();
    }

    // Ziel mit Port: "host:port", "[v6]:port"
    [GeneratedRegex(@"^\[?(?<h>[^\]]+?)\]?:(?<p>\d{1,5})$")]
    private static partial Regex EndpunktMuster();
}
